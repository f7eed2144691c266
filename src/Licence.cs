using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace CoreLogger
{
    /// <summary>The licence kept here, already checked: good, ending soon, in its grace time, ended, or not valid here.</summary>
    internal class LicenceInfo
    {
        public string State = "none";     // none | ok | soon | grace | expired | other | invalid | clock
        public string Id = "", Licensee = "", Edition = "", Issued = "", Expires = "", ForComputer = "", File = "";
        public int DaysLeft;

        public bool Usable { get { return State == "ok" || State == "soon" || State == "grace"; } }
    }

    /// <summary>
    /// Checks the licence: a file of plain text with a signature. The check is on this
    /// computer and needs no network; a licence made for one computer does not open on
    /// another. A bad file never replaces a licence already in use.
    /// </summary>
    internal static class Licence
    {
        public const string Ext = ".tglic";               // this program's licence files
        public const int SoonDays = 30;                    // running out this close counts as "soon"
        public const int GraceDays = 14;                   // days the licence still works after its last day
        public const int ClockDays = 2;                    // this far back counts as a clock set back

        private static LicenceInfo current;                // cached; Load() replaces it
        private static string computer;                    // cached computer code
        private const string Never = "never";

        #region The page

        // The licence window's HTML page, kept in the program itself.
        // {STATE}, {VERSION}, {REASON}, {CODE} and {EMAIL} are filled in by PageBytes.
        private const string PageTemplate = "<!doctype html>\n" +
            "<html lang=\"en\">\n" +
            "<head>\n" +
            "<meta charset=\"utf-8\">\n" +
            "<title>GaltaDex - licence</title>\n" +
            "<style>\n" +
            "  body { margin: 0; font: 15px/1.5 'Segoe UI', system-ui, sans-serif; background: #f3f5f8; color: #14212e; }\n" +
            "  .card { max-width: 620px; margin: 7vh auto 0; background: #fff; border: 1px solid #d7dee6; border-radius: 10px; padding: 28px 34px 26px; }\n" +
            "  h1 { margin: 0; font-size: 26px; color: #0f2a43; }\n" +
            "  .ver { color: #5a6877; margin: 2px 0 18px; }\n" +
            "  #licReason { font-size: 16px; font-weight: 600; margin: 0 0 18px; }\n" +
            "  .code { display: flex; align-items: center; gap: 14px; background: #edf1f5; border: 1px solid #d7dee6; border-radius: 8px; padding: 12px 16px; margin: 0 0 18px; }\n" +
            "  .code .lbl { color: #5a6877; font-size: 13px; }\n" +
            "  #licCode { font: 600 22px/1.2 Consolas, monospace; letter-spacing: 1px; user-select: all; }\n" +
            "  .code .grow { flex: 1; }\n" +
            "  ol { margin: 0 0 16px; padding-left: 22px; }\n" +
            "  li { margin: 4px 0; }\n" +
            "  .muted { color: #5a6877; font-size: 13px; }\n" +
            "  button { font: inherit; padding: 7px 16px; border-radius: 6px; border: 1px solid #b9c4d0; background: #fff; color: #14212e; cursor: pointer; }\n" +
            "  button.primary { background: #0f2a43; border-color: #0f2a43; color: #fff; }\n" +
            "  button.small { padding: 4px 10px; font-size: 13px; }\n" +
            "  .btns { display: flex; gap: 10px; margin-top: 20px; }\n" +
            "  #licMsg { color: #9a3412; font-weight: 600; min-height: 22px; margin: 14px 0 0; }\n" +
            "  a { color: #0f2a43; }\n" +
            "</style>\n" +
            "</head>\n" +
            "<body>\n" +
            "<div class=\"card\" data-state=\"{STATE}\">\n" +
            "  <h1>GaltaDex</h1>\n" +
            "  <div class=\"ver\">Version {VERSION}</div>\n" +
            "  <p id=\"licReason\">{REASON}</p>\n" +
            "  <div class=\"code\"><div><div class=\"lbl\">This computer's code</div><div id=\"licCode\">{CODE}</div></div><span class=\"grow\"></span><button class=\"small\" id=\"licCopy\">Copy</button></div>\n" +
            "  <ol>\n" +
            "    <li>Send this code to <a href=\"mailto:{EMAIL}\" id=\"licMail\">{EMAIL}</a>.</li>\n" +
            "    <li>Save the licence file you get back (its name ends in .tglic).</li>\n" +
            "    <li>Choose <b>Load a licence file</b> below and pick that file.</li>\n" +
            "  </ol>\n" +
            "  <p class=\"muted\">Your drill programs and logs are not touched: they stay where they are, as you left them.</p>\n" +
            "  <div class=\"btns\"><button class=\"primary\" id=\"licLoad\">Load a licence file...</button><button id=\"licClose\">Close</button></div>\n" +
            "  <p id=\"licMsg\"></p>\n" +
            "</div>\n" +
            "<script>\n" +
            "  const HOST = window.chrome && window.chrome.webview;\n" +
            "  let seq = 0; const waits = new Map();\n" +
            "  function hostCall(cmd, args) { return new Promise(r => { const id = ++seq; waits.set(id, r); HOST.postMessage(Object.assign({ id, cmd }, args || {})); }); }\n" +
            "  if (HOST) HOST.addEventListener('message', e => { const m = e.data || {}; if (m.id && waits.has(m.id)) { waits.get(m.id)(m); waits.delete(m.id); } });\n" +
            "  const $ = s => document.querySelector(s);\n" +
            "  /** Loads a licence file: the one picked in the window that opens (or the one at `path`). The program opens when it is good for this computer. */\n" +
            "  async function loadLicence(path) {\n" +
            "    $('#licMsg').textContent = '';\n" +
            "    const r = await hostCall('licenceLoad', path ? { path } : {});\n" +
            "    if (r.usable && r.ok) { location.reload(); return r; }\n" +
            "    if (!r.cancelled) $('#licMsg').textContent = r.message || 'That file could not be used.';\n" +
            "    return r;\n" +
            "  }\n" +
            "  $('#licLoad').addEventListener('click', () => loadLicence());\n" +
            "  $('#licClose').addEventListener('click', () => hostCall('close'));\n" +
            "  $('#licMail').addEventListener('click', e => { e.preventDefault(); hostCall('mailto', { address: $('#licMail').textContent }); });\n" +
            "  $('#licCopy').addEventListener('click', async () => {\n" +
            "    try { await navigator.clipboard.writeText($('#licCode').textContent); $('#licCopy').textContent = 'Copied'; }\n" +
            "    catch (err) { const r = document.createRange(); r.selectNodeContents($('#licCode')); const s = getSelection(); s.removeAllRanges(); s.addRange(r); }\n" +
            "  });\n" +
            "</script>\n" +
            "</body>\n" +
            "</html>";

        #endregion

        /// <summary>The licence kept here now, read and checked.</summary>
        public static LicenceInfo Current { get { return current ?? (current = Find()); } }

        /// <summary>Where Load keeps the licence file that is used.</summary>
        public static string StoredPath { get { return Path.Combine(Program.DataDir, "licence.tglic"); } }
        private static string SeenPath { get { return Path.Combine(Program.DataDir, "licence-seen.txt"); } }

        /// <summary>This computer's code: the MachineGuid, hashed with SHA-256 and written in Crockford base 32.</summary>
        public static string ComputerCode
        {
            get
            {
                // The code is worked out once per run and kept, so every check and the page show
                // the same value.
                if (computer == null)
                    computer = MakeComputerCode();
                return computer;
            }
        }

        private static string MakeComputerCode()
        {
            string id = null;
            try
            {
                // MachineGuid: set when Windows is installed
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null)
                        id = Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch (Exception) { }
            // If the registry cannot be read, the computer name is used instead. A licence made
            // from a MachineGuid code will then read as "other" on this computer.
            if (string.IsNullOrEmpty(id))
                id = "name:" + Environment.MachineName;
            byte[] h;
            using (var sha = SHA256.Create())
                h = sha.ComputeHash(Encoding.UTF8.GetBytes("GaltaDex computer code v1|" + id.Trim().ToLowerInvariant()));
            const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            var sb = new StringBuilder();
            int acc = 0, bits = 0, written = 0;
            // 16 letters of 5 bits each use 80 bits, which is the first 10 of the 32 hash bytes.
            // The result looks like XXXX-XXXX-XXXX-XXXX.
            for (int i = 0; i < h.Length && written < 16; i++)
            {
                // acc never holds more than 12 bits: at most 4 bits are left over, plus the 8 new
                // ones.
                acc = (acc << 8) | h[i];
                bits += 8;
                while (bits >= 5 && written < 16)
                {
                    sb.Append(alphabet[(acc >> (bits - 5)) & 31]);
                    bits -= 5;
                    // This drops the bits just written, so only the leftover low bits go on to the
                    // next byte.
                    acc &= (1 << bits) - 1;
                    written++;
                    // A dash goes after the 4th, 8th and 12th letters, but not after the last.
                    if (written % 4 == 0 && written < 16) sb.Append('-');
                }
            }
            return sb.ToString();
        }

        /// <summary>Capital letters and digits only, and the letters O, I and L read as 0, 1 and 1, so the code can't be mis-copied.</summary>
        private static string Norm(string code)
        {
            // The dashes and spaces go, so "abcd-efgh" and "ABCDEFGH" compare as equal.
            string s = Regex.Replace((code ?? "").ToUpperInvariant(), "[^0-9A-Z]", "");
            return s.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        }

        /// <summary>What gets signed - and checked.</summary>
        private static string SignedText(LicenceInfo li)
        {
            // Every field is joined in this order with \n. Changing the order, the heading line or
            // a field makes every licence already issued fail its check.
            return "GaltaDex licence v1\n" + li.Id + "\n" + li.Licensee + "\n" + li.ForComputer + "\n" + li.Edition + "\n" + li.Issued + "\n" + li.Expires;
        }

        private static bool Verify(byte[] data, byte[] signature)
        {
            // the key's public half, carried with the program
            if (LicenceKey.Modulus.Length == 0) return false;
            var key = new RSAParameters
            {
                Modulus = Convert.FromBase64String(LicenceKey.Modulus),
                Exponent = Convert.FromBase64String(LicenceKey.Exponent)
            };
            using (var rsa = new RSACng())
            {
                rsa.ImportParameters(key);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private static bool Day(string s, out DateTime d)
        {
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>Reads one licence file and reports on it - that alone never changes the stored licence.</summary>
        public static LicenceInfo Read(string path)
        {
            // The result starts as "invalid". Each early return below leaves it that way unless a
            // later step sets another state.
            var li = new LicenceInfo { State = "invalid", File = path };
            try
            {
                // The size check comes first, so a large file is never read or parsed.
                if (new FileInfo(path).Length > 20000)                       // a licence is a few hundred bytes; a big file isn't one
                    return li;
                // A byte-order mark at the start is dropped, so a file saved with one still
                // parses.
                string text = new UTF8Encoding(false).GetString(Files.ReadShared(path)).TrimStart('\uFEFF');
                var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                // A missing or null field reads as "". The signature check then decides whether
                // that is acceptable.
                Func<string, string> g = k => { object v; return o.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; };
                if (g("product") != "GaltaDex") return li;
                li.Id = g("id"); li.Licensee = g("licensee"); li.ForComputer = g("computer");
                li.Edition = g("edition"); li.Issued = g("issued"); li.Expires = g("expires");
                // The signature is checked before the computer code or the dates. That way "other"
                // and "expired" only describe files that really were signed.
                if (!Verify(Encoding.UTF8.GetBytes(SignedText(li)), Convert.FromBase64String(g("signature"))))
                    return li;
                if (Norm(li.ForComputer) != Norm(ComputerCode))
                { li.State = "other"; return li; }
                // 100000 days makes a licence that never ends outrank any dated one, both in Find
                // and in Load's comparison.
                if (li.Expires == Never) { li.State = "ok"; li.DaysLeft = 100000; return li; }
                DateTime exp;
                if (!Day(li.Expires, out exp)) return li;
                // Example: expiry 2 days after today gives DaysLeft 2. The last day itself gives
                // 0.
                li.DaysLeft = (exp.Date - DateTime.Today).Days;
                // 31 or more days left is "ok"; 0 to 30 is "soon"; -1 to -14 is "grace"; -15 or
                // fewer is "expired".
                li.State = li.DaysLeft > SoonDays ? "ok" : li.DaysLeft >= 0 ? "soon" : li.DaysLeft >= -GraceDays ? "grace" : "expired";
            }
            catch (Exception) { li.State = "invalid"; }                       // bad or unreadable file - nothing of the program changes
            return li;
        }

        /// <summary>Which reading is better when more than one licence is found (usable > ended > not for this computer > unreadable > none).</summary>
        private static int Rank(LicenceInfo li)
        {
            // Only the order of these numbers matters. "clock" is set after ranking, so it is
            // never compared here.
            switch (li.State)
            {
                case "ok": case "soon": case "grace": return 5;
                case "expired": return 4;
                case "other": return 3;
                case "invalid": return 2;
                default: return 0;
            }
        }

        /// <summary>Looks for the licence this computer uses, reads it, and checks the day-counting clock.</summary>
        private static LicenceInfo Find()
        {
            var paths = new List<string>();
            // The stored copy is added first. When readings tie, the first one found stays the
            // best.
            try { if (File.Exists(StoredPath)) paths.Add(StoredPath); } catch (Exception) { }
            try
            {
                var folder = Path.GetDirectoryName(Application.ExecutablePath);
                string[] found = Directory.GetFiles(folder, "*" + Ext);        // ones next to the program
                // No more than 200 files next to the program are read.
                for (int i = 0; i < found.Length && i < 200; i++)
                    paths.Add(found[i]);
            }
            catch (Exception) { }
            // This starts as "none" with rank 0, so any file that can be read replaces it.
            LicenceInfo best = new LicenceInfo();
            foreach (var p in paths)
            {
                LicenceInfo li = Read(p);
                // Among usable licences, the one with more days left wins. Among licences that are
                // not usable, the first one seen at that rank is kept.
                if (Rank(li) > Rank(best) || (Rank(li) == Rank(best) && li.Usable && li.DaysLeft > best.DaysLeft))
                    best = li;
            }
            if (best.Usable && best.Expires != Never)                           // a forever licence has nothing to count
            {
                // A clock set back turns a usable licence into "clock", which is not usable. The
                // date seen is only recorded when the clock looks right.
                if (ClockSetBack())
                    best.State = "clock";
                else
                    NoteToday();
            }
            return best;
        }

        /// <summary>The computer's date is more than ClockDays earlier than one the program has already seen here.</summary>
        private static bool ClockSetBack()
        {
            DateTime seen;
            try
            {
                // Example: last seen on the 10th. The 8th still passes, but the 7th or earlier
                // counts as set back. A missing or unreadable file never counts.
                return File.Exists(SeenPath) && Day(File.ReadAllText(SeenPath).Trim(), out seen)
                    && DateTime.Today < seen.Date.AddDays(-ClockDays);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Keeps the latest date this computer has been used on.</summary>
        private static void NoteToday()
        {
            try
            {
                DateTime seen;
                // The date is only moved forward, so a date seen later is never overwritten with
                // an earlier one.
                if (File.Exists(SeenPath) && Day(File.ReadAllText(SeenPath).Trim(), out seen) && seen.Date >= DateTime.Today)
                    return;
                File.WriteAllText(SeenPath, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Puts a licence file in place: it is checked, and when it is good for this computer it becomes
        /// the one used (kept at StoredPath). A bad file never takes the program away from the licence
        /// already there. Returns how the file read.
        /// </summary>
        public static LicenceInfo Load(string path)
        {
            LicenceInfo li = Read(path);
            LicenceInfo cur = Current;
            // A stored licence with more days left is not overwritten by a shorter one. Even so,
            // the new file is still reported as it read.
            bool keepCurrent = cur.Usable && cur.DaysLeft > li.DaysLeft && string.Equals(cur.File, StoredPath, StringComparison.OrdinalIgnoreCase);
            if (li.Usable && !keepCurrent)
            {
                Directory.CreateDirectory(Program.DataDir);
                // The file is read again from its source and written whole, so a failed write does
                // not leave a partial stored licence.
                Files.WriteAtomic(StoredPath, Files.ReadShared(path));
            }
            if (li.Usable)
                current = Find();
            return li;
        }

        private static string LongDay(string day)
        {
            DateTime d;
            // A date that does not parse, such as "never", is shown as it stands.
            return Day(day, out d) ? d.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-CA")) : day;
        }

        /// <summary>What is said, in one line, about the state of the licence.</summary>
        public static string Reason(LicenceInfo li)
        {
            switch (li.State)
            {
                case "none": return "This computer does not have a licence for GaltaDex yet.";
                // ForComputer comes from the file and is shown as written, not normalised.
                case "other": return "The licence file found is for another computer (its code is " + li.ForComputer + "). A licence works on the one computer it was made for.";
                case "invalid": return "The licence file found could not be read, or it has been changed since it was made. Ask for it to be sent again.";
                case "expired": return "The licence for this computer ran out on " + LongDay(li.Expires) + ".";
                case "clock": return "This computer's date (" + DateTime.Today.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-CA")) + ") is earlier than the last day GaltaDex was used on it. Set the date and time right, then start GaltaDex again.";
                // Usable states give an empty reason.
                default: return "";
            }
        }

        /// <summary>The licence fields for a reply.</summary>
        public static void Fill(Dictionary<string, object> reply, LicenceInfo li)
        {
            reply["state"] = li.State;
            reply["usable"] = li.Usable;
            reply["licensee"] = li.Licensee;
            reply["edition"] = li.Edition;
            reply["licenceId"] = li.Id;
            reply["issued"] = li.Issued;
            reply["expires"] = li.Expires;
            reply["never"] = li.Expires == Never;
            reply["daysLeft"] = li.DaysLeft;
            // This is always this computer's code. forComputer is the code the file was made for.
            reply["computer"] = ComputerCode;
            reply["forComputer"] = li.ForComputer;
            reply["file"] = li.File;
            reply["reason"] = Reason(li);
            reply["soonDays"] = SoonDays;
            reply["graceDays"] = GraceDays;
        }

        #region The window shown when there is no licence in use

        /// <summary>Escapes text for HTML.</summary>
        private static string Html(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        /// <summary>A field of the `const APP` object in the program's page.</summary>
        private static string AppField(string name)
        {
            try
            {
                // Only the first 400000 bytes of the page are searched.
                string text = Encoding.UTF8.GetString(Program.Page, 0, Math.Min(Program.Page.Length, 400 * 1000));
                // The object's text ends at its first closing brace, so fields placed after a
                // nested object are not found.
                var many = Regex.Match(text, @"const APP = \{([^}]*)\}");
                // name is placed into the pattern unescaped. Only single-quoted values match, and
                // a missing field gives "".
                var one = Regex.Match(many.Groups[1].Value, name + @"\s*:\s*'([^']*)'");
                return one.Success ? one.Groups[1].Value : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>The licence window's page, with this computer's code and the program's own version and email filled in.</summary>
        public static byte[] PageBytes()
        {
            LicenceInfo li = Current;
            string email = AppField("email"), version = AppField("version");
            // Every value is HTML-escaped before it is put into the page. {EMAIL} appears twice
            // and Replace fills in both.
            string html = PageTemplate
                .Replace("{VERSION}", Html(version))
                .Replace("{REASON}", Html(Reason(li)))
                .Replace("{STATE}", Html(li.State))
                .Replace("{CODE}", Html(ComputerCode))
                .Replace("{EMAIL}", Html(email));
            // No byte-order mark is written, so the page starts right at "<!doctype".
            return new UTF8Encoding(false).GetBytes(html);
        }

        #endregion
    }
}

/*
 * xUnit tests that check the app's licence, file, command and window rules by their visible
 * results: licence state and id, bytes on disk, error text, image size or form state. Each test
 * calls Start from the constructor, and reaches private members by name through Invoke. Commands
 * go through Call and Fetch, and form work runs through Ui. The two tests that write the stored
 * licence delete it in finally, so no stored licence file is left behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CoreLogger;
using Xunit;
using static App.Tests.Host;

namespace App.Tests
{
    // The rules and error paths the jobs rest on. No signature verifies here (Mono has no RSACng), so
    // what Licence.Read does past the signature check has no test.
    public class RuleTests
    {
        /// <summary>
        /// Well-formed licence JSON whose signature cannot verify; tests change one piece of it
        /// with Replace, so each case differs from it in one way only.
        /// </summary>
        private const string Unsigned = "{\"product\":\"GaltaDex\",\"id\":\"L1\",\"computer\":\"X\",\"expires\":\"never\",\"signature\":\"AAAA\"}";

        /// <summary>
        /// xUnit builds a new instance for every test, so Start runs before each one.
        /// </summary>
        public RuleTests() { Start(); }

        /// <summary>
        /// Writes the text as UTF-8 into a fresh Temp folder, with a byte order mark only when bom
        /// is true.
        /// </summary>
        private static string LicenceFile(string text, bool bom = false)
        {
            string file = Path.Combine(Temp(), "l.tglic");
            File.WriteAllText(file, text, new UTF8Encoding(bom));
            return file;
        }

        [Fact]
        public void LicenceRead_RefusesAWrongProductABigFileAndABadSignature_AndDropsAByteOrderMark()
        {
            var li = Licence.Read(LicenceFile(Unsigned.Replace("GaltaDex", "Other")));
            Assert.Equal("invalid", li.State);
            Assert.Equal("", li.Id);                  // refused before its fields are read
            // Twenty thousand spaces keep the JSON valid but make the file large; the empty Id
            // shows the size limit refuses it before any field is read.
            li = Licence.Read(LicenceFile(Unsigned.Replace("\"id\"", new string(' ', 20000) + "\"id\"")));
            Assert.Equal("invalid", li.State);
            Assert.Equal("", li.Id);
            li = Licence.Read(LicenceFile(Unsigned));
            Assert.Equal("invalid", li.State);
            Assert.Equal("L1", li.Id);                // read, but not signed by the key
            // The same text behind a byte order mark still yields id L1, so the mark does not stop
            // parsing.
            Assert.Equal("L1", Licence.Read(LicenceFile(Unsigned, true)).Id);
        }

        [Fact]
        public void LicenceFind_NoneWithoutAFile_AndTheStoredCopyFirst()
        {
            // With no licence file in either place, Find reports the state none.
            Assert.Equal("none", ((LicenceInfo)Invoke(typeof(Licence), "Find")).State);
            // A second licence beside the executable, so Find must choose between two files and
            // return the stored one.
            string beside = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "app-tests.tglic");
            File.WriteAllText(Licence.StoredPath, Unsigned);
            File.WriteAllText(beside, Unsigned);
            try { Assert.Equal(Licence.StoredPath, ((LicenceInfo)Invoke(typeof(Licence), "Find")).File); }
            finally { File.Delete(beside); File.Delete(Licence.StoredPath); }
        }

        [Fact]
        public void LicenceLoad_NeverReplacesTheStoredLicenceWithOneThatIsNotUsable()
        {
            // A usable current licence is set first, so the test can see that a failed Load leaves
            // it in place.
            Licensed(true);
            File.WriteAllText(Licence.StoredPath, "stored");
            try
            {
                Assert.Equal("invalid", Licence.Load(LicenceFile(Unsigned)).State);
                Assert.Equal("stored", File.ReadAllText(Licence.StoredPath));
                Assert.True(Licence.Current.Usable);
            }
            finally { File.Delete(Licence.StoredPath); }
        }

        [Fact]
        public void LicenceReason_ForEachState()
        {
            // Every state gets the same computer code and expiry, so each assertion looks only at
            // the text its state adds.
            Func<string, string> reason = state => Licence.Reason(new LicenceInfo { State = state, ForComputer = "AB12-CD34", Expires = "2026-12-01" });
            Assert.StartsWith("This computer does not have a licence", reason("none"));
            Assert.Contains("(its code is AB12-CD34)", reason("other"));
            Assert.Contains("could not be read", reason("invalid"));
            Assert.Equal("The licence for this computer ran out on December 1, 2026.", reason("expired"));
            // The clock reason quotes today's date as month name, day and four-digit year.
            Assert.Contains(DateTime.Today.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-CA")), reason("clock"));
            // The joined text is empty only if all three states give an empty reason.
            Assert.Equal("", reason("ok") + reason("soon") + reason("grace"));
        }

        [Fact]
        public void ComputerCode_FourGroupsOfFourTheSameEachTime_AndNormReadsOIAndL()
        {
            // Digits and capitals without I, L, O and U, in four hyphen-joined groups of four.
            Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){3}$", Licence.ComputerCode);
            Assert.Equal(Licence.ComputerCode, Invoke(typeof(Licence), "MakeComputerCode"));
            // Hyphens and spaces are dropped, letters upper-cased, o read as 0 and i, l, L as 1,
            // so "o-i l-L abcd" becomes "0111ABCD".
            Assert.Equal("0111ABCD", Invoke(typeof(Licence), "Norm", "o-i l-L abcd"));
        }

        [Fact]
        public void ReadRange_ClampsTheOffsetAndCountToTheFile()
        {
            string file = Path.Combine(Temp(), "m.dxf");
            File.WriteAllBytes(file, Array.ConvertAll(new byte[300], b => (byte)7));
            // An offset of 500 is past the 300-byte end, so nothing is returned.
            Assert.Empty(Files.ReadRange(file, 500, 10));
            // Offset 250 with count 100 is cut to the 50 bytes that remain (300 − 250).
            Assert.Equal(50, Files.ReadRange(file, 250, 100).Length);
            Assert.Empty(Files.ReadRange(file, 10, -5));
            // A negative offset is not refused: two bytes come back.
            Assert.Equal(2, Files.ReadRange(file, -5, 2).Length);
        }

        [Fact]
        public void WriteAtomic_WritesAFirstTimeAndReplaces()
        {
            string file = Path.Combine(Temp(), "a.json");
            Files.WriteAtomic(file, new byte[] { 1 });
            Files.WriteAtomic(file, new byte[] { 2, 3 });
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(file));
            // The replace leaves no file named with the added .tmp suffix.
            Assert.False(File.Exists(file + ".tmp"));
        }

        [Fact]
        public void Extract_LeavesAnIdenticalFileAndRewritesADifferentOne()
        {
            string dir = Temp(), file = Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll");
            Invoke(typeof(Program), "Extract", "lib.Microsoft.Web.WebView2.Core.dll", dir);
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // A known write time marks the file, so the second Extract can be seen not to rewrite
            // identical content.
            File.SetLastWriteTimeUtc(file, time);
            Invoke(typeof(Program), "Extract", "lib.Microsoft.Web.WebView2.Core.dll", dir);
            Assert.Equal(time, File.GetLastWriteTimeUtc(file));
            // Different content must be rewritten to match the copy under DataDir.
            File.WriteAllBytes(file, new byte[] { 1 });
            Invoke(typeof(Program), "Extract", "lib.Microsoft.Web.WebView2.Core.dll", dir);
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataDir, "bin-1.0.4314.35", "Microsoft.Web.WebView2.Core.dll")), File.ReadAllBytes(file));
        }

        [Fact]
        public void Photo_WidthIsKeptBetween64And4000()
        {
            Licensed(true);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "turned.tif");
            // A width of 10 gives 32 by 64 and a width of 99999 gives 100 by 200, so neither
            // request is followed as given.
            foreach (var w in new[] { new { w = 10, size = new Size(32, 64) }, new { w = 99999, size = new Size(100, 200) } })
                using (var img = Image.FromStream(new MemoryStream(Body(Fetch("photo?p=" + Uri.EscapeDataString(file) + "&w=" + w.w)))))
                    Assert.Equal(w.size, img.Size);
        }

        [Fact]
        public void MakeFolder_RefusesBadNamesAndAMissingParent()
        {
            Licensed(true);
            string dir = Temp();
            // Blank, dot, double-dot and slashed names all get the same refusal.
            foreach (var name in new[] { " ", ".", "..", "a/b" })
                Assert.Contains("can't be used as a folder name", (string)Call(new { cmd = "makeFolder", parent = dir, name })["error"]);
            Assert.StartsWith("Folder not found", (string)Call(new { cmd = "makeFolder", parent = Path.Combine(dir, "none"), name = "a" })["error"]);
            // No refused call created anything in the folder.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void BackupProgram_WithNoJsonLeavesNoTmp()
        {
            Licensed(true);
            string dir = Temp();
            var r = Call(new { cmd = "backupProgram", folder = dir });
            Assert.Equal(false, r["ok"]);
            Assert.Equal("There are no hole files in the folder to back up.", r["error"]);
            // Backups exists, since GetFiles would throw otherwise, but holds no file, not even a
            // temporary one.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Backups")));
        }

        [Fact]
        public void Autosave_ASecondClaimTakesTheNextFile()
        {
            // Autosave names carry SafeName of the user and the machine, joined by a hyphen.
            string who = Invoke(typeof(MainForm), "SafeName", Environment.UserName) + "-" + Invoke(typeof(MainForm), "SafeName", Environment.MachineName);
            Func<string, int> number = path =>
            {
                // The prefix is cut off; an empty rest means the first file, else one separator
                // and a number, so "-2" gives 2.
                string name = Path.GetFileNameWithoutExtension(path).Substring(("autosave-" + who).Length);
                return name == "" ? 1 : int.Parse(name.Substring(1));
            };
            // Two picks in a row: the second must see the first's claim and take the next number.
            string first = (string)Invoke(typeof(MainForm), "PickBackupFile"), second = (string)Invoke(typeof(MainForm), "PickBackupFile");
            Assert.Equal(number(first) + 1, number(second));
        }

        [Fact]
        public void RestoreWindow_IgnoresAPlacementOnNoScreen()
        {
            // A placement far beyond any screen.
            File.WriteAllText(Path.Combine(DataDir, "window.txt"), "normal 9000 9000 1000 700");
            Ui(delegate
            {
                using (var form = new MainForm())
                {
                    // The saved placement is ignored, so the form opens maximized and centred.
                    Assert.Equal(FormWindowState.Maximized, form.WindowState);
                    Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);
                }
                return 0;
            });
        }
    }
}

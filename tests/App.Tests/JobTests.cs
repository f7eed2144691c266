/*
 * Drives the running program as its page would, one test per job: each test sets the licence state
 * with Licensed, posts commands with Call or fetches embedded URLs with Fetch, and checks the
 * replies, status codes and files on disk. Call blocks until its reply is posted back, so an
 * Answer for any dialog or message box a command opens has to be started before that Call, and it
 * clicks from a pool thread while Call waits. The constructor calls Start, which launches the
 * program only once, so all tests share one window, one data folder and the static licence cache.
 * Host turns off parallel test runs, which keeps these tests from stepping on each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CoreLogger;
using Microsoft.Web.WebView2.Core;
using Xunit;
using static App.Tests.Host;

namespace App.Tests
{
    // One test a job of ../shared/JOBS.md, in its order.
    public class JobTests
    {
        /// <summary>
        /// The UTF-8 byte order mark, put before file text so tests can check that the text-reading
        /// commands return the text without it.
        /// </summary>
        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

        /// <summary>
        /// xUnit makes a new instance for each test, so Start runs every time but returns at once
        /// after the first.
        /// </summary>
        public JobTests() { Start(); }

        [Fact]
        public void Start_UnpacksOpensTheWindowWhereItWasAndShowsTheLicencePage()
        {
            // DataDir was empty when Host made it and Start writes only window.txt, so these files
            // must come from the program's own start.
            string bin = Path.Combine(DataDir, "bin-1.0.4314.35");
            Assert.True(File.Exists(Path.Combine(bin, "Microsoft.Web.WebView2.Core.dll")));
            Assert.True(File.Exists(Path.Combine(bin, "Microsoft.Web.WebView2.WinForms.dll")));
            Assert.True(File.Exists(Path.Combine(bin, "WebView2Loader.dll")));
            // Host wrote "normal 40 50 1000 700" to window.txt before start, so the window must
            // come up at exactly those bounds.
            Assert.Equal(new Rectangle(40, 50, 1000, 700), Ui(() => Window.Bounds));
            // StartTitle and StartPage were taken right after the first load, before any test
            // called Licensed, so the licence page is what they show.
            Assert.EndsWith(" - licence", StartTitle);
            Assert.Contains(Licence.ComputerCode, StartPage);

            // A window closed where it was moved to is placed there next time.
            CoreWebView2 core;
            // A second MainForm is used so that closing it leaves the shared Window open for the
            // tests that follow.
            var second = Second(out core);
            Ui(delegate
            {
                second.WindowState = FormWindowState.Normal;
                second.Bounds = new Rectangle(60, 70, 1100, 800);
                second.Close();
                return 0;
            });
            // Closing writes the window's last bounds over what Host wrote, in the same "state x y
            // width height" form.
            Assert.Equal("normal 60 70 1100 800", File.ReadAllText(Path.Combine(DataDir, "window.txt")));
        }

        [Fact]
        public void LicenceScreen_ShowsTheCodeVersionEmailAndReason()
        {
            // Licensed(false) puts a "none" state straight into Licence's cache, so the index.html
            // served here must be the licence screen.
            Licensed(false);
            string page = Encoding.UTF8.GetString(Body(Fetch("index.html")));
            Assert.Contains(Licence.ComputerCode, page);
            Assert.Contains("Version 1.0.0", page);
            Assert.Contains("mailto:licence@corelogger.example", page);
            // The page must show the text that Reason gives for a default LicenceInfo.
            Assert.Contains(Licence.Reason(new LicenceInfo()), page);
            // The licence command reports the cached state, and the same computer code that
            // Licence.ComputerCode gives.
            var r = Call(new { cmd = "licence" });
            Assert.Equal("none", r["state"]);
            Assert.Equal(Licence.ComputerCode, r["computer"]);
        }

        [Fact]
        public void LicenceLoad_RefusesAFileThatIsNotUsableAndACancelChangesNothing()
        {
            Licensed(false);
            // A file whose text is no licence: the reply must say "invalid", and nothing may be
            // stored at Licence.StoredPath.
            string file = Path.Combine(Temp(), "a.tglic");
            File.WriteAllText(file, "not a licence");
            var r = Call(new { cmd = "licenceLoad", path = file });
            Assert.Equal(false, r["ok"]);
            Assert.Equal("invalid", r["loaded"]);
            Assert.StartsWith("That licence file could not be read", (string)r["message"]);
            Assert.False(File.Exists(Licence.StoredPath));

            // Without a path, licenceLoad opens a file dialog. Cancel on it gives cancelled true
            // and leaves the state at "none".
            var answered = Answer("Cancel");
            r = Call(new { cmd = "licenceLoad" });
            answered.Wait();
            Assert.Equal(true, r["cancelled"]);
            Assert.Equal("none", r["state"]);
        }

        [Fact]
        public void LicenceGate_RefusesCommandsPhotosAndModels()
        {
            Licensed(false);
            // Without a usable licence, a command gets ok false with no result fields. The photo
            // and model URLs answer 403 even for files that are not there, not 404.
            var r = Call(new { cmd = "listPhotos", folder = Temp() });
            Assert.Equal(false, r["ok"]);
            Assert.False(r.ContainsKey("files"));
            Assert.Equal(403, Fetch("photo?p=a.jpg").StatusCode);
            Assert.Equal(403, Fetch("model?p=a.dxf").StatusCode);
        }

        [Fact]
        public void Photo_ScaledTurnedCachedAnd404ForNoPhoto()
        {
            Licensed(true);
            // A TIFF whose orientation tag says: turn a quarter clockwise (libgdiplus reads no EXIF from a JPEG).
            string dir = Temp(), file = Path.Combine(dir, "p.tif");
            // The sample is copied into a temp folder because the test later overwrites the file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "turned.tif"), file);
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // A fixed write time lets the later fetch see the same file time after the content has
            // been replaced.
            File.SetLastWriteTimeUtc(file, time);
            var r = Fetch("photo?p=" + Uri.EscapeDataString(file) + "&w=100");
            Assert.Equal(200, r.StatusCode);
            Assert.Contains("Content-Type: image/jpeg", r.Headers);
            byte[] first = Body(r);
            // The reply must be a 50 by 100 pixel JPEG, scaled by w and turned a quarter by the
            // TIFF's orientation tag.
            using (var img = Image.FromStream(new MemoryStream(first))) Assert.Equal(new Size(50, 100), img.Size);

            // A small one is kept: the same file at the same time gives the same bytes.
            File.WriteAllText(file, "no longer a photo");
            File.SetLastWriteTimeUtc(file, time);
            Assert.Equal(first, Body(Fetch("photo?p=" + Uri.EscapeDataString(file) + "&w=100")));

            // An existing file that is not a photo and a missing file both answer 404.
            File.WriteAllText(Path.Combine(dir, "p.txt"), "x");
            Assert.Equal(404, Fetch("photo?p=" + Uri.EscapeDataString(Path.Combine(dir, "p.txt"))).StatusCode);
            Assert.Equal(404, Fetch("photo?p=" + Uri.EscapeDataString(Path.Combine(dir, "none.jpg"))).StatusCode);
        }

        [Fact]
        public void Model_WholeOrARangeWithTheFileSize()
        {
            Licensed(true);
            string file = Path.Combine(Temp(), "m.dxf");
            // 300 bytes counting 0, 1, 2 and on (wrapping after 255), so the bytes of a range near
            // the start equal their offsets.
            File.WriteAllBytes(file, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
            var r = Fetch("model?p=" + Uri.EscapeDataString(file));
            Assert.Equal(File.ReadAllBytes(file), Body(r));
            Assert.Contains("X-File-Size: 300", r.Headers);
            // o=10&n=5 returns the five bytes from offset 10, and the X-File-Size header still
            // gives the whole file's 300.
            r = Fetch("model?p=" + Uri.EscapeDataString(file) + "&o=10&n=5");
            Assert.Equal(new byte[] { 10, 11, 12, 13, 14 }, Body(r));
            Assert.Contains("X-File-Size: 300", r.Headers);
            // The same bytes under an .exe name answer 404, so the refusal goes by extension, not
            // by content.
            File.Copy(file, Path.ChangeExtension(file, ".exe"));
            Assert.Equal(404, Fetch("model?p=" + Uri.EscapeDataString(Path.ChangeExtension(file, ".exe"))).StatusCode);
        }

        [Fact]
        public void ListPhotos_FourLevelsDeep()
        {
            Licensed(true);
            // Builds levels 0 to 5, each with a photo, a text file and a subfolder d. Only p0 to
            // p4 may be listed, so the search goes four folders below root and skips files that
            // are not photos.
            string root = Temp(), dir = root;
            for (int level = 0; level <= 5; level++)
            {
                File.WriteAllBytes(Path.Combine(dir, "p" + level + ".jpg"), new byte[1]);
                File.WriteAllText(Path.Combine(dir, "n" + level + ".txt"), "");
                dir = Directory.CreateDirectory(Path.Combine(dir, "d")).FullName;
            }
            var r = Call(new { cmd = "listPhotos", folder = root });
            // rel paths use forward slashes, and ordering them by length puts them in depth order.
            var rels = ((ArrayList)r["files"]).Cast<Dictionary<string, object>>().Select(f => (string)f["rel"]).OrderBy(s => s.Length);
            Assert.Equal(new[] { "p0.jpg", "d/p1.jpg", "d/d/p2.jpg", "d/d/d/p3.jpg", "d/d/d/d/p4.jpg" }, rels);
            // A folder that is not there gives exists false.
            Assert.Equal(false, Call(new { cmd = "listPhotos", folder = Path.Combine(root, "none") })["exists"]);
        }

        [Fact]
        public void OpenPhoto_OnlyAPhotoThatIsThereGoesToItsViewer()
        {
            Licensed(true);
            string dir = Temp(), photo = Path.Combine(dir, "p.jpg"), text = Path.Combine(dir, "p.txt");
            File.WriteAllBytes(photo, new byte[1]);
            File.WriteAllText(text, "");
            // An existing text file is refused with the same "Photo not found" as a missing photo.
            Assert.StartsWith("Photo not found", (string)Call(new { cmd = "openPhoto", path = text })["error"]);
            Assert.StartsWith("Photo not found", (string)Call(new { cmd = "openPhoto", path = Path.Combine(dir, "none.jpg") })["error"]);
            var r = Call(new { cmd = "openPhoto", path = photo });
            // On a machine with no photo viewer the reply may be an error, but never "Photo not
            // found" for a real photo.
            Assert.True(Equals(r["ok"], true) || !((string)r["error"]).StartsWith("Photo not found"));
        }

        [Fact]
        public void RevealAndOpenFolder_StartTheFileManager()
        {
            Licensed(true);
            string dir = Temp();
            // reveal is given a file that was never created in an existing folder, and it still
            // answers ok.
            Assert.Equal(true, Call(new { cmd = "reveal", path = Path.Combine(dir, "a.json") })["ok"]);
            Assert.Equal(true, Call(new { cmd = "openFolder", path = dir })["ok"]);
            Assert.StartsWith("Folder not found", (string)Call(new { cmd = "openFolder", path = Path.Combine(dir, "none") })["error"]);
        }

        [Fact]
        public void Mailto_OnlyAnAddressGoesToTheMailOpener()
        {
            // Runs without a licence: the reply is the address check's own error, not a licence
            // refusal.
            Licensed(false);
            Assert.Equal("Not an email address", Call(new { cmd = "mailto", address = "not an address" })["error"]);
            var r = Call(new { cmd = "mailto", address = "someone@corelogger.example" });
            Assert.True(Equals(r["ok"], true) || (string)r["error"] != "Not an email address");
        }

        [Fact]
        public void SaveTextAndBinary_ToAPathOrThroughTheDialog()
        {
            Licensed(true);
            string dir = Temp(), file = Path.Combine(dir, "a.json");
            // é must be written as UTF-8 with no byte order mark, exactly C3 A9.
            Assert.Equal(true, Call(new { cmd = "saveText", path = file, text = "é" })["ok"]);
            Assert.Equal(new byte[] { 0xC3, 0xA9 }, File.ReadAllBytes(file));
            // saveBinary replaces the same file with the decoded base64 bytes.
            Assert.Equal(true, Call(new { cmd = "saveBinary", path = file, base64 = "AQI=" })["ok"]);
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(file));

            // With a name and no path, saveText opens a save dialog. Answer types the full path
            // into its name box and clicks Save, and the reply gives just the file name.
            var answered = Answer("Save", Path.Combine(dir, "b.json"));
            var r = Call(new { cmd = "saveText", name = "b.json", text = "b", dir });
            answered.Wait();
            Assert.Equal("b.json", r["name"]);
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "b.json")));

            // Cancel gives ok false and writes nothing, which the final listing of only a.json and
            // b.json confirms.
            answered = Answer("Cancel");
            Assert.Equal(false, Call(new { cmd = "saveText", name = "c.json", text = "c", dir })["ok"]);
            answered.Wait();
            Assert.Equal(new[] { "a.json", "b.json" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void OpenFile_AsTextAsBase64OrPathsOnly()
        {
            Licensed(true);
            string dir = Temp(), file = Path.Combine(dir, "a.json");
            File.WriteAllBytes(file, Bom.Concat(Encoding.UTF8.GetBytes("{}")).ToArray());
            // Three forms of openFile go through the same dialog, and each reply is checked by the
            // field it carries: text, base64 or paths.
            foreach (var args in new object[] { new { cmd = "openFile", dir }, new { cmd = "openFile", dir, binary = true }, new { cmd = "openFile", dir, pathOnly = true } })
            {
                var answered = Answer("Open", file);
                var r = Call(args);
                answered.Wait();
                Assert.Equal(true, r["ok"]);
                if (r.ContainsKey("text")) Assert.Equal("{}", r["text"]);
                else if (r.ContainsKey("base64")) Assert.Equal("77u/e30=", r["base64"]);
                else Assert.Equal(file, ((ArrayList)r["paths"])[0]);
            }
        }

        [Fact]
        public void ReadText_ByPath()
        {
            Licensed(true);
            string file = Path.Combine(Temp(), "a.json");
            File.WriteAllBytes(file, Bom.Concat(Encoding.UTF8.GetBytes("{}")).ToArray());
            // A BOM-led file read by path comes back as "{}" without the mark.
            var r = Call(new { cmd = "readText", path = file });
            Assert.Equal("{}", r["text"]);
            Assert.Equal(true, r["folder"]);
        }

        [Fact]
        public void Existing_NamesThatAreInTheFolder()
        {
            Licensed(true);
            string dir = Temp();
            File.WriteAllText(Path.Combine(dir, "a.json"), "");
            // Only a.json is present. "../a.json" also comes back as "a.json", so the directory
            // part of a name is dropped before the check, and a name found twice is listed twice.
            var r = Call(new { cmd = "existing", folder = dir, names = new[] { "a.json", "b.json", "../a.json" } });
            Assert.Equal(new object[] { "a.json", "a.json" }, ((ArrayList)r["names"]).ToArray());
        }

        [Fact]
        public void WriteFiles_AsksBeforeReplacingUnlessOverwrite()
        {
            Licensed(true);
            string dir = Temp();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            var files = new object[] { new { name = "a.txt", text = "new" }, new { name = "b.bin", base64 = "AQ==" } };
            // a.txt already exists, so writeFiles asks first. Cancel writes none of the files, not
            // even the new b.bin.
            var answered = Answer("Cancel");
            Assert.Equal(false, Call(new { cmd = "writeFiles", folder = dir, files })["ok"]);
            answered.Wait();
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "b.bin")));

            // OK writes them all, replacing a.txt.
            answered = Answer("OK");
            Assert.Equal(true, Call(new { cmd = "writeFiles", folder = dir, files })["ok"]);
            answered.Wait();
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(dir, "b.bin")));

            files = new object[] { new { name = "a.txt", text = "newer" } };
            // overwrite true skips the question, so no Answer is set up; a dialog here would keep
            // Call waiting until Until times out.
            Assert.Equal(true, Call(new { cmd = "writeFiles", folder = dir, files, overwrite = true })["ok"]);
            Assert.Equal("newer", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void MakeFolder_InsideAnExistingOne()
        {
            Licensed(true);
            string dir = Temp();
            // The name is trimmed, so " Holes " becomes Holes. A second call for the same name
            // reports existed true.
            var r = Call(new { cmd = "makeFolder", parent = dir, name = " Holes " });
            Assert.Equal(Path.Combine(dir, "Holes"), r["folder"]);
            Assert.Equal(false, r["existed"]);
            Assert.True(Directory.Exists(Path.Combine(dir, "Holes")));
            Assert.Equal(true, Call(new { cmd = "makeFolder", parent = dir, name = "Holes" })["existed"]);
        }

        [Fact]
        public void PickFolder_ThroughTheDialog()
        {
            Licensed(true);
            string dir = Temp();
            // The folder dialog opens at dir, so OK alone picks it.
            var answered = Answer("OK");
            var r = Call(new { cmd = "pickFolder", dir });
            answered.Wait();
            Assert.Equal(dir, r["folder"]);
            answered = Answer("Cancel");
            Assert.Equal(false, Call(new { cmd = "pickFolder", dir })["ok"]);
            answered.Wait();
        }

        [Fact]
        public void ListProject_TheJsonFilesWithTheirText()
        {
            Licensed(true);
            string dir = Temp();
            // Only the .json file is listed, with its text and without the BOM.
            File.WriteAllBytes(Path.Combine(dir, "h1.json"), Bom.Concat(Encoding.UTF8.GetBytes("{\"a\":1}")).ToArray());
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
            var files = (ArrayList)Call(new { cmd = "listProject", folder = dir })["files"];
            var one = (Dictionary<string, object>)Assert.Single(files);
            Assert.Equal("h1.json", one["name"]);
            Assert.Equal("{\"a\":1}", one["text"]);
        }

        [Fact]
        public void FindPrograms_TheFoldersBesideTheProgramThatHoldItsFiles()
        {
            Licensed(true);
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            // findPrograms looks beside the executable, so this folder is made there rather than
            // with Temp, and the finally block removes it.
            string dir = Directory.CreateDirectory(Path.Combine(exeDir, "app-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "h1.json"), "{\"app\": \"CoreLogger\", \"hole\": \"H1\"}");
                File.WriteAllText(Path.Combine(dir, "other.json"), "{\"app\": \"Other\"}");
                var found = ((ArrayList)Call(new { cmd = "findPrograms" })["found"]).Cast<Dictionary<string, object>>();
                // Only the .json whose app is "CoreLogger" counts, so other.json is left out and
                // holes is 1.
                Assert.Equal(1, found.Single(f => (string)f["folder"] == dir)["holes"]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BackupProgram_ZipsTheJsonFilesIntoBackups()
        {
            Licensed(true);
            string dir = Temp();
            File.WriteAllText(Path.Combine(dir, "h1.json"), "{}");
            File.WriteAllText(Path.Combine(dir, "h2.json"), "[]");
            File.WriteAllText(Path.Combine(dir, "n.txt"), "");
            // The zip goes into a Backups folder inside the program folder and holds only the
            // .json files.
            var r = Call(new { cmd = "backupProgram", folder = dir });
            Assert.Equal(Path.Combine(dir, "Backups"), Path.GetDirectoryName((string)r["path"]));
            using (var zip = ZipFile.OpenRead((string)r["path"]))
                Assert.Equal(new[] { "h1.json", "h2.json" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void Autosave_WritesReadsBackAndTellsOfAFailure()
        {
            Licensed(true);
            // backup carries no id and gets no reply. Both messages reach the UI thread in order,
            // so backupRead is handled after it.
            Core.PostMessageFromPage("{\"cmd\":\"backup\",\"text\":\"{\\\"work\\\":1}\"}");
            var r = Call(new { cmd = "backupRead" });
            string path = (string)r["path"];
            try
            {
                Assert.Equal("{\"work\":1}", r["text"]);
                // The autosave file's name contains the Windows user name.
                Assert.Contains(Environment.UserName, Path.GetFileName(path));
                // A folder at the file's path plus ".tmp" makes the next autosave fail. The page
                // must then get a backupFailed event, and the file must keep the earlier text.
                Directory.CreateDirectory(path + ".tmp");
                Core.PostMessageFromPage("{\"cmd\":\"backup\",\"text\":\"lost\"}");
                Event("backupFailed");
                Assert.Equal("{\"work\":1}", File.ReadAllText(path));
            }
            finally
            {
                // The blocking folder goes first, then the file; Directory.Delete without
                // recursion needs the autosave folder to be empty by then.
                Directory.Delete(path + ".tmp");
                File.Delete(path);
                Directory.Delete(Path.GetDirectoryName(path));
            }
        }

        [Fact]
        public void UnsavedChanges_ClosingAsksAndYesAsksThePageToSave()
        {
            Licensed(true);
            CoreWebView2 core;
            var second = Second(out core);
            // Marks H1 as changed in the second window. The licence call that follows only waits
            // until that message has been handled.
            core.PostMessageFromPage("{\"cmd\":\"dirty\",\"value\":true,\"hole\":\"H1\"}");
            Call(new { cmd = "licence" }, core);
            // Closing asks about unsaved changes. Yes keeps the window open and posts saveAndClose
            // to the page, and the page's close command then disposes the window.
            var answered = Answer("Yes");
            Ui(delegate { second.Close(); return 0; });
            answered.Wait();
            Event("saveAndClose");
            Assert.True(Ui(() => second.Visible));
            core.PostMessageFromPage("{\"cmd\":\"close\"}");
            Until(() => second.IsDisposed);
        }

        [Fact]
        public void Finalize_WritesTheXlsxAndAPrintedPdf()
        {
            Licensed(true);
            string path = Path.Combine(Temp(), "H1.pdf");
            var r = Call(new { cmd = "finalize", path, base64 = "UEsFBg==", title = "H1", pageW = 8.5, pageH = 11 });
            Assert.Equal(true, r["ok"]);
            Assert.Equal(new byte[] { 0x50, 0x4B, 5, 6 }, File.ReadAllBytes(Path.ChangeExtension(path, ".xlsx")));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        }

        [Fact]
        public void ScriptDialogs_AreTheProgramsMessageBoxes()
        {
            // Script dialogs become the program's message boxes: OK accepts an alert or a confirm,
            // and Cancel refuses a confirm.
            var answered = Answer("OK");
            Assert.True(Core.ScriptDialogFromPage(CoreWebView2ScriptDialogKind.Alert, "Saved").Result);
            answered.Wait();
            answered = Answer("Cancel");
            Assert.False(Core.ScriptDialogFromPage(CoreWebView2ScriptDialogKind.Confirm, "Delete?").Result);
            answered.Wait();
            answered = Answer("OK");
            Assert.True(Core.ScriptDialogFromPage(CoreWebView2ScriptDialogKind.Confirm, "Delete?").Result);
            answered.Wait();
        }

        [Fact]
        public void OnlyTheEmbeddedOrigin_AndTheTitleFollowsThePage()
        {
            Licensed(true);
            // Loading index.html from the embedded origin must turn the window's text into
            // TotalGeo.
            Core.Navigate(Origin + "index.html");
            Until(() => Ui(() => Window.Text) == "TotalGeo");
            // A navigation to another origin is cancelled, and window.open to it counts as
            // handled. NewWindowFromPage is posted after Navigate's work, so the cancel has
            // already happened when Source is checked.
            Core.Navigate("https://elsewhere.example/");
            Assert.True(Core.NewWindowFromPage("https://elsewhere.example/").Result);
            Assert.Equal(Origin + "index.html", Core.Source);
        }
    }
}

/*
 * Hosts a WebView2 page in a Windows Forms window and gives it the desktop services a browser
 * lacks. InitAsync, run on Load, serves the page, scaled photos and model file bytes from one
 * virtual origin through OnWebResourceRequested. The page sends JSON messages; OnWebMessage queues
 * each on the UI thread for HandleMessage, which runs dialogs, file reads and writes, backups and
 * PDF printing, then posts a reply carrying the message's id. A licence check gates both served
 * resources and commands. Window placement persists in window.txt, and the per-user autosave file
 * is claimed once per process through a named mutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace CoreLogger
{
    /// <summary>
    /// The window's only child control is the WebView2, docked to fill it; the page inside asks
    /// this class by message for file, folder, dialog and printing work it cannot do itself.
    /// </summary>
    internal class MainForm : Form
    {
        private const string Host = "corelogger.example";
        /// <summary>
        /// The virtual site the page loads from. Request interception, the navigation check and the
        /// message source check all compare against this prefix, so changing it changes all three
        /// at once.
        /// </summary>
        private const string Origin = "https://corelogger.example/";
        /// <summary>
        /// Dialog filters in the Windows Forms "label|pattern" pair format. SaveFile, OpenFile and
        /// FinalizeLog pick one from the page's short filter key, falling back to JsonFilter for
        /// any other key.
        /// </summary>
        private const string JsonFilter = "Core log (*.json)|*.json|All files (*.*)|*.*";
        private const string XlsxFilter = "Excel workbook (*.xlsx)|*.xlsx";
        private const string ImportFilter = "Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*";
        private const string PdfFilter = "PDF log (*.pdf)|*.pdf";
        private const string CsvFilter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*";
        private const string PngFilter = "PNG picture (*.png)|*.png";
        private const string DxfSaveFilter = "DXF drawing (*.dxf)|*.dxf";
        private const string LabFilter = "Lab results (*.csv;*.xls;*.xlsx;*.xlsm;*.txt)|*.csv;*.xls;*.xlsx;*.xlsm;*.txt|All files (*.*)|*.*";
        private const string DxfFilter = "Models and layers (*.dxf;*.tif;*.tiff;*.asc)|*.dxf;*.tif;*.tiff;*.asc|DXF drawing (*.dxf)|*.dxf|GeoTIFF (*.tif;*.tiff)|*.tif;*.tiff|ESRI ASCII grid (*.asc)|*.asc";
        private const string DataFilter = "Drillhole database (*.csv;*.txt;*.xlsx;*.xlsm;*.xls)|*.csv;*.txt;*.xlsx;*.xlsm;*.xls|All files (*.*)|*.*";

        private readonly WebView2 web;
        /// <summary>
        /// Obtained by reflection in InitAsync; null when that field cannot be found, in which case
        /// RefocusWeb only focuses the host control and skips moving focus into the page.
        /// </summary>
        private CoreWebView2Controller controller;
        private readonly JavaScriptSerializer json;
        /// <summary>
        /// Set by the page's dirty command; together with holeName it decides whether OnFormClosing
        /// asks about unsaved changes.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Set just before Close() on the paths that must close without any prompt: a missing
        /// WebView2 runtime and the page's close command.
        /// </summary>
        private bool allowClose;
        private string holeName;
        /// <summary>
        /// The folder the last dialog ended in, used as the next dialog's starting folder when the
        /// page names none.
        /// </summary>
        private string lastDir;
        /// <summary>
        /// Kept by the Resize handler so SaveWindow can still record "max" when the window is
        /// closed while minimized from a maximized state.
        /// </summary>
        private FormWindowState shownState;   // the state before the window was minimized

        // The automatic backup: one autosave file per user and computer, kept in
        // the Autosave folder beside the program, or in the profile when that
        // folder cannot be written.
        private static string backupDir;
        /// <summary>
        /// Resolved by PickBackupFile on the first read of BackupPath and then fixed for the rest
        /// of the process.
        /// </summary>
        private static string backupFile;
        // Held for the process's lifetime, so no other window claims the same
        // autosave file.
        private static Mutex backupLock;

        public MainForm()
        {
            // The WebView2 control exists from here, but its CoreWebView2 stays null until
            // InitAsync finishes; every handler that posts to the page checks for that.
            web = new WebView2();
            // The limit is raised to int.MaxValue because replies such as listProject and
            // backupRead carry whole file contents, which can exceed the serializer's default
            // length limit.
            json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            holeName = "";
            var area = Screen.PrimaryScreen.WorkingArea;
            Text = "TotalGeo";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Ninety percent of the primary working area, capped at 1500 by 950: on a 1920 by 1040
            // area, 1728 is capped to 1500 and 936 stays, giving 1500 by 936.
            Size = new Size(Math.Min(1500, area.Width * 9 / 10), Math.Min(950, area.Height * 9 / 10));
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // Setting CORELOGGER_WINDOW to normal skips saved placement entirely: the window opens
            // centred at the size above and nothing is written on close.
            if (Environment.GetEnvironmentVariable("CORELOGGER_WINDOW") != "normal")
            {
                RestoreWindow();
                FormClosed += delegate { SaveWindow(); };
                // Records the last non-minimized state, so a window minimized from maximized still
                // reopens maximized next time.
                Resize += delegate { if (WindowState != FormWindowState.Minimized) shownState = WindowState; };
            }
            BackColor = Color.FromArgb(0xF4, 0xF5, 0xF2);
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White;
            Controls.Add(web);
            // The browser is created only once the form has loaded; until InitAsync completes,
            // web.CoreWebView2 is null.
            Load += async delegate { await InitAsync(); };
            FormClosing += OnFormClosing;
            // Every return to the window gives focus back to the page.
            Activated += delegate { RefocusWeb(); };
        }

        /// <summary>
        /// One line of five space-separated fields: state ("max" or "normal"), then X, Y, width and
        /// height, for example "max 100 80 1500 936".
        /// </summary>
        private static string WindowFile { get { return Path.Combine(Program.DataDir, "window.txt"); } }

        /// <summary>
        /// Starts maximized and switches to the saved bounds only after every check passes; any
        /// read or parse error falls back to maximized.
        /// </summary>
        private void RestoreWindow()
        {
            WindowState = FormWindowState.Maximized;
            try
            {
                if (!File.Exists(WindowFile)) return;
                var f = File.ReadAllText(WindowFile).Trim().Split(' ');
                if (f.Length != 5) return;
                var saved = new Rectangle(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4]));
                // A record that is not "normal" and sits at -1,-1 is ignored, so the window keeps
                // its default size and opens maximized.
                if (f[0] != "normal" && saved.X == -1 && saved.Y == -1) return;
                bool fits = false;
                // The saved rectangle must overlap one screen's working area by at least 300 by
                // 200 pixels; a window left as a sliver at the edge of the desktop does not count.
                foreach (var s in Screen.AllScreens)
                {
                    var shared = Rectangle.Intersect(s.WorkingArea, saved);
                    if (shared.Width >= 300 && shared.Height >= 200) fits = true;
                }
                if (!fits) return;                 // e.g. the monitor it was on is gone
                // Bounds smaller than MinimumSize, 900 by 600, are rejected rather than enlarged.
                if (saved.Width < MinimumSize.Width || saved.Height < MinimumSize.Height) return;
                // StartPosition.Manual means the first form shown takes its exact
                // bounds - the normal branch in the constructor uses CenterScreen.
                StartPosition = FormStartPosition.Manual;
                Bounds = saved;
                // Bounds are set before the state, so a window restored to maximized still has the
                // saved normal rectangle to return to.
                WindowState = f[0] == "normal" ? FormWindowState.Normal : FormWindowState.Maximized;
            }
            catch (Exception) { WindowState = FormWindowState.Maximized; }
        }

        /// <summary>
        /// Runs from FormClosed; any failure, such as an unwritable data folder, is swallowed so
        /// closing never stops here.
        /// </summary>
        private void SaveWindow()
        {
            try
            {
                // While maximized or minimized, Bounds describes that state, so RestoreBounds
                // supplies the normal-size rectangle to save instead.
                var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllText(WindowFile,
                    ((WindowState == FormWindowState.Minimized ? shownState : WindowState) == FormWindowState.Maximized ? "max" : "normal") + " " +
                    b.X + " " + b.Y + " " + b.Width + " " + b.Height);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deferred with BeginInvoke so it runs after the current event, such as activation or a
        /// dialog closing, has finished; it focuses the host control and then moves focus into the
        /// page itself.
        /// </summary>
        private void RefocusWeb()
        {
            if (web.CoreWebView2 == null || IsDisposed) return;
            BeginInvoke(new Action(delegate
            {
                // Only claim focus if this window really is the active one.
                if (Form.ActiveForm != this) return;
                try
                {
                    if (!web.ContainsFocus) web.Focus();
                    if (controller != null) controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
                }
                catch (Exception) { }
            }));
        }

        /// <summary>
        /// The loader DLL folder is set before the environment is created, and the browser profile
        /// lives in the WebView2 folder under Program.DataDir.
        /// </summary>
        private async Task InitAsync()
        {
            CoreWebView2Environment environment;
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.BinDir);
                environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"));
                await web.EnsureCoreWebView2Async(environment);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show(this,
                    "TotalGeo needs the Microsoft Edge WebView2 Runtime. It is part of Windows 11; on older PCs install it from:\n\n" +
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "TotalGeo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // allowClose skips the unsaved-changes prompt, and the return stops setup because
                // there is no browser to configure.
                allowClose = true; Close(); return;
            }

            // The control keeps its controller in a non-public field; reading it by name gives
            // RefocusWeb access to MoveFocus, and a field that cannot be found just leaves
            // controller null.
            var controllerField = typeof(WebView2).GetField("_coreWebView2Controller", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            controller = controllerField == null ? null : controllerField.GetValue(web) as CoreWebView2Controller;

            var core = web.CoreWebView2;
            // Developer tools are off unless CORELOGGER_DEVTOOLS is exactly "1". Default script
            // dialogs are turned off so that OnScriptDialog shows alert and confirm as native
            // message boxes.
            core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("CORELOGGER_DEVTOOLS") == "1";
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // Every request under Origin, of any resource kind, goes to OnWebResourceRequested, so
            // the page and everything it fetches come from this class.
            core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.ScriptDialogOpening += OnScriptDialog;
            core.WebMessageReceived += OnWebMessage;
            // Pop-ups are marked handled and never open, and navigation to any address outside
            // Origin is cancelled, so the view stays on the served page.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // The window title follows the page's document title from here on, replacing the text
            // set in the constructor.
            core.DocumentTitleChanged += delegate { Text = core.DocumentTitle; };
            core.Navigate(Origin + "index.html");
        }

        // ---- the embedded site ----

        private static readonly string[] ModelExt = new string[] { ".dxf", ".csv", ".txt", ".xlsx", ".xlsm", ".xls", ".tif", ".tiff", ".asc", ".tfw", ".tifw", ".wld" };
        /// <summary>
        /// Extensions IsPhoto accepts for serving, listing and opening photos; ModelExt above is
        /// the separate list for /model.
        /// </summary>
        private static readonly string[] PhotoExt = new string[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

        /// <summary>
        /// Dispatches on the path alone: /photo and /model go to handlers that answer later through
        /// a deferral, "/" and "/index.html" get the page bytes, and any other path gets 404.
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var uri = new Uri(e.Request.Uri);
            var path = uri.AbsolutePath;
            var env = web.CoreWebView2.Environment;
            // Without a usable licence no photo or model is served; the page
            // itself is replaced by the licence page.
            bool lic = Licence.Current.Usable;
            if (!lic && (path == "/photo" || path == "/model"))
            { e.Response = env.CreateWebResourceResponse(null, 403, "Forbidden", ""); return; }
            if (path == "/photo") { ServePhoto(e, uri.Query); return; }
            if (path == "/model") { ServeModel(e, uri.Query); return; }
            e.Response = (path == "/" || path == "/index.html")
                ? env.CreateWebResourceResponse(new MemoryStream(lic ? Program.Page : Licence.PageBytes(), false), 200, "OK",
                        "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store")
                : env.CreateWebResourceResponse(null, 404, "Not Found", "");
        }

        /// <summary>
        /// False for null. Otherwise the extension is lower-cased before lookup, so "IMG.JPG"
        /// matches, while a name with no extension yields an empty string that matches nothing.
        /// </summary>
        private static bool IsPhoto(string path)
        {
            return path != null && Array.IndexOf(PhotoExt, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        // Photos are served scaled down, at most two at a time; small
        // thumbnails are kept in a cache.
        private static readonly SemaphoreSlim photoGate = new SemaphoreSlim(2);
        /// <summary>
        /// Keyed by path, size limit and last-write ticks, so a photo edited on disk gets a new
        /// key. LoadPhoto runs on pool threads, so every access locks the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, byte[]> thumbCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// Encoded image bytes plus the MIME type that goes into the Content-Type header.
        /// </summary>
        private class PhotoData
        {
            public byte[] Bytes;
            public string Type;
        }

        /// <summary>
        /// The deferral keeps the request open across the awaits and is completed in finally
        /// whatever happens. Query keys: p is the file path, w the longest side in pixels.
        /// </summary>
        private async void ServePhoto(CoreWebView2WebResourceRequestedEventArgs e, string query)
        {
            var deferral = e.GetDeferral();
            var environment = web.CoreWebView2.Environment;
            try
            {
                string file = null;
                int max = 1600;
                // Pairs without "=" are skipped, "+" becomes a space before unescaping, and an
                // unreadable w resets to 1600.
                foreach (var part in query.TrimStart('?').Split('&'))
                {
                    int i = part.IndexOf('=');
                    if (i < 0) continue;
                    var k = part.Substring(0, i);
                    var v = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' '));
                    if (k == "p") file = v;
                    else if (k == "w" && !int.TryParse(v, out max)) max = 1600;
                }
                // The limit is clamped to 64 through 4000: w=10 becomes 64 and w=9000 becomes
                // 4000.
                max = Math.Max(64, Math.Min(4000, max));
                PhotoData photo = null;
                if (IsPhoto(file) && File.Exists(file))
                {
                    // At most two photos decode at once; Release in finally frees the slot even
                    // when loading throws.
                    await photoGate.WaitAsync();
                    try { photo = await Task.Run(delegate { return LoadPhoto(file, max); }); }
                    finally { photoGate.Release(); }
                }
                // A path that is not a photo or does not exist gives 404; scaled results may be
                // cached by the browser for ten minutes.
                e.Response = photo == null
                    ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : environment.CreateWebResourceResponse(new MemoryStream(photo.Bytes, false), 200, "OK",
                        "Content-Type: " + photo.Type + "\r\nCache-Control: max-age=600");
            }
            catch (Exception) { e.Response = environment.CreateWebResourceResponse(null, 500, "Error", ""); }
            finally { deferral.Complete(); }
        }

        // A model or layer file, whole or a byte range of it (o = offset, n = count).
        private async void ServeModel(CoreWebView2WebResourceRequestedEventArgs e, string query)
        {
            // As in ServePhoto, the deferral is completed in finally on every path, including
            // errors.
            var deferral = e.GetDeferral();
            var environment = web.CoreWebView2.Environment;
            try
            {
                string file = null;
                // -1 means no range. A failed TryParse sets its variable to 0, so "o=abc" reads
                // from the start of the file and an unreadable n reads zero bytes.
                long rangeOffset = -1;
                int rangeCount = 0;
                foreach (var part in query.TrimStart('?').Split('&'))
                {
                    // Keys are matched by prefix, so parameter order does not matter; only p is
                    // unescaped.
                    if (part.StartsWith("p=")) file = Uri.UnescapeDataString(part.Substring(2).Replace('+', ' '));
                    else if (part.StartsWith("o=")) long.TryParse(part.Substring(2), out rangeOffset);
                    else if (part.StartsWith("n=")) int.TryParse(part.Substring(2), out rangeCount);
                }
                byte[] content = null;
                long fileSize = 0;
                if (file != null && Array.IndexOf(ModelExt, Path.GetExtension(file).ToLowerInvariant()) >= 0 && File.Exists(file))
                {
                    fileSize = new FileInfo(file).Length;
                    if (rangeOffset >= 0)
                    {
                        // The count is clamped to 0 through 256 MiB: n=-5 reads nothing and
                        // n=500000000 reads at most 268435456 bytes.
                        int count = Math.Max(0, Math.Min(rangeCount, 256 * 1024 * 1024));
                        content = await Task.Run(delegate { return Files.ReadRange(file, rangeOffset, count); });
                    }
                    else content = await Task.Run(delegate { return Files.ReadShared(file); });
                }
                // X-File-Size carries the length of the whole file even when the body is only a
                // range.
                e.Response = content == null
                    ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : environment.CreateWebResourceResponse(new MemoryStream(content, false), 200, "OK",
                        "Content-Type: application/octet-stream\r\nCache-Control: no-store\r\nX-File-Size: " + fileSize);
            }
            catch (Exception) { e.Response = environment.CreateWebResourceResponse(null, 500, "Error", ""); }
            finally { deferral.Complete(); }
        }

        /// <summary>
        /// Runs on a pool thread. It returns a cached JPEG when present, passes .webp files through
        /// unchanged, and otherwise re-encodes to JPEG at quality 85 with the longest side at most
        /// max.
        /// </summary>
        private static PhotoData LoadPhoto(string file, int max)
        {
            byte[] b;
            string key = file + "|" + max + "|" + File.GetLastWriteTimeUtc(file).Ticks;
            // Cache hits are always labelled JPEG, because only scaled JPEG output is ever stored.
            lock (thumbCache) { if (thumbCache.TryGetValue(key, out b)) return new PhotoData { Bytes = b, Type = "image/jpeg" }; }
            if (Path.GetExtension(file).ToLowerInvariant() == ".webp")
                return new PhotoData { Bytes = Files.ReadShared(file), Type = "image/webp" };
            byte[] data;
            using (var stream = new MemoryStream(Files.ReadShared(file)))
            using (var img = Image.FromStream(stream, false, false))
            {
                // The scale never exceeds 1, so small images are not enlarged: a 4000 by 3000
                // photo with max 1600 gives r = 0.4 and 1600 by 1200, while an 800 by 600 photo
                // stays 800 by 600.
                double r = Math.Min(1.0, max / (double)Math.Max(img.Width, img.Height));
                int w = Math.Max(1, (int)Math.Round(img.Width * r)), h = Math.Max(1, (int)Math.Round(img.Height * r));
                using (var bmp = new Bitmap(w, h))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        // The white fill makes transparent areas of PNG or GIF sources white in
                        // the JPEG, which has no alpha channel.
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    // Orientation is applied after scaling, on the small bitmap; w and h were
                    // computed from the stored layout, so a 90 or 270 degree turn swaps them.
                    var turn = ExifTurn(img);
                    if (turn != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(turn);
                    using (var output = new MemoryStream())
                    {
                        var jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                        var ep = new EncoderParameters(1);
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        bmp.Save(output, jpg, ep);
                        data = output.ToArray();
                    }
                }
            }
            // Only sizes up to 600 pixels are cached. Once more than 300 entries exist, the whole
            // cache is cleared rather than trimmed before the new entry is added.
            if (max <= 600) lock (thumbCache) { if (thumbCache.Count > 300) thumbCache.Clear(); thumbCache[key] = data; }
            return new PhotoData { Bytes = data, Type = "image/jpeg" };
        }

        /// <summary>
        /// Reads the EXIF Orientation tag (0x0112) and maps values 2 to 8 to the rotate-and-flip
        /// that shows the picture upright; value 1, a missing tag or an unknown value means no
        /// change.
        /// </summary>
        private static RotateFlipType ExifTurn(Image img)
        {
            if (Array.IndexOf(img.PropertyIdList, 0x0112) < 0) return RotateFlipType.RotateNoneFlipNone;
            switch (img.GetPropertyItem(0x0112).Value[0])
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        // Every photo under a project folder, up to four levels deep: the
        // browser cannot list a folder.
        private static void ListPhotos(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            // A missing or empty folder is not an error: the reply is ok with exists false and no
            // files.
            string root = Str(msg, "folder");
            var files = new List<object>();
            bool exists = !string.IsNullOrEmpty(root) && Directory.Exists(root);
            if (exists)
            {
                // The trailing backslash is removed, so rel, taken as the text after top plus one
                // separator, starts at the first name: C:\Proj\a\b.jpg under C:\Proj gives
                // a\b.jpg.
                string top = Path.GetFullPath(root).TrimEnd('\\');
                // Depth-first walk with an explicit stack. The root is depth 0, and subfolders are
                // pushed only while depth is below 4, so files four levels down are listed but
                // none deeper.
                var stack = new Stack<KeyValuePair<string, int>>();
                stack.Push(new KeyValuePair<string, int>(top, 0));
                // No further folders are taken once 20000 photos are listed, but the folder being
                // read when the limit is crossed is added in full, so the count can exceed 20000.
                while (stack.Count > 0 && files.Count < 20000)
                {
                    var d = stack.Pop();
                    string[] fs = new string[0], ds = new string[0];
                    // Folders that cannot be read are skipped silently and the walk continues.
                    try { fs = Directory.GetFiles(d.Key); } catch (Exception) { }
                    foreach (var f in fs) if (IsPhoto(f)) files.Add(new Dictionary<string, object> { { "path", f }, { "rel", f.Substring(top.Length + 1) } });
                    if (d.Value < 4) { try { ds = Directory.GetDirectories(d.Key); } catch (Exception) { } foreach (var s in ds) stack.Push(new KeyValuePair<string, int>(s, d.Value + 1)); }
                }
            }
            reply["exists"] = exists;
            reply["files"] = files;
            reply["ok"] = true;
        }

        /// <summary>
        /// The deferral lets the native message box appear after the event returns. An alert is
        /// always accepted, a confirm only on OK, and any other kind is accepted without showing
        /// anything.
        /// </summary>
        private void OnScriptDialog(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            var deferral = e.GetDeferral();
            BeginInvoke(new Action(delegate
            {
                try
                {
                    if (e.Kind == CoreWebView2ScriptDialogKind.Alert)
                    {
                        MessageBox.Show(this, e.Message, "TotalGeo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        e.Accept();
                    }
                    else if (e.Kind == CoreWebView2ScriptDialogKind.Confirm)
                    {
                        if (MessageBox.Show(this, e.Message, "TotalGeo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                            e.Accept();
                    }
                    else e.Accept();
                }
                finally { deferral.Complete(); RefocusWeb(); }
            }));
        }

        /// <summary>
        /// Parsing happens here, but the command itself is queued with BeginInvoke, so it runs
        /// after the event returns and can show modal dialogs.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the page itself may send commands.
            if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
            var msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            BeginInvoke(new Action(delegate { HandleMessage(msg); }));
        }

        /// <summary>
        /// The reply always carries the message's id and is posted only when the page sent one, so
        /// commands without an id get no answer. Any exception from a command becomes ok false with
        /// the exception's message.
        /// </summary>
        private async void HandleMessage(Dictionary<string, object> msg)
        {
            object messageId;
            msg.TryGetValue("id", out messageId);
            var reply = new Dictionary<string, object> { { "id", messageId } };
            string command = Str(msg, "cmd");
            // Without a usable licence only the licence screen's own commands run.
            if (!Licence.Current.Usable && command != "licence" && command != "licenceLoad" && command != "close" && command != "mailto")
            {
                reply["ok"] = false;
                reply["error"] = "TotalGeo is not licensed on this computer.";
                if (messageId != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(reply));
                return;
            }
            try
            {
                switch (command)
                {
                    // Explorer opens with the file selected; quotation marks are stripped because
                    // the path is already wrapped in quotes.
                    case "reveal": Process.Start("explorer.exe", "/select,\"" + (Str(msg, "path") ?? "").Replace("\"", "") + "\""); reply["ok"] = true; break;
                    case "listPhotos": ListPhotos(msg, reply); break;
                    case "openPhoto":
                    {
                        // Only a photo opens, in its associated viewer.
                        var photoPath = Str(msg, "path");
                        // Thrown errors reach the catch below and become the reply's error text.
                        if (!IsPhoto(photoPath) || !File.Exists(photoPath)) throw new FileNotFoundException("Photo not found: " + photoPath);
                        Process.Start(new ProcessStartInfo(photoPath) { UseShellExecute = true });
                        reply["ok"] = true;
                        break;
                    }
                    case "openFolder":
                    {
                        var folderPath = Str(msg, "path");
                        if (folderPath == null || !Directory.Exists(folderPath)) throw new DirectoryNotFoundException("Folder not found: " + folderPath);
                        Process.Start("explorer.exe", "\"" + folderPath + "\"");
                        reply["ok"] = true;
                        break;
                    }
                    case "mailto":
                    {
                        // Launch the user's own mail client, for a valid address only.
                        string emailAddress = Str(msg, "address") ?? "";
                        if (!System.Text.RegularExpressions.Regex.IsMatch(emailAddress, @"^[^@\s""<>]+@[^@\s""<>]+\.[A-Za-z]{2,}$"))
                            throw new ArgumentException("Not an email address");
                        Process.Start("mailto:" + emailAddress);
                        reply["ok"] = true;
                        break;
                    }
                    case "licence":
                        Licence.Fill(reply, Licence.Current);
                        reply["ok"] = true;
                        break;
                    case "licenceLoad":
                        LoadLicence(msg, reply);
                        break;
                    // Returns without posting anything: this command only updates the state that
                    // OnFormClosing reads. A missing value reads as false.
                    case "dirty":
                        dirty = Bool(msg, "value");
                        holeName = Str(msg, "hole") ?? "";
                        return;
                    // Closes without the unsaved-changes prompt and sends no reply.
                    case "close":
                        allowClose = true; Close(); return;
                    // A successful autosave sends nothing; a failure after three attempts is
                    // reported as a backupFailed event rather than as a reply.
                    case "backup":
                        try { WriteBackup(Str(msg, "text")); }
                        catch (Exception ex) { PostEvent("backupFailed", ex.Message); }
                        return;
                    // text is null when neither this session's file nor the profile copy exists;
                    // path always names this session's file.
                    case "backupRead":
                        reply["path"] = BackupPath;
                        reply["text"] = ReadBackup();
                        reply["user"] = Environment.UserName;
                        reply["machine"] = Environment.MachineName;
                        reply["ok"] = true;
                        break;
                    // Text is written as UTF-8 without a byte-order mark; saveBinary decodes
                    // base64 from the page first. Both are written by SaveFile.
                    case "saveText":
                        SaveFile(msg, reply, new UTF8Encoding(false).GetBytes(Str(msg, "text")));
                        break;
                    case "saveBinary":
                        SaveFile(msg, reply, Convert.FromBase64String(Str(msg, "base64")));
                        break;
                    case "openFile":
                        OpenFile(msg, reply);
                        break;
                    case "pickFolder":
                    {
                        // A cancelled folder dialog gives ok false and folder null.
                        string chosenFolder = PickFolder(Str(msg, "title") ?? "Choose a folder", Str(msg, "dir"));
                        reply["ok"] = chosenFolder != null;
                        reply["folder"] = chosenFolder;
                        break;
                    }
                    case "listProject":
                        ListProject(msg, reply);
                        break;
                    case "findPrograms":
                        FindPrograms(reply);
                        break;
                    case "readText":
                    {
                        string filePath = Str(msg, "path");
                        // A missing file gives no text but still ok true. folder tells whether the
                        // file's parent folder exists, and is false for an empty or invalid path.
                        if (File.Exists(filePath))
                            reply["text"] = new UTF8Encoding(false).GetString(Files.ReadShared(filePath)).TrimStart('\uFEFF');
                        try { reply["folder"] = !string.IsNullOrEmpty(filePath) && Directory.Exists(Path.GetDirectoryName(filePath)); }
                        catch { reply["folder"] = false; }
                        reply["ok"] = true;
                        break;
                    }
                    case "makeFolder":
                        MakeFolder(msg, reply);
                        break;
                    case "backupProgram":
                        BackupProgram(msg, reply);
                        break;
                    case "writeFiles":
                        WriteFiles(msg, reply);
                        break;
                    case "existing":
                    {
                        // Which of these names already exist in the folder - the one
                        // thing a browser cannot ask (it cannot see the folder).
                        string folder = Str(msg, "folder");
                        var fileNames = new List<object>();
                        // Each name arrives from a JSON array; GetFileName keeps only its last
                        // part, so "sub\a.json" is checked as a.json directly in the folder.
                        foreach (var n in (System.Collections.IEnumerable)msg["names"])
                        {
                            string name = Path.GetFileName(Convert.ToString(n));
                            if (File.Exists(Path.Combine(folder, name))) fileNames.Add(name);
                        }
                        reply["names"] = fileNames;
                        reply["ok"] = true;
                        break;
                    }
                    // The only awaited command: HandleMessage yields while the PDF prints, and the
                    // reply is posted once both files are written.
                    case "finalize":
                        await FinalizeLog(msg, reply);
                        break;
                    default:
                        reply["ok"] = false; reply["error"] = "Unknown command";
                        break;
                }
            }
            catch (Exception ex)
            {
                reply["ok"] = false;
                reply["error"] = ex.Message;
            }
            if (messageId != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(reply));
            // Commands that can show a dialog or message box hand focus back to the page
            // afterwards.
            if (command == "saveText" || command == "saveBinary" || command == "openFile"
                || command == "pickFolder" || command == "writeFiles" || command == "finalize"
                || command == "licenceLoad") RefocusWeb();
        }

        // Settings > Licence > Load a licence file.
        private void LoadLicence(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            // With no path from the page, an open dialog asks for one; cancelling replies ok
            // false, cancelled true, and the details of the current licence.
            string path = Str(msg, "path");
            if (path == null)
            {
                using (var d = new OpenFileDialog())
                {
                    d.Title = "Load a TotalGeo licence file";
                    d.Filter = "TotalGeo licence (*.tglic)|*.tglic|All files (*.*)|*.*";
                    if (lastDir != null && Directory.Exists(lastDir)) d.InitialDirectory = lastDir;
                    if (d.ShowDialog(this) != DialogResult.OK)
                    {
                        reply["ok"] = false; reply["cancelled"] = true;
                        Licence.Fill(reply, Licence.Current);
                        return;
                    }
                    path = d.FileName;
                    lastDir = Path.GetDirectoryName(path);
                }
            }
            if (!File.Exists(path)) throw new FileNotFoundException("File not found: " + path);
            // The reply describes both the file just loaded (loaded) and Licence.Current
            // afterwards, and these two can differ.
            var loaded = Licence.Load(path);
            Licence.Fill(reply, Licence.Current);
            reply["loaded"] = loaded.State;
            // Three outcomes: an unusable file gives ok false with its reason reworded to refer to
            // that file; a usable file while the current licence is still unusable gives ok false
            // with the current reason; otherwise ok is true.
            reply["ok"] = loaded.Usable;
            if (!loaded.Usable)
                // The condition wording is shared; only the subject changes.
                reply["message"] = Licence.Reason(loaded).Replace("The licence file found", "That licence file").Replace("The licence for this computer ran out", "That licence ran out");
            else if (!Licence.Current.Usable)
            { reply["ok"] = false; reply["message"] = Licence.Reason(Licence.Current); }
        }

        /// <summary>
        /// A path from the page is written without a dialog; otherwise a save dialog opens with the
        /// filter for the key (xlsx, csv, png, dxf, anything else JSON). Cancelling leaves ok
        /// false.
        /// </summary>
        private void SaveFile(Dictionary<string, object> msg, Dictionary<string, object> reply, byte[] data)
        {
            var filter = Str(msg, "filter");
            string path = Str(msg, "path") ?? AskSavePath(Str(msg, "name"), filter == "xlsx" ? XlsxFilter : filter == "csv" ? CsvFilter : filter == "png" ? PngFilter : filter == "dxf" ? DxfSaveFilter : JsonFilter, Str(msg, "dir"));
            if (path == null) { reply["ok"] = false; return; }
            Files.WriteAtomic(path, data);
            reply["ok"] = true; reply["path"] = path; reply["name"] = Path.GetFileName(path);
        }

        private void OpenFile(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            using (var d = new OpenFileDialog())
            {
                var filter = Str(msg, "filter");
                // Open filter keys are xlsx, lab, dxf and data; any other key falls back to JSON.
                d.Filter = filter == "xlsx" ? ImportFilter : filter == "lab" ? LabFilter : filter == "dxf" ? DxfFilter : filter == "data" ? DataFilter : JsonFilter;
                d.Multiselect = Bool(msg, "multi");
                string dir = Str(msg, "dir") ?? lastDir;
                if (dir != null && Directory.Exists(dir)) d.InitialDirectory = dir;
                if (d.ShowDialog(this) != DialogResult.OK) { reply["ok"] = false; return; }
                // With Multiselect on, FileName is the first selected file. lastDir comes from it,
                // only pathOnly returns every selected path, and the content branches below read
                // just that first file.
                lastDir = Path.GetDirectoryName(d.FileName);
                if (Bool(msg, "pathOnly")) { reply["ok"] = true; reply["paths"] = d.FileNames; return; }
                byte[] data = Files.ReadShared(d.FileName);
                if (Bool(msg, "binary")) reply["base64"] = Convert.ToBase64String(data);
                else
                {
                    // Strip a UTF-8 byte-order mark: JavaScript keeps it as an
                    // invisible leading character and JSON.parse then fails.
                    reply["text"] = new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
                }
                reply["ok"] = true; reply["path"] = d.FileName; reply["name"] = Path.GetFileName(d.FileName);
            }
        }

        /// <summary>
        /// format is "pdf", "xlsx", or anything else for both. One save path is chosen and its
        /// extension swapped for each output: choosing Log.pdf with format both writes Log.xlsx and
        /// Log.pdf side by side.
        /// </summary>
        private async Task FinalizeLog(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            string format = Str(msg, "format") ?? "both";
            bool wantsXlsx = format != "pdf", wantsPdf = format != "xlsx";
            string savePath = Str(msg, "path") ?? AskSavePath(Str(msg, "name"), wantsPdf ? PdfFilter : XlsxFilter, Str(msg, "dir"));
            if (savePath == null) { reply["ok"] = false; return; }
            if (wantsXlsx)
            {
                string xlsx = Path.ChangeExtension(savePath, ".xlsx");
                // The workbook is written before printing starts, so a failed PDF still leaves the
                // .xlsx on disk, and the error reply then also carries xlsxPath.
                Files.WriteAtomic(xlsx, Convert.FromBase64String(Str(msg, "base64")));
                reply["xlsxPath"] = xlsx; reply["xlsxName"] = Path.GetFileName(xlsx);
            }
            if (wantsPdf) await PrintPdf(Path.ChangeExtension(savePath, ".pdf"), Str(msg, "title"), Bool(msg, "noHeader"), reply, Num(msg, "pageW"), Num(msg, "pageH"));
            reply["ok"] = true;
        }

        /// <summary>
        /// Prints the page currently shown to a PDF. With both sizes given, the page is portrait at
        /// those sizes, each capped at 200 inches; otherwise it is landscape on the default paper.
        /// Every margin is 0.4 inch.
        /// </summary>
        private async Task PrintPdf(string pdf, string title, bool noHeader, Dictionary<string, object> reply, double pageW = 0, double pageH = 0)
        {
            var printSettings = web.CoreWebView2.Environment.CreatePrintSettings();
            if (pageW > 0 && pageH > 0)
            {
                printSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
                printSettings.PageWidth = Math.Min(200, pageW);
                printSettings.PageHeight = Math.Min(200, pageH);
            }
            else printSettings.Orientation = CoreWebView2PrintOrientation.Landscape;
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.ShouldPrintHeaderAndFooter = !noHeader;
            printSettings.HeaderTitle = title ?? "Core log";
            printSettings.FooterUri = "";
            printSettings.MarginTop = 0.4; printSettings.MarginBottom = 0.4;
            printSettings.MarginLeft = 0.4; printSettings.MarginRight = 0.4;
            // PrintToPdfAsync reports failure by returning false, so it is turned into an
            // IOException whose message reaches the page.
            if (!await web.CoreWebView2.PrintToPdfAsync(pdf, printSettings))
                throw new IOException("The PDF could not be written. If " + Path.GetFileName(pdf) + " is open in a PDF viewer, close it and try again.");
            reply["pdfPath"] = pdf; reply["pdfName"] = Path.GetFileName(pdf);
        }

        /// <summary>
        /// Returns null on cancel. The start folder is dir, else lastDir, used only if it exists;
        /// the overwrite prompt is on, and a chosen file updates lastDir.
        /// </summary>
        private string AskSavePath(string suggested, string filter, string dir = null)
        {
            using (var d = new SaveFileDialog())
            {
                d.Filter = filter;
                d.FileName = suggested ?? "";
                d.OverwritePrompt = true;
                d.AddExtension = true;
                dir = dir ?? lastDir;
                if (dir != null && Directory.Exists(dir)) d.InitialDirectory = dir;
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                lastDir = Path.GetDirectoryName(d.FileName);
                return d.FileName;
            }
        }

        /// <summary>
        /// Returns null on cancel; the start folder follows the same rule as AskSavePath, and the
        /// chosen folder becomes lastDir.
        /// </summary>
        private string PickFolder(string description, string dir)
        {
            using (var d = new FolderBrowserDialog())
            {
                d.Description = description;
                d.ShowNewFolderButton = true;
                dir = dir ?? lastDir;
                if (dir != null && Directory.Exists(dir)) d.SelectedPath = dir;
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                lastDir = d.SelectedPath;
                return d.SelectedPath;
            }
        }

        // Every .json file directly in the folder, read here - the page
        // cannot list a folder. Files over 50 MB are skipped.
        private void ListProject(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            // Unlike ListPhotos, a missing folder throws, so the page gets ok false. Only the
            // folder itself is read, and each file comes back whole with its local modified time
            // as yyyy-MM-dd HH:mm.
            string folder = Str(msg, "folder");
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);
            var files = new List<object>();
            foreach (var path in Directory.GetFiles(folder, "*.json"))
            {
                var info = new FileInfo(path);
                if (info.Length > 50L * 1024 * 1024) continue;
                var text = new UTF8Encoding(false).GetString(Files.ReadShared(path)).TrimStart('\uFEFF');
                files.Add(new Dictionary<string, object> {
                    { "name", info.Name }, { "path", info.FullName },
                    { "modified", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") }, { "text", text } });
            }
            reply["folder"] = Path.GetFullPath(folder).TrimEnd('\\');
            reply["files"] = files;
            reply["ok"] = true;
        }

        // Finds folders holding the program's files: the program's own folder,
        // else the folders directly inside it (the Autosave folder aside).
        private void FindPrograms(Dictionary<string, object> reply)
        {
            // If the program's own folder qualifies, subfolders are not searched; otherwise up to
            // the first 300 subfolders are tested, and each one that qualifies is added.
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            var found = new List<object>();
            if (!AddIfProgram(exeDir, found))
            {
                string[] subs = new string[0];
                try { subs = Directory.GetDirectories(exeDir); } catch (Exception) { }
                for (int i = 0; i < subs.Length && i < 300; i++)
                    if (!string.Equals(Path.GetFileName(subs[i]), "Autosave", StringComparison.OrdinalIgnoreCase))
                        AddIfProgram(subs[i], found);
            }
            reply["exeDir"] = exeDir;
            reply["found"] = found;
            reply["ok"] = true;
        }

        // A folder counts if one of its .json files, judged by its head, is a
        // hole, a lab-results file or a program file written by the program.
        private static bool AddIfProgram(string dir, List<object> found)
        {
            // Only the first 300 bytes of up to 500 .json files are read. A head with app
            // CoreLogger counts as a hole unless its kind is labResults or program, which marks
            // the folder without counting. Three holes and one program file give holes 3.
            int holes = 0;
            bool meta = false;
            try
            {
                var paths = Directory.GetFiles(dir, "*.json");
                for (int i = 0; i < paths.Length && i < 500; i++)
                {
                    // Fields lying beyond the first 300 bytes are not seen, so such a file is not
                    // recognized.
                    string head = ReadHead(paths[i], 300);
                    if (System.Text.RegularExpressions.Regex.IsMatch(head, "\"app\"\\s*:\\s*\"CoreLogger\""))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(head, "\"kind\"\\s*:\\s*\"(labResults|program)\"")) meta = true;
                        else holes++;
                    }
                }
            }
            catch (Exception) { return false; }
            if (!meta && holes == 0) return false;
            found.Add(new Dictionary<string, object> {
                { "folder", Path.GetFullPath(dir).TrimEnd('\\') }, { "holes", holes } });
            return true;
        }

        /// <summary>
        /// Opened with ReadWrite and Delete sharing so a file held open elsewhere can still be
        /// read. A single Read may return fewer bytes, and a multi-byte character cut at the end
        /// decodes as a replacement character.
        /// </summary>
        private static string ReadHead(string path, int count)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                var buf = new byte[count];
                int n = s.Read(buf, 0, count);
                return Encoding.UTF8.GetString(buf, 0, n);
            }
        }

        // Writes a zip of every .json file in a project folder to a Backups
        // folder inside it, named by the folder and the current time.
        private void BackupProgram(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            // An empty or missing folder throws before anything is created; otherwise the Backups
            // folder is created if needed.
            string folder = Str(msg, "folder");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new DirectoryNotFoundException("Folder not found: " + folder);
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            string backups = Path.Combine(folder, "Backups");
            Directory.CreateDirectory(backups);
            // The zip is written to a .tmp file and moved into place only once
            // it is complete and closed.
            string zipName = Path.GetFileName(folder) + " backup " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".zip";
            string zipPath = Path.Combine(backups, zipName);
            // If a zip with the same name already exists, File.Move below throws and the catch
            // removes the .tmp.
            string tmpPath = zipPath + ".tmp";
            int filesCopied = 0;
            long bytesCopied = 0;
            var copiedNames = new List<object>();
            try
            {
                // CreateNew refuses an existing .tmp file rather than overwriting it.
                using (var fs = new FileStream(tmpPath, FileMode.CreateNew))
                using (var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Only .json files directly in the folder are stored, flat by name, and each
                    // entry keeps its source file's modification time.
                    foreach (var path in Directory.GetFiles(folder, "*.json"))
                    {
                        byte[] data = Files.ReadShared(path);
                        var entry = archive.CreateEntry(Path.GetFileName(path), System.IO.Compression.CompressionLevel.Optimal);
                        entry.LastWriteTime = File.GetLastWriteTime(path);
                        using (var es = entry.Open()) es.Write(data, 0, data.Length);
                        filesCopied++;
                        bytesCopied += data.Length;
                        copiedNames.Add(Path.GetFileName(path));
                    }
                }
                // An empty folder yields no zip: the finished .tmp is deleted and ok false is
                // returned.
                if (filesCopied == 0)
                {
                    File.Delete(tmpPath);
                    reply["ok"] = false;
                    reply["error"] = "There are no hole files in the folder to back up.";
                    return;
                }
                File.Move(tmpPath, zipPath);
            }
            catch (Exception)
            {
                // A failed backup leaves no .tmp file behind.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch (Exception) { }
                throw;
            }
            reply["ok"] = true;
            reply["path"] = zipPath;
            reply["name"] = zipName;
            reply["files"] = filesCopied;
            reply["names"] = copiedNames;
            reply["bytes"] = bytesCopied;
            // size is the compressed zip's length on disk, whereas bytes is the total of the
            // uncompressed inputs.
            reply["size"] = new FileInfo(zipPath).Length;
        }

        // Creates a folder inside an existing parent folder. Only the
        // immediate parent must exist; missing ancestors are never created.
        private void MakeFolder(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            string parent = Str(msg, "parent");
            // The name is trimmed and must be one path part: empty, ".", ".." or any invalid
            // file-name character, which includes the separators, is rejected.
            string name = (Str(msg, "name") ?? "").Trim();
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("\"" + name + "\" can't be used as a folder name.");
            if (parent == null || !Directory.Exists(parent))
                throw new DirectoryNotFoundException("Folder not found: " + parent);
            string path = Path.Combine(parent, name);
            // An existing folder is not an error; existed reports it and CreateDirectory leaves
            // the folder as it is.
            reply["existed"] = Directory.Exists(path);
            Directory.CreateDirectory(path);
            reply["folder"] = Path.GetFullPath(path).TrimEnd('\\');
            reply["ok"] = true;
        }

        // Writes the given files into a folder by their names on disk.
        private void WriteFiles(Dictionary<string, object> msg, Dictionary<string, object> reply)
        {
            string folder = Str(msg, "folder");
            // Without a folder from the page, a folder dialog asks for one; cancelling gives ok
            // false.
            if (folder == null) folder = PickFolder(Str(msg, "title") ?? "Choose the folder for the program files", Str(msg, "dir"));
            if (folder == null) { reply["ok"] = false; return; }

            var items = new List<KeyValuePair<string, byte[]>>();
            // Each entry needs a name and either base64 or text, with a non-null base64 taking
            // precedence. GetFileName drops any folder part, so every file lands directly in the
            // chosen folder.
            foreach (var item in (System.Collections.IEnumerable)msg["files"])
            {
                var m = (System.Collections.Generic.IDictionary<string, object>)item;
                string name = Path.GetFileName(Convert.ToString(m["name"]));
                byte[] data = (m.ContainsKey("base64") && m["base64"] != null)
                    ? Convert.FromBase64String(Convert.ToString(m["base64"]))
                    : new UTF8Encoding(false).GetBytes(Convert.ToString(m["text"]));
                items.Add(new KeyValuePair<string, byte[]>(name, data));
            }

            // Any name that already exists is asked about first, unless the
            // page says to overwrite; Cancel writes nothing.
            var clashing = items.FindAll(i => File.Exists(Path.Combine(folder, i.Key)));
            if (clashing.Count > 0 && !Bool(msg, "overwrite"))
            {
                if (MessageBox.Show(this,
                        "Replace these files in " + folder + "?\n\n" + string.Join("\n", clashing.ConvertAll(i => i.Key).ToArray()),
                        "TotalGeo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                { reply["ok"] = false; return; }
            }

            var names = new List<object>();
            // All contents are decoded before the first write, so a bad base64 entry throws with
            // nothing written; a write failing partway leaves the earlier files already written.
            foreach (var item in items)
            {
                Files.WriteAtomic(Path.Combine(folder, item.Key), item.Value);
                names.Add(item.Key);
            }
            reply["ok"] = true; reply["folder"] = folder; reply["names"] = names;
        }

        // ---- automatic backup ----

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Prompts only when the page reported unsaved changes, the close was not requested by
            // this code, and the browser exists.
            if (allowClose || !dirty || web.CoreWebView2 == null) return;
            var r = MessageBox.Show(this,
                "Save changes to " + (holeName == "" ? "this hole" : holeName) + " before closing?\n\n" +
                "(If you choose No, your latest work is still kept in TotalGeo's automatic backup and " +
                "reopens next time.)",
                "TotalGeo", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // No lets the close go ahead, with the autosave still holding the work. Yes and Cancel
            // both cancel this close: Yes asks the page to save and close, Cancel returns focus to
            // the page.
            if (r == DialogResult.No) return;
            e.Cancel = true;
            if (r == DialogResult.Yes)
                web.CoreWebView2.PostWebMessageAsJson("{\"event\":\"saveAndClose\"}");
            else
                RefocusWeb();
        }

        private static string BackupDir
        {
            // Decided once per process by PickBackupDir and cached in the static field.
            get { return backupDir ?? (backupDir = PickBackupDir()); }
        }

        private static string BackupPath
        {
            get { return backupFile ?? (backupFile = PickBackupFile()); }
        }

        // The first autosave file for this user and computer that no other
        // window holds; the claim is a named mutex kept for the process's life.
        // When all nine are taken, the file name carries the process id.
        private static string PickBackupFile()
        {
            // who replaces characters not allowed in file names, and spaces, with underscores:
            // user "a b" on computer PC1 gives "a_b-PC1".
            string who = SafeName(Environment.UserName) + "-" + SafeName(Environment.MachineName);
            for (int n = 1; n <= 9; n++)
            {
                bool created;
                // created tells whether this process made the mutex. If another process already
                // holds slot n, created is false and the next slot is tried; slot 1 uses the plain
                // file name, slot 2 onwards adds "-2" and so on.
                var claimed = new Mutex(true, "Local\\GarverenCore-backup-" + who + "-" + n, out created);
                if (!created) { claimed.Dispose(); continue; }
                backupLock = claimed;
                string path = Path.Combine(BackupDir, "autosave-" + who + (n == 1 ? "" : "-" + n) + ".json");
                string legacy = Path.Combine(BackupDir, "autosave.json");
                // Slot 1 takes over an autosave.json without a user suffix in the same folder when
                // it has no file of its own yet; a failed move is ignored.
                if (n == 1 && !File.Exists(path) && File.Exists(legacy))
                {
                    try { File.Move(legacy, path); }
                    catch (Exception) { }
                }
                return path;
            }
            // All nine slots taken: the process id keeps the name unique, though no mutex holds
            // it.
            return Path.Combine(BackupDir, "autosave-" + who + "-" + Process.GetCurrentProcess().Id + ".json");
        }

        private static string SafeName(string s)
        {
            // Every invalid file-name character is replaced one by one, then spaces too.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        // The fallback in the profile, used when the Autosave folder beside
        // the program cannot be written.
        private static string AppDataBackupPath
        {
            // Used as PickBackupDir's fallback folder and as ReadBackup's second choice of file.
            get { return Path.Combine(Program.DataDir, "Backup", "autosave.json"); }
        }

        private static string PickBackupDir()
        {
            string wanted = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Autosave");
            try
            {
                // Any failure here, including a read-only program folder, returns the Backup
                // folder under DataDir instead.
                Directory.CreateDirectory(wanted);
                // Only an actual write proves the folder is writable.
                string probe = Path.Combine(wanted, ".write-test");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return wanted;
            }
            catch
            {
                return Path.GetDirectoryName(AppDataBackupPath);
            }
        }

        /// <summary>
        /// Up to three attempts 150 ms apart, retrying only IOException such as a sharing clash;
        /// the third failure is thrown to HandleMessage's backup case. This runs on the UI thread,
        /// so a retry blocks the window briefly.
        /// </summary>
        private static void WriteBackup(string text)
        {
            Directory.CreateDirectory(BackupDir);
            // null text writes an empty file.
            var bytes = new UTF8Encoding(false).GetBytes(text ?? "");
            const int attempts = 3;
            for (int i = 1; ; i++)
            {
                try { Files.WriteAtomic(BackupPath, bytes); break; }
                catch (IOException) { if (i == attempts) throw; Thread.Sleep(150); }
            }
        }

        // This session's autosave file, else the one in the profile.
        private static string ReadBackup()
        {
            // The profile copy is read only when this session's file does not exist; with neither
            // present the result is null.
            string path = File.Exists(BackupPath) ? BackupPath : File.Exists(AppDataBackupPath) ? AppDataBackupPath : null;
            return path == null ? null : new UTF8Encoding(false).GetString(Files.ReadShared(path));
        }

        /// <summary>
        /// Events carry event and detail but no id, which is how they differ from command replies.
        /// </summary>
        private void PostEvent(string name, string detail)
        {
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> { { "event", name }, { "detail", detail } }));
        }

        // ---- small helpers ----

        private static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            // null when the key is missing or holds null; numbers and booleans come back in their
            // string form.
            return m.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        // Numbers come through JSON, so they are read in the invariant culture;
        // a missing or unreadable value reads as zero.
        private static double Num(Dictionary<string, object> m, string key)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return 0;
            // Accepts JSON integers, decimals or numeric strings; "1.5" reads as 1.5 whatever the
            // system culture.
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
        }

        private static bool Bool(Dictionary<string, object> m, string key)
        {
            object v;
            // Only a real JSON true counts; the string "true" or the number 1 reads as false.
            return m.TryGetValue(key, out v) && v is bool && (bool)v;
        }
    }
}

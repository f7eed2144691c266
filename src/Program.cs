using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CoreLogger
{
    // Self-contained launcher: unpacks the WebView2 assemblies and WebView2Loader.dll from its own
    // resources to a per-user data directory, then opens the main window on the embedded page.
    internal static class Program
    {
        private const string SdkVersion = "1.0.4314.35"; // WebView2 SDK, pinned
        internal static string DataDir;     // per-user data: LocalApplicationData (CORELOGGER_DATA_DIR overrides)
        internal static string BinDir;      // unpacked native files (Microsoft.Web.WebView2.*.dll, WebView2Loader.dll)
        internal static byte[] Page;        // embedded map application (app.index.html)

        [STAThread]
        private static void Main()
        {
            DataDir = Environment.GetEnvironmentVariable("CORELOGGER_DATA_DIR") ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreLogger");
            // The SDK version is part of the folder name, so files unpacked for different SDK
            // versions never overwrite each other.
            BinDir = Path.Combine(DataDir, "bin-" + SdkVersion);
            try
            {
                Extract("lib.Microsoft.Web.WebView2.Core.dll", BinDir);
                Extract("lib.Microsoft.Web.WebView2.WinForms.dll", BinDir);
                Extract("lib.WebView2Loader.dll", BinDir);
                Page = ReadResource("app.index.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("TotalGeo could not unpack its files to " + DataDir + ".\n\n" + ex.Message,
                                "TotalGeo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Registered only after extraction succeeds, so every lookup finds the unpacked files
            // in BinDir; unresolved names fall through as null to the default failure.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromBin;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Run();
        }

        // Kept separate so the WebView2 types are only needed after the resolver is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run()
        {
            Application.Run(new MainForm());
        }

        private static Assembly ResolveFromBin(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, so any requested version maps to the single copy in
            // BinDir.
            string file = Path.Combine(BinDir, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }

        private static byte[] ReadResource(string resource)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static void Extract(string resource, string dir)
        {
            Directory.CreateDirectory(dir);
            // Drops the first dot-separated segment, e.g. "lib.WebView2Loader.dll" becomes
            // "WebView2Loader.dll".
            string name = resource.Substring(resource.IndexOf('.') + 1);
            string target = Path.Combine(dir, name);
            byte[] bytes = ReadResource(resource);
            // An identical file is left untouched, so a copy already loaded by a running instance
            // is not rewritten; the shared read still works while that copy is open.
            if (File.Exists(target) && SameBytes(Files.ReadShared(target), bytes))
                return;   // already staged by us; loading the existing file is fine
            // Any existing file whose content differs is overwritten in place.
            File.WriteAllBytes(target, bytes);
        }
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    // Read/write without changing the visible filename: open SHARED so another process never
    // blocks us, and write through a temporary file so a crash cannot leave a half-written file.
    internal static class Files
    {
        public static byte[] ReadShared(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (MemoryStream m = new MemoryStream())
            {
                fs.CopyTo(m);
                return m.ToArray();
            }
        }

        // Read just the requested window instead of loading the whole file first.
        public static byte[] ReadRange(string path, long offset, int count)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Clamps offset to [0, Length], e.g. offset 500 on a 300-byte file becomes 300 and
                // yields an empty array.
                offset = Math.Max(0L, Math.Min(offset, fs.Length));
                // Clamps to the bytes left, e.g. offset 250, count 100 on a 300-byte file gives
                // 50; a negative count gives 0.
                int length = (int)Math.Max(0L, Math.Min(count, fs.Length - offset));
                byte[] data = new byte[length];
                fs.Position = offset;
                int done = 0;
                while (done < length)
                {
                    int n = fs.Read(data, done, length - done);
                    // The file can shrink while open because writers are shared in, so a short
                    // read ends the loop.
                    if (n <= 0) break;
                    done += n;
                }
                // Trims the buffer so its length always equals the bytes actually read.
                if (done < length) Array.Resize(ref data, done);
                return data;
            }
        }

        public static void WriteAtomic(string path, byte[] data)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // File.Replace needs an existing destination, so a first write moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}

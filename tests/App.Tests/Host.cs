using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CoreLogger;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    // The program as it runs: Program.Main once, on its own UI thread, with a fresh data folder; the
    // tests play its page through the stand-in's page side.
    internal static class Host
    {
        public const string Origin = "https://corelogger.example/";
        public static readonly string DataDir = Temp();
        public static MainForm Window;
        public static CoreWebView2 Core;
        public static string StartTitle, StartPage;   // what the window showed once started
        private static readonly List<Dictionary<string, object>> posted = new List<Dictionary<string, object>>();
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private static int seq;

        // Not a static constructor: the UI thread reads these fields while they are set.
        public static void Start()
        {
            if (Window != null) return;
            Environment.SetEnvironmentVariable("CORELOGGER_DATA_DIR", DataDir);
            File.WriteAllText(Path.Combine(DataDir, "window.txt"), "normal 40 50 1000 700");
            var ui = new Thread(delegate () { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Until(delegate { return Application.OpenForms.Count > 0; });
            Window = (MainForm)Application.OpenForms[0];
            Core = Loaded(Window);
            StartTitle = Ui(() => Window.Text);
            StartPage = Core.PageText;
        }

        // The form's page, once it has loaded; from then on what the host posts to it is kept.
        public static CoreWebView2 Loaded(Form form)
        {
            var core = Until(() => Ui(() => ((WebView2)form.Controls[0]).CoreWebView2));
            Until(() => core.DocumentTitle != "");
            core.PageReceivedMessage += delegate (object s, string m) { lock (posted) posted.Add(json.Deserialize<Dictionary<string, object>>(m)); };
            return core;
        }

        // Another main window, shown, with its page loaded.
        public static MainForm Second(out CoreWebView2 core)
        {
            var form = Ui(delegate { var f = new MainForm(); f.Show(); return f; });
            core = Loaded(form);
            return form;
        }

        public static T Ui<T>(Func<T> f) { return (T)Window.Invoke(f); }

        public static T Until<T>(Func<T> f)
        {
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(20))
            {
                T v = f();
                if (v != null && !v.Equals(false)) return v;
            }
            throw new TimeoutException();
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A command as the page posts it (args: an object with cmd and its fields), and the host's reply.
        public static Dictionary<string, object> Call(object args, CoreWebView2 core = null)
        {
            int id = Interlocked.Increment(ref seq);
            (core ?? Core).PostMessageFromPage("{\"id\":" + id + "," + json.Serialize(args).Substring(1));
            return Posted(m => m.ContainsKey("id") && Equals(m["id"], id));
        }

        public static Dictionary<string, object> Event(string name)
        {
            return Posted(m => m.ContainsKey("event") && Equals(m["event"], name));
        }

        public static Dictionary<string, object> Posted(Func<Dictionary<string, object>, bool> match)
        {
            return Until(delegate { lock (posted) return posted.FirstOrDefault(match); });
        }

        public static CoreWebView2WebResourceResponse Fetch(string path)
        {
            return Core.RequestFromPage(Origin + path).Result;
        }

        public static byte[] Body(CoreWebView2WebResourceResponse r)
        {
            var m = new MemoryStream();
            r.Content.CopyTo(m);
            return m.ToArray();
        }

        // Puts a licence in use (or none), as Licence's cache holds it.
        public static void Licensed(bool usable)
        {
            typeof(Licence).GetField("current", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new LicenceInfo { State = usable ? "ok" : "none", DaysLeft = 100 });
        }

        // Answers the next dialog or message box: types path into its name box, if given, then clicks the button.
        public static Task Answer(string button, string path = null)
        {
            return Task.Run(delegate
            {
                Until(() => Ui(delegate
                {
                    var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !(x is MainForm) && x.Visible);
                    if (f == null) return false;
                    if (path != null) f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    return true;
                }));
            });
        }

        public static object Invoke(Type type, string method, params object[] args)
        {
            try { return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }
}

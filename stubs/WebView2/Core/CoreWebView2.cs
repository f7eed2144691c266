// A stand-in for the WebView2 SDK's CoreWebView2 and the browser runtime (Microsoft Edge) behind it,
// which cannot run here. It has only the members the program uses, source-compatible with the real
// SDK. It runs no script and draws no HTML: a page is its text, with tags, style and script left out.
// Below the browser's members is the page's side, for what plays the page here (tests, tries).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Action<Action> post;       // runs an action on the window's UI thread, later
        private readonly Action changed;            // the page shown has changed
        private readonly List<Regex> filters = new List<Regex>();

        internal CoreWebView2(CoreWebView2Environment environment, Action<Action> post, Action changed)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
            Source = "about:blank";
            PageText = "";
            this.post = post;
            this.changed = changed;
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> DocumentTitleChanged;

        // Only a URI that matches a filter ('*' matches any run of characters) reaches WebResourceRequested.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        // NavigationStarting first (Cancel stops it), then the document through WebResourceRequested.
        public void Navigate(string uri)
        {
            post(async delegate
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                if (NavigationStarting != null) NavigationStarting(this, starting);
                if (starting.Cancel) return;
                var response = await Request(uri);
                string html = response.Content == null ? "" : new StreamReader(response.Content, Encoding.UTF8).ReadToEnd();
                Source = uri;
                PageText = Text(html);
                changed();
                var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string newTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri;
                if (newTitle == DocumentTitle) return;
                DocumentTitle = newTitle;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (PageReceivedMessage != null) PageReceivedMessage(this, webMessageAsJson);
        }

        // A PDF of the page's text; false when the file can't be written.
        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
        {
            try { File.WriteAllBytes(ResultFilePath, Pdf.Write(PageText, printSettings)); }
            catch (Exception) { return Task.FromResult(false); }
            return Task.FromResult(true);
        }

        private async Task<CoreWebView2WebResourceResponse> Request(string uri)
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
            if (filters.Exists(f => f.IsMatch(uri)) && WebResourceRequested != null)
            {
                WebResourceRequested(this, e);
                if (e.Deferral != null) await e.Deferral.Done;
            }
            return e.Response ?? new CoreWebView2WebResourceResponse(null, 404, "Not Found", "");
        }

        // The page's text as it reads: script, style, title and tags left out, entities decoded.
        private static string Text(string html)
        {
            string s = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, @"<(br|/p|/div|/h\d|/li|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            var lines = new List<string>();
            foreach (var line in s.Split('\n'))
            {
                string l = Regex.Replace(line, @"\s+", " ").Trim();
                if (l.Length > 0) lines.Add(l);
            }
            return string.Join("\n", lines.ToArray());
        }

        #region The page's side

        /// <summary>The address of the page shown.</summary>
        public string Source { get; private set; }

        /// <summary>The text of the page shown, as the window paints it.</summary>
        public string PageText { get; private set; }

        /// <summary>What the host posts, as the page's 'message' listener gets it.</summary>
        public event EventHandler<string> PageReceivedMessage;

        /// <summary>The page's postMessage: WebMessageReceived, from the page shown.</summary>
        public void PostMessageFromPage(string json)
        {
            post(delegate
            {
                if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
            });
        }

        /// <summary>The page's fetch or img: the response once the host has answered.</summary>
        public Task<CoreWebView2WebResourceResponse> RequestFromPage(string uri)
        {
            return OnPage(delegate { return Request(uri); });
        }

        /// <summary>The page's alert or confirm: whether it was accepted.</summary>
        public Task<bool> ScriptDialogFromPage(CoreWebView2ScriptDialogKind kind, string message)
        {
            return OnPage(async delegate
            {
                var e = new CoreWebView2ScriptDialogOpeningEventArgs(kind, message);
                if (ScriptDialogOpening != null) ScriptDialogOpening(this, e);
                if (e.Deferral != null) await e.Deferral.Done;
                return e.Accepted;
            });
        }

        /// <summary>The page's window.open: whether the host handled it.</summary>
        public Task<bool> NewWindowFromPage(string uri)
        {
            return OnPage(delegate
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
                if (NewWindowRequested != null) NewWindowRequested(this, e);
                return Task.FromResult(e.Handled);
            });
        }

        private Task<T> OnPage<T>(Func<Task<T>> work)
        {
            var result = new TaskCompletionSource<T>();
            post(async delegate
            {
                try { result.SetResult(await work()); }
                catch (Exception ex) { result.SetException(ex); }
            });
            return result.Task;
        }

        #endregion
    }
}

// A stand-in for the rest of the WebView2 SDK's Core types that the program uses: the environment,
// settings, event arguments and enums, source-compatible with the real SDK (see CoreWebView2.cs).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        // The stand-in needs no native loader, so the folder is not used.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// Unlike the SDK, which throws WebView2RuntimeNotFoundException when no runtime is
        /// installed, this never fails: it only creates userDataFolder when one is given, and
        /// browserExecutableFolder is ignored.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }

        public Stream Content { get; private set; }
        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        public string Headers { get; private set; }   // "Name: value" lines, as they were given
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    // Sizes and margins in inches; the defaults are the real SDK's.
    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintSettings()
        {
            PageWidth = 8.5; PageHeight = 11;
            MarginTop = MarginBottom = MarginLeft = MarginRight = 0.4;
        }

        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public string HeaderTitle { get; set; }
        public string FooterUri { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller() { }

        // The stand-in's page holds no focus of its own: the control's focus is all there is.
        public void MoveFocus(CoreWebView2MoveFocusReason reason) { }
    }

    public class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal CoreWebView2Deferral() { }
        internal Task Done { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal bool Accepted;
        internal CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string message) { Kind = kind; Message = message; }
        public CoreWebView2ScriptDialogKind Kind { get; private set; }
        public string Message { get; private set; }
        public void Accept() { Accepted = true; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2MoveFocusReason { Programmatic, Next, Previous }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }
}

// A stand-in for the WebView2 SDK's Windows Forms control, source-compatible with the real SDK for
// the members the program uses. It hosts the stand-in CoreWebView2 (see ../Core/CoreWebView2.cs),
// raises its events on this control's UI thread, and paints the text of the page shown.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2Controller _coreWebView2Controller;

        public WebView2()
        {
            DefaultBackgroundColor = Color.White;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            _coreWebView2Controller = new CoreWebView2Controller();
            CoreWebView2 = new CoreWebView2(environment, delegate(Action a) { BeginInvoke(a); }, Invalidate);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.PageText, Font, Rectangle.Inflate(ClientRectangle, -24, -24),
                    Color.Black, TextFormatFlags.WordBreak);
            base.OnPaint(e);
        }
    }
}

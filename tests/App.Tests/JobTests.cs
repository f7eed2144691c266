using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

        public JobTests() { Start(); }

        [Fact]
        public void Start_UnpacksOpensTheWindowWhereItWasAndShowsTheLicencePage()
        {
            string bin = Path.Combine(DataDir, "bin-1.0.4314.35");
            Assert.True(File.Exists(Path.Combine(bin, "Microsoft.Web.WebView2.Core.dll")));
            Assert.True(File.Exists(Path.Combine(bin, "Microsoft.Web.WebView2.WinForms.dll")));
            Assert.True(File.Exists(Path.Combine(bin, "WebView2Loader.dll")));
            Assert.Equal(new Rectangle(40, 50, 1000, 700), Ui(() => Window.Bounds));
            Assert.EndsWith(" - licence", StartTitle);
            Assert.Contains(Licence.ComputerCode, StartPage);

            // A window closed where it was moved to is placed there next time.
            CoreWebView2 core;
            var second = Second(out core);
            Ui(delegate { second.Bounds = new Rectangle(60, 70, 1100, 800); second.Close(); return 0; });
            Assert.Equal("normal 60 70 1100 800", File.ReadAllText(Path.Combine(DataDir, "window.txt")));
        }
    }
}

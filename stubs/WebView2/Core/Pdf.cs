// Part of the WebView2 stand-in (see CoreWebView2.cs): what stands in for the browser's printing, a
// plain PDF of the page's text in Helvetica, at the settings' page size, orientation and margins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    internal static class Pdf
    {
        private const double Size = 10, Leading = 13;        // points

        /// <summary>
        /// Unlike the browser, which prints the rendered page, this lays out only the page text,
        /// wrapped by an estimated letter width. With ShouldPrintHeaderAndFooter it puts just
        /// HeaderTitle atop each page, where the browser's footer also carries FooterUri and page
        /// numbers, and ShouldPrintBackgrounds is ignored.
        /// </summary>
        public static byte[] Write(string text, CoreWebView2PrintSettings s)
        {
            bool landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape;
            double w = 72 * (landscape ? s.PageHeight : s.PageWidth), h = 72 * (landscape ? s.PageWidth : s.PageHeight);
            double left = 72 * s.MarginLeft, top = h - 72 * s.MarginTop - Size;
            // Helvetica averages about half its size a letter; lines are wrapped at that width.
            int perLine = Math.Max(10, (int)((w - left - 72 * s.MarginRight) / (Size * 0.5)));
            int perPage = Math.Max(1, (int)((h - 72 * (s.MarginTop + s.MarginBottom)) / Leading) - 2);
            var lines = new List<string>();
            foreach (var line in text.Split('\n'))
                for (int i = 0; i == 0 || i < line.Length; i += perLine)
                    lines.Add(line.Substring(i, Math.Min(perLine, line.Length - i)));

            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            for (int first = 0; first < lines.Count; first += perPage)
            {
                var content = new StringBuilder("BT /F1 " + Num(Size) + " Tf " + Num(Leading) + " TL " + Num(left) + " " + Num(top) + " Td\n");
                if (s.ShouldPrintHeaderAndFooter && !string.IsNullOrEmpty(s.HeaderTitle))
                    content.Append(Str(s.HeaderTitle)).Append(" Tj T* T*\n");
                for (int i = first; i < lines.Count && i < first + perPage; i++)
                    content.Append(Str(lines[i])).Append(" Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(w) + " " + Num(h) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.ToArray()) + "] /Count " + kids.Count + " >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Num(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }

        // A PDF string in WinAnsi: ASCII as it is, other Latin-1 letters as octal escapes, the rest as '?'.
        private static string Str(string s)
        {
            var sb = new StringBuilder("(");
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else if (c >= ' ' && c < 127) sb.Append(c);
                else if (c >= 160 && c <= 255) sb.Append('\\').Append(Convert.ToString(c, 8));
                else sb.Append('?');
            }
            return sb.Append(')').ToString();
        }
    }
}

/*
 * Prints a two-page document through the system print queue and checks the PDF it writes. Each
 * page holds a bordered, centred text element, a bottom-right aligned image and an image scaled to
 * fit. The test then waits for a new non-empty PDF and inspects it with command-line tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Automation;
using Xunit;

namespace Tests
{
    /// <summary>Prints to the CUPS PDF queue that tests/run starts (stubs/cups), writing into PDF_OUT.</summary>
    public class PrinterTests
    {
        static string Run(string program, string arguments)
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child.
            var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void PrintsEachPageWithItsElements()
        {
            // Falls back to /tmp/pdfout when PDF_OUT is not set.
            string folder = Environment.GetEnvironmentVariable("PDF_OUT") ?? "/tmp/pdfout";
            // Files already present are recorded so that only a PDF created by this print counts.
            var before = new HashSet<string>(Directory.GetFiles(folder));
            var picture = new Bitmap(40, 20);
            using (var g = Graphics.FromImage(picture)) g.Clear(Color.Red);
            var pages = new List<PrinterPage>();
            foreach (string word in new[] { "FirstPageText", "SecondPageText" })
            {
                var page = new PrinterPage();
                page.Elements.Add(new PrinterElement { Bounds = new Rectangle(50, 50, 400, 60), Text = word, BackColor = Color.LightGray, BorderWidth = 2, TextAlignment = StringAlignment.Center, Padding = new Margins(5, 5, 5, 5) });
                page.Elements.Add(new PrinterElement { Bounds = new Rectangle(50, 150, 200, 100), Image = picture, ImageAlignment = ContentAlignment.BottomRight });
                page.Elements.Add(new PrinterElement { Bounds = new Rectangle(300, 150, 200, 100), Image = picture, ImageResizeToFit = true, Font = new Font(FontFamily.GenericSerif, 20) });
                pages.Add(page);
            }
            new Printer().Print(pages);

            string pdf = null;
            // Polls up to 150 times at 200 ms, about 30 seconds, for a new non-empty PDF.
            for (int i = 0; i < 150 && pdf == null; i++)
            {
                Thread.Sleep(200);
                pdf = Directory.GetFiles(folder, "*.pdf").FirstOrDefault(f => !before.Contains(f) && new FileInfo(f).Length > 0);
            }
            Assert.NotNull(pdf);
            // A non-empty file may still be growing, so the test pauses before reading it.
            Thread.Sleep(500);
            // The pattern requires pdfinfo to report exactly 2 pages followed by a newline.
            Assert.Matches(@"Pages:\s+2\n", Run("pdfinfo", pdf));
            // The path is quoted for spaces, and "-" sends the extracted text to standard output.
            string text = Run("pdftotext", "\"" + pdf + "\" -");
            Assert.Contains("FirstPageText", text);
            Assert.Contains("SecondPageText", text);
        }
    }
}

/*
 * Exercises the Automation library's image search, tile splitting, drawing helpers and Excel
 * workbook reader through xUnit facts. Random-colour bitmaps from a seeded generator give
 * reproducible test images. Place stamps a smaller image into a larger one at known points, so
 * searches have exact expected rectangles. The workbook facts build minimal .xlsx packages with
 * the Ionic zip library, open them through MSExcelWorkbook, edit cells and save to a new file.
 * They then read the saved zip entries back as text to check the exact XML written. Temporary
 * workbooks get unique GUID-based names in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Automation;
using Xunit;

namespace Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Fills each pixel with an opaque colour drawn from a Random seeded with seed, so the same
        /// arguments always give the same image. Different seeds give images that in practice share
        /// no small block of pixels. Pixels are set column by column, which fixes the sequence of
        /// random draws.
        /// </summary>
        static Bitmap Pattern(int width, int height, int seed)
        {
            var random = new Random(seed);
            var bitmap = new Bitmap(width, height);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            return bitmap;
        }

        /// <summary>
        /// Draws piece unscaled at each point onto background and returns that same bitmap, so the
        /// caller's background is changed in place.
        /// </summary>
        static Bitmap Place(Bitmap background, Bitmap piece, params Point[] at)
        {
            using (var g = Graphics.FromImage(background))
                foreach (var p in at) g.DrawImageUnscaled(piece, p);
            return background;
        }

        [Fact]
        public void FindImageWithinImage()
        {
            var piece = Pattern(4, 3, 1);
            // The piece is stamped at (5,7) and (20,2) on a 30x20 background; both fit inside,
            // since 20 + 4 ≤ 30 and 7 + 3 ≤ 20.
            var main = Place(Pattern(30, 20, 2), piece, new Point(5, 7), new Point(20, 2));
            // The expected array lists the match at y = 2 before the one at y = 7, so this also
            // pins the order in which matches are reported.
            Assert.Equal(new[] { new Rectangle(20, 2, 4, 3), new Rectangle(5, 7, 4, 3) }, InBuilt.FindImageWithinImage(main, piece, false));
            // With true only one rectangle is expected, the same one reported first above.
            Assert.Equal(new[] { new Rectangle(20, 2, 4, 3) }, InBuilt.FindImageWithinImage(main, piece, true));
            // A background with no piece stamped on it must yield an empty list.
            Assert.Empty(InBuilt.FindImageWithinImage(Pattern(30, 20, 3), piece, false));
            // Searching for the larger image inside the smaller one is expected to return empty
            // rather than throw.
            Assert.Empty(InBuilt.FindImageWithinImage(piece, main, false));
            // On a 2x1 bitmap, one Read followed by one Skip is expected to leave the blitter at
            // the second pixel, (1,0), with its byte offset AtByte back at 0.
            var blitz = new BitmapBlitzer(new Bitmap(2, 1));
            blitz.Read();
            blitz.Skip();
            Assert.Equal(new Point(1, 0), blitz.Location);
            Assert.Equal(0, blitz.AtByte);
            blitz.Dispose();

            var row = Pattern(4, 1, 6);
            var wrapped = Pattern(10, 3, 7);
            // Copies row's four pixels so they straddle a row break: x = 0..3 land at (8,0),
            // (9,0), (0,1) and (1,1). Read as one linear run of pixels they form the row, but in
            // two dimensions they do not, so the search must not report them.
            for (int x = 0; x < 4; x++) wrapped.SetPixel((x + 8) % 10, x / 2, row.GetPixel(x, 0));
            // Only the genuine placement at (6,2) may be found; a match at the wrap point would
            // mean the search treated pixel memory as one long line.
            Assert.Equal(new[] { new Rectangle(6, 2, 4, 1) }, InBuilt.FindImageWithinImage(Place(wrapped, row, new Point(6, 2)), row, false));
        }

        [Fact]
        public void SplitImageIntoTiles()
        {
            // A 10x7 image cut into 3x2 tiles gives 3 columns and 3 rows, since 10 / 3 and 7 / 2
            // both truncate to 3; the leftover pixel column and row make no partial tiles.
            var source = Pattern(10, 7, 4);
            var tiles = InBuilt.SplitImage(source, new Size(3, 2));
            Assert.Equal(3, tiles.GetLength(0));
            Assert.Equal(3, tiles.GetLength(1));
            // The first index is the tile column and the second the tile row: tile [1,2] starts at
            // source (3, 4), so its pixel (1,1) is source (4, 5).
            Assert.Equal(source.GetPixel(3 + 1, 2 * 2 + 1).ToArgb(), tiles[1, 2].GetPixel(1, 1).ToArgb());

            // The expected source pixel (4 + 1, 3 + 1) for tile [1,1]'s origin reads as a grid
            // step of 4 across and 3 down with each tile inset by one pixel. On that grid, 10 / 4
            // and 7 / 3 both give the 2 tiles per axis asserted below.
            var padded = InBuilt.SplitImage(source, new Size(2, 2), new Margins(1, 1, 1, 0));
            Assert.Equal(2, padded.GetLength(0));
            Assert.Equal(2, padded.GetLength(1));
            Assert.Equal(source.GetPixel(4 + 1, 3 + 1).ToArgb(), padded[1, 1].GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void FindImageOnTheScreen()
        {
            // Shows a borderless, topmost black window, paints the piece into it at client offset
            // (10,6), then looks for the piece on the real screen.
            var piece = Pattern(12, 9, 5);
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(140, 90), ClientSize = new Size(40, 30), BackColor = Color.Black, TopMost = true })
            {
                form.Paint += (s, e) => e.Graphics.DrawImageUnscaled(piece, 10, 6);
                form.Show();
                List<Rectangle> found = null;
                // Screen capture can run before the window is painted, so the search is retried
                // until it finds something. Each of up to 40 tries pumps messages and waits 50 ms,
                // about two seconds in all.
                for (int i = 0; i < 40 && (found == null || found.Count == 0); i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                    found = InBuilt.FindImageOnScreen(piece, true);
                }
                // The expected rectangle is in screen coordinates: the client origin converted to
                // screen, plus the paint offset, with the piece's 12x9 size.
                Point origin = form.PointToScreen(Point.Empty);
                Assert.Equal(new[] { new Rectangle(origin.X + 10, origin.Y + 6, 12, 9) }, found);
            }
        }

        [Fact]
        public void DrawingHelpers()
        {
            var canvas = new Bitmap(40, 40);
            using (var g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.White);
                // The filled shape has a corner radius of 10 on a 20x20 rectangle, so its centre
                // is red while the corner pixel (0,0) falls outside the curve and stays white.
                Draw.RoundedRectangle(g, new Rectangle(0, 0, 20, 20), 10, Brushes.Red);
                // The pen overload only outlines: (30,20) lies on the top edge of this rectangle
                // and is blue, while its centre (30,30) keeps the white background.
                Draw.RoundedRectangle(g, new Rectangle(20, 20, 19, 19), 8, new Pen(Color.Blue));
            }
            Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(10, 10).ToArgb());
            Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), canvas.GetPixel(30, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(30, 30).ToArgb());

            // Each colour channel is multiplied by 1.2 and capped at 255: 200 becomes 240, 250
            // would be 300 and is capped, 0 stays 0, and alpha 100 is kept.
            Assert.Equal(Color.FromArgb(100, 240, 255, 0), Draw.Brighten(Color.FromArgb(100, 200, 250, 0), 1.2));

            // For a 100x50 box at (10,20) and a 20x10 item: centre x is 10 + (100 − 20) / 2 = 50
            // and right x is 10 + 100 − 20 = 90. Middle y is 20 + (50 − 10) / 2 = 40 and bottom y
            // is 20 + 50 − 10 = 60.
            var box = new RectangleF(10, 20, 100, 50);
            var size = new SizeF(20, 10);
            var expected = new Dictionary<ContentAlignment, PointF> {
                { ContentAlignment.TopLeft, new PointF(10, 20) }, { ContentAlignment.TopCenter, new PointF(50, 20) }, { ContentAlignment.TopRight, new PointF(90, 20) },
                { ContentAlignment.MiddleLeft, new PointF(10, 40) }, { ContentAlignment.MiddleCenter, new PointF(50, 40) }, { ContentAlignment.MiddleRight, new PointF(90, 40) },
                { ContentAlignment.BottomLeft, new PointF(10, 60) }, { ContentAlignment.BottomCenter, new PointF(50, 60) }, { ContentAlignment.BottomRight, new PointF(90, 60) } };
            foreach (var e in expected)
                Assert.Equal(new RectangleF(e.Value, size), Draw.Align(box, size, e.Key));

            var text = new Bitmap(100, 40);
            using (var g = Graphics.FromImage(text))
            {
                g.Clear(Color.White);
                Draw.Text(g, "WW", new Font(FontFamily.GenericSansSerif, 12), Brushes.Black, new RectangleF(0, 0, 100, 40), ContentAlignment.MiddleRight);
            }
            // Reports whether any pixel in columns x0 to x1 − 1 has a red channel below 128, which
            // on a white background means text was drawn there.
            Func<int, int, bool> dark = (x0, x1) => { for (int x = x0; x < x1; x++) for (int y = 0; y < 40; y++) if (text.GetPixel(x, y).R < 128) return true; return false; };
            // Right-aligned text must put ink in the right part of the 100-pixel box and leave the
            // left half blank.
            Assert.True(dark(60, 100));
            Assert.False(dark(0, 50));

            // The target size is taken exactly, 4x4 to 9x5, so the aspect ratio is not kept.
            var resized = (Bitmap)Draw.Resize(new Bitmap(4, 4), new Size(9, 5));
            Assert.Equal(new Size(9, 5), resized.Size);

            var two = new Bitmap(2, 1);
            two.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
            two.SetPixel(1, 0, Color.FromArgb(255, 10, 20, 31));
            // Only the pixel whose colour matches exactly is replaced; the neighbour differing by
            // one in blue stays as it was.
            var replaced = (Bitmap)Draw.ReplaceColor(two, Color.FromArgb(255, 10, 20, 30), Color.Lime);
            Assert.Equal(Color.Lime.ToArgb(), replaced.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(255, 10, 20, 31).ToArgb(), replaced.GetPixel(1, 0).ToArgb());
        }

        /// <summary>
        /// Namespace of the spreadsheet main part and prefix of the relationship types, shared by
        /// the generated XML and the later assertions.
        /// </summary>
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        /// <summary>
        /// Default sheet rows: A1 and A2 point at shared strings 0 and 1, B1 holds the number 42,
        /// and B2 holds the formula B1*2 with its cached result 84.
        /// </summary>
        const string Rows = "<row r=\"1\" spans=\"1:2\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\"><v>42</v></c></row>" +
            "<row r=\"2\" spans=\"1:2\"><c r=\"A2\" t=\"s\"><v>1</v></c><c r=\"B2\"><f>B1*2</f><v>84</v></c></row>";

        /// <summary>A two-sheet workbook; strings null leaves out the shared text table.</summary>
        static string MakeWorkbook(string strings = "<si><t>Name</t></si><si><t>Bob</t></si>", string rows = Rows)
        {
            // A GUID in the file name keeps each generated workbook separate in the working
            // directory.
            string name = "book" + Guid.NewGuid().ToString("N") + ".xlsx";
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>");
                // Only rId1 and rId3 are listed, leaving rId2 free; the second workbook fact
                // expects a newly added shared-strings part to take rId2.
                zip.AddEntry("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + Rel +
                    "worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId3\" Type=\"" + Rel + "worksheet\" Target=\"worksheets/sheet2.xml\"/></Relationships>");
                // The sheet elements carry only names and sheetIds; the second sheet's id 2 is
                // later rewritten to 3 to test a gap.
                zip.AddEntry("xl/workbook.xml", "<workbook xmlns=\"" + Main + "\"><sheets><sheet name=\"Data\" sheetId=\"1\"/><sheet name=\"Other\" sheetId=\"2\"/></sheets></workbook>");
                // Passing null for strings omits the shared-strings part entirely, giving a
                // workbook that holds only numbers.
                if (strings != null)
                    zip.AddEntry("xl/sharedStrings.xml", "<sst xmlns=\"" + Main + "\">" + strings + "</sst>");
                zip.AddEntry("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><dimension ref=\"A1:B2\"/><sheetData>" + rows + "</sheetData></worksheet>");
                zip.AddEntry("xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + Main + "\"><dimension ref=\"A1\"/><sheetData><row r=\"1\"><c r=\"A1\"><v>7</v></c></row></sheetData></worksheet>");
                zip.Save(name);
            }
            return name;
        }

        /// <summary>
        /// Reads one zip entry fully into memory and decodes it as UTF-8 so assertions can compare
        /// raw XML text.
        /// </summary>
        static string Entry(string file, string entry)
        {
            using (var zip = Ionic.Zip.ZipFile.Read(file))
            {
                var ms = new MemoryStream();
                zip[entry].Extract(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        [Fact]
        public void ExcelWorkbookReadsEditsAndSaves()
        {
            string file = MakeWorkbook();
            var book = new MSExcelWorkbook(new InMemoryFile(file));
            Assert.Equal(2, book.TotalSheets);
            var sheet = book.GetSheet(0);
            // Sheet lookup by name ignores case and returns the same object as lookup by index,
            // while an unknown name gives null.
            Assert.Same(sheet, book.GetSheet("data"));
            Assert.Equal("Other", book.GetSheet(1).Name);
            Assert.Null(book.GetSheet("missing"));
            Assert.Equal(ChangeIndicator.Unchanged, sheet.ChangeStatus);
            Assert.Equal("Name", sheet.GetCellValue("A1"));
            // Numeric overloads take row then column: (1, 2) is B1 and (2, 1) is A2.
            Assert.Equal("42", sheet.GetCellValue(1, 2));
            Assert.Equal("Bob", sheet.GetCell(2, 1).Value);
            Assert.Equal("B1*2", sheet.GetCell("B2").Formula);
            // A cell absent from the sheet reads as an empty string, not null.
            Assert.Equal("", sheet.GetCellValue("Z9"));
            // Range comes from the dimension element, and the totals follow from it: A1:B2 spans 2
            // columns and 2 rows.
            Assert.Equal("A1:B2", sheet.Range);
            Assert.Equal(2, sheet.TotalColumns);
            Assert.Equal(2, sheet.TotalRows);

            // The edits overwrite a shared string, add a formula to B1 and clear B2's formula with
            // an empty string. They also create cells in new rows 3 and 4 out of order: C4 before
            // B4, and row 4 before row 3.
            sheet.SetCell("A1", "Alice", "");
            sheet.SetCell(1, 2, "43", "A1&\"x\"");
            sheet.SetCell("B2", "86", "");
            sheet.SetCell("C4", "new", null);
            sheet.SetCell("B4", "5", "B1+1");
            sheet.SetCell("A3", "3", null);
            Assert.Equal(ChangeIndicator.Modified, sheet.ChangeStatus);
            string saved = "saved" + Guid.NewGuid().ToString("N") + ".xlsx";
            book.Save(new InMemoryFile(saved));
            book.Dispose();

            // After reopening, B2 has no formula, and the range grows from A1:B2 to A1:C4 to cover
            // the new cells.
            var reopened = new MSExcelWorkbook(new InMemoryFile(saved)).GetSheet("Data");
            Assert.Equal("Alice", reopened.GetCellValue("A1"));
            Assert.Equal("43", reopened.GetCellValue("B1"));
            Assert.Equal("A1&\"x\"", reopened.GetCell("B1").Formula);
            Assert.Null(reopened.GetCell("B2").Formula);
            Assert.Equal("new", reopened.GetCellValue(4, 3));
            Assert.Equal("B1+1", reopened.GetCell("B4").Formula);
            Assert.Equal("A1:C4", reopened.Range);
            string sheetXml = Entry(saved, "xl/worksheets/sheet1.xml");
            // In the saved XML the ampersand in the formula is escaped as &amp; while the quotes
            // stay literal, and B1 still ends row 1.
            Assert.Contains("<c r=\"B1\"><f>A1&amp;\"x\"</f><v>43</v></c></row><row r=\"2\"", sheetXml);
            // New rows are written in row order, each with a spans attribute giving its first and
            // last column; row 4 holds B and C, so 2:3. Cells are sorted by column, so B4 precedes
            // C4, and C4's text goes in as a shared string.
            Assert.Contains("</row><row r=\"3\" spans=\"1:1\"><c r=\"A3\"><v>3</v></c></row><row r=\"4\" spans=\"2:3\"><c r=\"B4\"><f>B1+1</f><v>5</v></c><c r=\"C4\" t=\"s\">", sheetXml);
            Assert.DoesNotContain("t=\"\"", sheetXml);
            // The untouched second sheet and the relationship list are expected unchanged, text
            // for text.
            Assert.Equal(Entry(file, "xl/worksheets/sheet2.xml"), Entry(saved, "xl/worksheets/sheet2.xml"));
            Assert.Equal(Entry(file, "xl/_rels/workbook.xml.rels"), Entry(saved, "xl/_rels/workbook.xml.rels"));

            // A plain text file is not a zip package, so opening it must raise
            // InvalidDataException.
            File.WriteAllText("not.xlsx", "plain text");
            Assert.Throws<InvalidDataException>(() => new MSExcelWorkbook(new InMemoryFile("not.xlsx")));
        }

        [Fact]
        public void ExcelReadsWorkbooksAsSpreadsheetProgramsSaveThem()
        {
            // Uses the forms spreadsheet programs write: a shared string split into rich-text runs
            // and a styled cell with no value element.
            var sheet = new MSExcelWorkbook(new InMemoryFile(MakeWorkbook("<si><r><t>Hel</t></r><r><t>lo</t></r></si><si><t>Bob</t></si>",
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" s=\"1\"/></row>"))).GetSheet(0);
            // The runs Hel and lo are joined into one value.
            Assert.Equal("Hello", sheet.GetCellValue("A1"));
            Assert.Equal("Bob", sheet.GetCellValue("B1"));
            // A cell element with no value reads as empty, and it can still be given a value.
            Assert.Equal("", sheet.GetCellValue("C1"));
            sheet.SetCell("C1", "6", null);
            Assert.Equal("6", sheet.GetCellValue("C1"));
            // Text that only looks numeric, with a thousands separator or as NaN, is expected to
            // be stored as a shared string (t="s") rather than as a number.
            sheet.SetCell("D1", "1,000", null);
            sheet.SetCell("E1", "NaN", null);
            Assert.Equal("s", sheet.GetCell("D1").XmlSource.GetAttribute("t"));
            Assert.Equal("s", sheet.GetCell("E1").XmlSource.GetAttribute("t"));

            // Without a shared-strings part numbers still read. Writing text forces the save to
            // create the part, together with its relationship, which takes the free rId2, and a
            // content-type override.
            var numbersBook = new MSExcelWorkbook(new InMemoryFile(MakeWorkbook(null)));
            var numbers = numbersBook.GetSheet(0);
            Assert.Equal("42", numbers.GetCellValue("B1"));
            numbers.SetCell("B1", "some text", "");
            string saved = "numbers" + Guid.NewGuid().ToString("N") + ".xlsx";
            numbersBook.Save(new InMemoryFile(saved));
            Assert.Contains("<Relationship Id=\"rId2\" Type=\"" + Rel + "sharedStrings\" Target=\"sharedStrings.xml\" />", Entry(saved, "xl/_rels/workbook.xml.rels"));
            Assert.Contains("<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\" />", Entry(saved, "[Content_Types].xml"));
            Assert.Equal("some text", new MSExcelWorkbook(new InMemoryFile(saved)).GetSheet(0).GetCellValue("B1"));

            string gap = MakeWorkbook();
            using (var zip = Ionic.Zip.ZipFile.Read(gap))
            {
                // Rewrites the second sheet's sheetId to 3 so the ids no longer run 1, 2. Sheets
                // must still be listed in document order, found by name regardless of case, and
                // saved.
                zip.UpdateEntry("xl/workbook.xml", "<workbook xmlns=\"" + Main + "\"><sheets><sheet name=\"Data\" sheetId=\"1\"/><sheet name=\"Other\" sheetId=\"3\"/></sheets></workbook>");
                zip.Save();
            }
            var gapped = new MSExcelWorkbook(new InMemoryFile(gap));
            Assert.Equal(new[] { "Data", "Other" }, gapped.GetAllSheets().Select(s => s.Name));
            Assert.Equal("Other", gapped.GetSheet("other").Name);
            gapped.GetSheet(0).SetCell("A1", "x", null);
            gapped.Save(new InMemoryFile(saved));
            Assert.Equal("x", new MSExcelWorkbook(new InMemoryFile(saved)).GetSheet(0).GetCellValue("A1"));
        }

        [Fact]
        public void ColumnLettersAndReferences()
        {
            // Column numbers follow bijective base 26 with no zero digit: 26 is Z and 27 is AA. 52
            // = 1 × 26 + 26 gives A then Z, while 53 = 2 × 26 + 1 gives BA.
            Assert.Equal("A", MSExcelWorkbook.ColumnNumberToLetter(1));
            Assert.Equal("Z", MSExcelWorkbook.ColumnNumberToLetter(26));
            Assert.Equal("AA", MSExcelWorkbook.ColumnNumberToLetter(27));
            Assert.Equal("AZ", MSExcelWorkbook.ColumnNumberToLetter(52));
            Assert.Equal("BA", MSExcelWorkbook.ColumnNumberToLetter(53));
            // A reference converts to {column, row} as doubles: AA10 gives column 27, row 10.
            Assert.Equal(new double[] { 1, 5 }, MSExcelWorkbook.CellReferenceToPoint("A5"));
            Assert.Equal(new double[] { 27, 10 }, MSExcelWorkbook.CellReferenceToPoint("AA10"));
            Assert.Equal(new double[] { 52, 1 }, MSExcelWorkbook.CellReferenceToPoint("AZ1"));
            Assert.Equal(new double[] { 53, 2 }, MSExcelWorkbook.CellReferenceToPoint("BA2"));
            // A reference with letters but no row number is rejected with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => MSExcelWorkbook.CellReferenceToPoint("AB"));
        }
    }
}

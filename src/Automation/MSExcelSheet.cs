/*
 * Represents one worksheet: the workbook creates it with only a name, and assigning XmlSource,
 * which the workbook does on first GetSheet, builds lookup caches of cells by reference and rows
 * by number. Reads go through these caches. SetCell either edits a cached cell or inserts new row
 * and cell elements in sorted position and registers them in the caches and the row. Before
 * saving, UpdateSpan recomputes the dimension range from the cached references.
 */
using System;
using System.Collections.Generic;

namespace Automation
{
    public class MSExcelSheet
    {
        public MSExcelWorkbook Workbook { get; set; }
        public  string Name { get; set; }
        private LiveXml source;

        /// <summary>
        /// Filled by Cache; both stay null until XmlSource is set, so every lookup needs a loaded
        /// sheet.
        /// </summary>
        private Dictionary<string, MSExcelCell> Cells;
        private Dictionary<double, MSExcelRow> Rows;

        public double TotalColumns
        {
            get
            {
                double[] totals = GetTotals();
                return totals[0];
            }
        }

        public double TotalRows
        {
            get
            {
                double[] totals = GetTotals();
                return totals[1];
            }
        }
        public string Range
        {
            get
            {
                return source.GetChild("dimension").Attributes["ref"];
            }
        }
        public ChangeIndicator ChangeStatus { get; set; }
        public LiveXml XmlSource
        {
            get
            {
                return source;
            }
            set
            {
                // Assigning rebuilds both caches from the new XML; cell objects fetched earlier
                // keep pointing at the previous XML.
                source = value;
                Cache();
            }
        }
        public MSExcelSheet(string name, MSExcelWorkbook book)
        {
            Name = name;
            Workbook = book;
        }
        /// <summary>
        /// Reads the bottom-right corner of the dimension range: "A1:C10" gives {3,10} and a
        /// one-cell "B2" gives {2,2}, so TotalColumns and TotalRows are the last used column and
        /// row, not counts from the first used one; {-1,-1} when no XML is loaded.
        /// </summary>
        private double[] GetTotals()
        {
            if (source == null) return new double[] { -1, -1 };
            string range = Range;
            string[] rangeParts = range.Split(':');
            string rangeMax = rangeParts[rangeParts.Length - 1];
            return MSExcelWorkbook.CellReferenceToPoint(rangeMax);
        }
        private void Cache()
        {
            Cells = new Dictionary<string, MSExcelCell>();
            Rows = new Dictionary<double, MSExcelRow>();
            LiveXml SourceData = source.FindChild("sheetData");
            // Each child of sheetData is taken as a row and each "c" child as a cell; a repeated
            // row number or cell reference makes Dictionary.Add throw.
            foreach(LiveXml row in SourceData.SubItems)
            {
                List<MSExcelCell> cells = new List<MSExcelCell>();
                foreach(LiveXml cell in row.SubItems)
                {
                    if (cell.Tag != "c") continue;// not a cell
                    MSExcelCell CachedCell = new MSExcelCell(cell, this);
                    Cells.Add(cell.Attributes["r"], CachedCell);
                    cells.Add(CachedCell);
                }
                MSExcelRow CachedRow = new MSExcelRow(this,cells,row);
                Rows.Add(CachedRow.Number, CachedRow);
            }
        }
        public MSExcelCell GetCell(string Reference)
        {
            // Throws KeyNotFoundException for a reference with no cell element, whereas
            // GetCellValue returns empty text.
            return Cells[Reference];
        }
        public MSExcelCell GetCell(int Row, int Col)
        {
            return Cells[MSExcelWorkbook.ColumnNumberToLetter(Col) + Row.ToString()];
        }
        public string GetCellValue(string Reference)
        {
            if (Cells.ContainsKey(Reference))
                return Cells[Reference].Value.ToString();
            return string.Empty;
        }
        public string GetCellValue(int Row,int Col)
        {
            return GetCellValue(MSExcelWorkbook.ColumnNumberToLetter(Col) + Row.ToString());
        }
        public void SetCell(int Row,int Col,string Value,string Formula)
        {
            SetCell(MSExcelWorkbook.ColumnNumberToLetter(Col) + Row.ToString(), Value, Formula);
        }
        public void SetCell(string Reference,string Value,string Formula)
        {
            // An existing cell keeps its place in the XML; a null or empty Formula removes any
            // formula it had.
            if(Cells.ContainsKey(Reference))
            {
                MSExcelCell X = GetCell(Reference);
                X.Value = Value;
                X.Formula = Formula;
                return;
            }
            MSExcelRow currentRow = null;
            double[] point = MSExcelWorkbook.CellReferenceToPoint(Reference);
            // Rows are keyed by number; a missing row goes before the first row after it in
            // sheetData, so rows stay in ascending order, as cells do within a row.
            if (Rows.ContainsKey(point[1]))
                currentRow = Rows[point[1]];
            else
            {
                // With rows 2 and 5 present, a new row 3 goes before row 5; with no later row it
                // is appended.
                LiveXml rowXmlSrc = CreateChildBefore(XmlSource.FindChild("sheetData"), "row", R => double.Parse(R.Attributes["r"]) > point[1]);
                rowXmlSrc.SetAttribute("r", point[1].ToString());
                currentRow = new MSExcelRow(this, new List<MSExcelCell>(), rowXmlSrc);
                Rows.Add(point[1], currentRow);
            }
            // The cell is placed the same way: with A3 and D3 in the row, C3 goes before D3, and
            // non-"c" children never match.
            MSExcelCell newCell = new MSExcelCell(CreateChildBefore(currentRow.Source, "c", C => C.Tag == "c" && MSExcelWorkbook.CellReferenceToPoint(C.Attributes["r"])[0] > point[0]), this);
            newCell.XmlSource.SetAttribute("r", Reference);
            // Value runs before Formula because Formula inserts "f" at position 0, ahead of the
            // "v" that Value creates; both setters mark the sheet Modified.
            newCell.Value = Value;
            newCell.Formula = Formula;
            Cells.Add(Reference, newCell);
            currentRow.Cells.Add(newCell);
            // The new cell is now cached, but the dimension range changes only when UpdateSpan
            // runs, which Save does.
            currentRow.UpdateSpan();
        }
        /// <summary>
        /// Adds a new child before the first one that comes after it, or at the end.
        /// </summary>
        private static LiveXml CreateChildBefore(LiveXml parent, string tag, Predicate<LiveXml> comesAfter)
        {
            // FindIndex gives -1 when no child matches, and the child is then appended.
            int at = parent.SubItems.FindIndex(comesAfter);
            LiveXml child = new LiveXml(tag);
            parent.SubItems.Insert(at == -1 ? parent.SubItems.Count : at, child);
            return child;
        }
        /// <summary>
        /// Takes the corners from every cached reference, including cells added by SetCell: B2 and
        /// D7 give "B2:D7", and when both corners are the same cell, such as A1, only "A1" is
        /// written.
        /// </summary>
        public void UpdateSpan()
        {
            double minCol = -1, maxCol = -1;
            double minRow = -1, maxRow = -1;
            foreach(string M in Cells.Keys)
            {
                double[] point = MSExcelWorkbook.CellReferenceToPoint(M);
                if (point[1] < minRow || minRow == -1)
                    minRow = point[1];
                if (point[1] > maxRow || maxRow == -1)
                    maxRow = point[1];
                if (point[0] < minCol || minCol == -1)
                    minCol = point[0];
                if (point[0] > maxCol || maxCol == -1)
                    maxCol = point[0];
            }
            string minimum = (MSExcelWorkbook.ColumnNumberToLetter((int)minCol) + minRow.ToString());
            string maximum = (MSExcelWorkbook.ColumnNumberToLetter((int)maxCol) + maxRow.ToString());
            string range = minimum + ":" + maximum;
            if (minimum == maximum)
                range = minimum;
            source.GetChild("dimension").Attributes["ref"] = range;

        }
    }
}

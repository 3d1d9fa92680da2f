/*
 * Groups the cells of one row element for lookup by column and keeps the row's spans attribute in
 * step with them. The sheet builds it while caching or in SetCell, and calls UpdateSpan after
 * adding a cell.
 */
using System;
using System.Collections.Generic;

namespace Automation
{
    public class MSExcelRow
    {
        public MSExcelSheet Sheet { get; set; }
        public LiveXml Source { get; set; }
        public List<MSExcelCell> Cells { get; set; }
        public double Number
        {
            get { return double.Parse(Source.Attributes["r"]); }
        }
        public MSExcelRow(MSExcelSheet sheet,List<MSExcelCell>cells, LiveXml source)
        {
            Sheet = sheet;
            Source = source;
            Cells = cells;
        }

        public MSExcelCell GetCell(int ColumnIndex)
        {
            return GetCell(MSExcelWorkbook.ColumnNumberToLetter(ColumnIndex));
        }
        /// <summary>
        /// Builds the reference from the letter and the row number, so "C" in row 5 looks for "C5",
        /// then scans Cells in order; null when no cell matches.
        /// </summary>
        public MSExcelCell GetCell(string ColumnLetter)
        {
            string Reference = ColumnLetter + Number.ToString();
            foreach (var C in Cells)
                if (C.Reference == Reference)
                    return C;
            return null;// none found
        }
        /// <summary>
        /// Spans are written as numeric columns, min:max, so cells B5 and D5 give "2:4"; any
        /// exception, such as from an unreadable reference, is swallowed.
        /// </summary>
        public void UpdateSpan()
        {
            try
            {
                int minCol = -1, maxCol = -1;
                foreach (var C in Cells)
                {
                    double[] point = MSExcelWorkbook.CellReferenceToPoint(C.Reference);
                    if (point[0] < minCol || minCol == -1)
                        minCol = (int)point[0];
                    if (point[0] > maxCol || maxCol == -1)
                        maxCol = (int)point[0];
                }
                string Result = minCol.ToString() + ":" + maxCol.ToString();
                Source.SetAttribute("spans", Result);
            }
            catch (Exception) { }
        }

    }
}

/*
 * Wraps one cell element of a sheet's XML and reads and writes its value and formula directly on
 * that live XML. Text values are held as indices into the workbook's shared text table, reached
 * through Sheet.Workbook, so Sheet must be set before Value is read or written. Each write that
 * changes content moves the sheet from Unchanged to Modified, and that status is what makes the
 * workbook's Save write the sheet back.
 */
namespace Automation
{
    public class MSExcelCell
    {
        public MSExcelSheet Sheet { get; set; }
        /// <summary>
        /// The live cell element; edits made through it change the sheet XML that Save serializes.
        /// </summary>
        public LiveXml XmlSource;

        public string Reference
        {
            get
            {
                return XmlSource.GetAttribute("r");
            }
        }
        public object Value
        {
            get
            {
                // A styled empty cell has no "v" child and reads as empty text.
                LiveXml v = XmlSource.GetChild("v");
                string result = v == null ? "" : v.Value;
                string t = XmlSource.GetAttribute("t");
                // A "t" of "s" marks the "v" text as a position in the shared text table, so a "v"
                // of "3" returns GetString(3); any other type returns the raw "v" text.
                if (t == "s")
                {
                    result = Sheet.Workbook.GetString(int.Parse(result));
                }
                return result;
            }
            set
            {
                // Null becomes empty text, which fails to parse as a number and is therefore
                // stored as a shared string.
                if (value == null) value = string.Empty;
                string SetValue = value.ToString();
                if (XmlSource.GetChild("v") == null) XmlSource.CreateChild("v");
                try
                {
                    // A finite number written the way the file writes numbers is stored inline
                    // with no type attribute; everything else, such as "1,000" or "NaN", drops to
                    // the catch and goes through the shared text table.
                    double number = double.Parse(SetValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    if (double.IsNaN(number) || double.IsInfinity(number)) throw new System.FormatException();
                    // The text is stored exactly as given, not reformatted, so "1e3" stays "1e3";
                    // clearing "t" keeps an earlier "s" from making this number read as a table
                    // index.
                    XmlSource.GetChild("v").Value = SetValue;
                    XmlSource.SetAttribute("t", null);
                }
                catch
                {
                    // Equal text reuses its existing entry; new text is appended, so with 5
                    // entries already present it gets index 5.
                    int stringIndex = Sheet.Workbook.GetStringIndex(SetValue);
                    if (stringIndex == -1)
                        //new SharedString
                        stringIndex = Sheet.Workbook.AddString(SetValue);
                    XmlSource.GetChild("v").Value = stringIndex.ToString();
                    XmlSource.SetAttribute("t", "s");
                }
                if (Sheet.ChangeStatus == ChangeIndicator.Unchanged)
                    Sheet.ChangeStatus = ChangeIndicator.Modified;
            }
        }
        public string Formula
        {
            get
            {
                LiveXml X = XmlSource.GetChild("f");
                if (X == null)return null;
                return X.Value;
            }
            set
            {
                LiveXml X = XmlSource.GetChild("f");
                // Null and empty text both mean no formula; with none present there is nothing to
                // change and the sheet status is left alone.
                if (value == string.Empty) value = null;
                if (X==null && value == null) return;
                if (X != null && value == null)
                {
                    XmlSource.SubItems.Remove(X);
                    if (Sheet.ChangeStatus == ChangeIndicator.Unchanged)
                        Sheet.ChangeStatus = ChangeIndicator.Modified;
                    return;
                }
                // The format wants "f" before "v".
                if (X == null && value != null)
                    XmlSource.SubItems.Insert(0, X = new LiveXml("f"));
                X.Value = value;
                if (Sheet.ChangeStatus == ChangeIndicator.Unchanged)
                    Sheet.ChangeStatus = ChangeIndicator.Modified;
            }
        }
        public MSExcelCell(LiveXml src,MSExcelSheet sheet)
        {
            XmlSource = src;
            Sheet = sheet;
        }
    }
}

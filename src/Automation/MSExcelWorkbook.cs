/*
 * Opens an xlsx package from an InMemoryFile, reading the zip from an in-memory copy. Loading
 * reads the shared text table into a list and builds a list of sheet slots: one null per
 * consecutive sheetN part, then an MSExcelSheet per sheet element at position sheetId-1; a sheet's
 * XML is parsed only when GetSheet first asks for it. Cells use GetString, GetStringIndex and
 * AddString, whose list positions are the indices written to "v" and saved in the same order. Save
 * writes back only Modified sheets, rewrites the text table each time and registers it in the
 * package if it is new; Dispose closes the stream and zip.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Automation
{
    public class MSExcelWorkbook : IDisposable
    {
        private const string file_sharedStrings = "xl/sharedStrings.xml";
        private const string file_sheets = "xl/worksheets/sheet0.xml";
        private const string file_workbook = "xl/workbook.xml";
        private const string file_workbookRels = "xl/_rels/workbook.xml.rels";
        private const string file_contentTypes = "[Content_Types].xml";
        /// <summary>
        /// Bound for sheet numbers: parts are probed up to sheet998.xml and a sheetId may be at
        /// most 999.
        /// </summary>
        private const int maxSheets = 999;
        public int TotalSheets { get { return Sheets.Count; } }
        private List<string> SharedStrings = new List<string>();
        /// <summary>
        /// Slot i holds the sheet with sheetId i+1, whose XML is part sheet{i+1}.xml; slots with no
        /// sheet element stay null.
        /// </summary>
        private List<MSExcelSheet> Sheets = new List<MSExcelSheet>();
        private InMemoryFile cacheFile;
        private Stream inputStream;
        private ZipFile zip;
        private LiveXml WorkbookXml;
        private InMemoryFile loadedFile;
        /// <summary>
        /// Whether the package had a text table when loaded; Save uses it to add the package
        /// entries for a new table once.
        /// </summary>
        private bool hasSharedStrings;
        public MSExcelWorkbook(InMemoryFile file)
        {
            try
            {
                loadedFile = file;
                inputStream = file.GetInputStream();
                // The zip reads from this copy, not from the loaded file, so Save can write back
                // to that file while entries are still open for reading.
                cacheFile = new InMemoryFile(inputStream);
                inputStream.Close();
                inputStream.Dispose();
                inputStream = cacheFile.GetInputStream();
                zip = ZipFile.Read(inputStream);
                LoadWorkbook();
            }
            catch (Exception)
            {
                if (zip != null) zip.Dispose();
                if (inputStream != null) inputStream.Dispose();
                throw new InvalidDataException("File is not a valid xlsx file. Or it is newer than expected");
            }
        }

        public void Dispose()
        {
            inputStream.Close();
            inputStream.Dispose();
            zip.Dispose();
        }
        private ZipEntry GetEntry(string name)
        {
            // Linear scan with an exact name comparison; null when absent.
            foreach (var E in zip)
                if (E.FileName == name)
                    return E;
            return null;
        }
        private void LoadWorkbook()
        {
            //sharedStrings; a workbook of numbers only has none, and reads as an empty table
            ZipEntry Strings = GetEntry(file_sharedStrings);
            hasSharedStrings = Strings != null;
            Stream X = Strings != null ? Strings.OpenReader() : new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<sst/>"));
            XmlTextReader reader = new XmlTextReader(X);
            reader.XmlResolver = null;
            // Each "si" is one string, the "t" texts of its runs joined.
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element)
                    if (reader.Name == "si")
                        SharedStrings.Add("");
                    else if (reader.Name == "t")
                        SharedStrings[SharedStrings.Count - 1] += reader.ReadString();
            reader.Close();
            X.Close();
            X.Dispose();

            // Adds one null slot per consecutive part sheet1.xml, sheet2.xml and so on, stopping
            // at the first missing number, so 3 parts give 3 slots.
            for (int i = 1;i<maxSheets;i++)
            {
                ZipEntry Entry = GetEntry(file_sheets.Replace("0", i.ToString()));
                if (Entry == null) break;//no more sheets
                Sheets.Add(null);
            }
            //sheets
            X = GetEntry(file_workbook).OpenReader();
            reader = new XmlTextReader(X);
            reader.XmlResolver = null;
            WorkbookXml = new LiveXml(reader);
            reader.Close();
            X.Close();
            X.Dispose();
            LiveXml sheetRoot = WorkbookXml.FindChild("sheets");
            // Each sheet element fills slot sheetId-1, padding with nulls if needed: sheetId 5
            // with 3 slots adds 2 nulls and fills slot 4.
            foreach (var S in sheetRoot.SubItems)
            {
                if (S.Tag != "sheet") continue;
                int index = int.Parse(S.Attributes["sheetId"])-1;
                if (index < 0 || index >= maxSheets)
                    throw new InvalidDataException("Sheet id out of range");
                while (Sheets.Count <= index)//dont feel like importing linq to do more expression + predicates
                    Sheets.Add(null);
                Sheets[index] = new MSExcelSheet(S.Attributes["name"],this);
            }
        }

        public void Save()
        {
            Save(loadedFile);
        }
        public void Save(InMemoryFile destination)
        {
            List<Stream> toDispose = new List<Stream>();
            // Each Modified sheet has its dimension recomputed and is written to part
            // sheet{i+1}.xml; other sheets keep their part as loaded.
            for(int i =0;i<Sheets.Count;i++)
            {
                int spreadsheetNumber = i + 1;
                var M = Sheets[i];
                // A null slot from a sheetId gap has nothing to write.
                if (M == null || M.ChangeStatus != ChangeIndicator.Modified) continue;
                MemoryStream X = new MemoryStream();
                M.UpdateSpan();
                M.XmlSource.Save(X, true, false);
                X.Position = 0;
                zip.UpdateEntry(file_sheets.Replace("0", spreadsheetNumber.ToString()), X);
                toDispose.Add(X);
            }
            // The text table is rewritten on every save, with count and uniqueCount both set to
            // the list length.
            LiveXml TextFile = SharedStringsToXml();
            MemoryStream TextStream = new MemoryStream();
            TextFile.Save(TextStream, true, false);
            TextStream.Position = 0;
            zip.UpdateEntry(file_sharedStrings, TextStream);
            toDispose.Add(TextStream);
            // A text table new to the package is named in the workbook's relationships and in the
            // content types, so that other programs find it.
            if (!hasSharedStrings)
            {
                LiveXml Rels = new LiveXml(GetEntry(file_workbookRels).OpenReader());
                // Picks the first free relationship id: with rId1 to rId3 taken, the new one is
                // rId4.
                int id = 1;
                while (Rels.SubItems.Exists(R => R.GetAttribute("Id") == "rId" + id)) id++;
                LiveXml Rel = Rels.CreateChild("Relationship");
                Rel.SetAttribute("Id", "rId" + id);
                Rel.SetAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings");
                Rel.SetAttribute("Target", "sharedStrings.xml");
                LiveXml Types = new LiveXml(GetEntry(file_contentTypes).OpenReader());
                LiveXml Override = Types.CreateChild("Override");
                Override.SetAttribute("PartName", "/" + file_sharedStrings);
                Override.SetAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
                foreach (var Part in new Dictionary<string, LiveXml> { { file_workbookRels, Rels }, { file_contentTypes, Types } })
                {
                    MemoryStream X = new MemoryStream();
                    Part.Value.Save(X, true, false);
                    X.Position = 0;
                    zip.UpdateEntry(Part.Key, X);
                    toDispose.Add(X);
                }
                // Set so that a later Save on this object does not register the table a second
                // time.
                hasSharedStrings = true;
            }
            zip.Save(destination.GetOutputStream());
            destination.CloseOutputStream();
            // The entry streams are disposed only after zip.Save, which reads them while writing
            // the package.
            foreach (var M in toDispose)
            {
                M.Close();
                M.Dispose();
            }
        }
        LiveXml SharedStringsToXml()
        {
            LiveXml root = new LiveXml("sst");
            root.SetAttribute("xmlns", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            root.SetAttribute("count", SharedStrings.Count.ToString());
            root.SetAttribute("uniqueCount", SharedStrings.Count.ToString());
            // Entries are written in list order, so each index stored in a cell's "v" still points
            // at the same text.
            foreach (var S in SharedStrings)
                root.CreateChild("si").CreateChild("t").Value = S;
            return root;
        }
        public List<MSExcelSheet> GetAllSheets()
        {
            List<MSExcelSheet> RetVal = new List<MSExcelSheet>();
            for (int i = 0; i < Sheets.Count; i++)
                if (Sheets[i] != null) RetVal.Add(GetSheet(i));
            return RetVal;
        }
        public MSExcelSheet GetSheet(int index)
        {
            if (index < 0 || index >= Sheets.Count) throw new IndexOutOfRangeException();
            // Loads the sheet XML on first access; a sheet without a matching part stays unloaded,
            // and a sheetId gap gives null.
            if (Sheets[index] != null && Sheets[index].XmlSource == null)
                LoadSheet(Sheets[index], index);
            return Sheets[index];
        }
        public MSExcelSheet GetSheet(string name)
        {
            // Names are compared after ToLower, so "Data" finds "data"; the first match wins, and
            // null means no match.
            for(int i = 0;i<Sheets.Count;i++)
                if (Sheets[i] != null && Sheets[i].Name.ToLower() == name.ToLower())
                    return GetSheet(i);
            return null;
        }
        void LoadSheet(MSExcelSheet sheet,int ID)
        {
            // Slot 2 reads part sheet3.xml; with no such part the sheet keeps a null XmlSource.
            string filename = file_sheets.Replace("0", (ID+1).ToString());
            ZipEntry entry = GetEntry(filename);
            if (entry == null) return;
            Stream entryStream = entry.OpenReader();
            XmlTextReader reader = new XmlTextReader(entryStream);
            reader.XmlResolver = null;
            sheet.XmlSource = new LiveXml(reader);
            reader.Close();
            entryStream.Close();
            entryStream.Dispose();
        }
        public string GetString(int id)
        {
            // Ids are positions in the list that GetStringIndex and AddString also use; an id
            // outside it makes the list throw ArgumentOutOfRangeException.
            return SharedStrings[id];
        }
        public int GetStringIndex(string text)
        {
            // First exact, case-sensitive match, or -1, which MSExcelCell takes as the cue to call
            // AddString.
            return SharedStrings.IndexOf(text);
        }
        public int AddString(string text)
        {
            SharedStrings.Add(text);
            return SharedStrings.Count - 1;
        }



        /// <summary>
        /// One-based: 1 gives "A" and 26 gives "Z"; above 26 the first letter counts off whole 26s,
        /// so 28 leaves baseOffset 2 for "AB" and 53 gives "BA".
        /// </summary>
        public static string ColumnNumberToLetter(int c)
        {
            const int alphabetStartsAt = (int)'A';// this corresponds to the unicode and utf table for chracters

            if (c > 26)//means its nested (AA, AB ect.)
            {
                char customOutput = (char)alphabetStartsAt;
                int baseOffset = c - 26;
                while (baseOffset > 26)
                {
                    customOutput++;
                    baseOffset -= 26;
                }
                return customOutput + ((char)(alphabetStartsAt + baseOffset - 1)).ToString();
            }
            else
            {
                char standardOutput = (char)((char)alphabetStartsAt + c - 1);
                return standardOutput.ToString();
            }
        }
        /// <summary>
        /// Letters build a one-based base-26 column and the text from the first digit on is parsed
        /// as the row, so "AB12" takes A to 1, B to 1*26+2 = 28, and returns {28, 12}; a column
        /// value of zero or less throws ArithmeticException, and text with no digit throws
        /// InvalidCastException.
        /// </summary>
        public static double[] CellReferenceToPoint(string Reference)
        {
            double XValue = 0;
            for(int i =0;i<Reference.Length;i++)
            {
                if (char.IsDigit(Reference[i]))
                {
                    double YPart = double.Parse(Reference.Substring(i));
                    return new double[] { XValue,YPart };
                }
                else
                {
                    XValue = XValue * 26 + (Reference[i] - 65) + 1;
                    if (XValue <= 0)
                        throw new ArithmeticException("Internal Malfunction!");
                }
            }
            throw new InvalidCastException();
        }
    }
}

/*
 * Exercises the static helpers in InBuilt and Calc, plus InMemoryFile, LiveXml and several small
 * data types. They are called directly, and once through a packed script. Inputs are built in code
 * or in fresh randomly named folders under the working directory. The asserts double as worked
 * examples of the expected formats: text fixes, hashes and a keyed byte transform, delimited
 * tables, INI sections and XML editing. They also cover copying under each OverwriteMode and an 80
 * by 24 console progress screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Automation;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Eight hex characters from a new GUID keep each test's folder apart. The folders are not
        /// removed here.
        /// </summary>
        static string NewFolder()
        {
            string name = "f" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(name);
            return name;
        }

        [Fact]
        public void TextHelpers()
        {
            var s = Packer.Run("#main=\r\nvar cap = InBuilt.Capitalise(\"hELLO big world\")\r\n");
            Assert.Equal("Hello Big World", s.GetVariable("cap"));
            Assert.Equal("Don't Stop", InBuilt.Capitalise("don't stop"));
            // Punctuate capitalises sentences and fixes a/an. It restores the apostrophe in dont
            // and cant and adds a full stop unless the text already ends with one such as !.
            // Grammar like can't went is left alone.
            Assert.Equal("This is an apple. Then a car. I don't know.", InBuilt.Punctuate("this is a apple. then an car. i dont know"));
            Assert.Equal("Done!", InBuilt.Punctuate("done!"));
            Assert.Equal("A car stopped. An apple fell.", InBuilt.Punctuate("an car stopped. a apple fell"));
            Assert.Equal("We want it, it can't went.", InBuilt.Punctuate("we want it, it cant went"));
            Assert.Equal("an", InBuilt.GetAnOrA("orange"));
            Assert.Equal("a", InBuilt.GetAnOrA("pear"));
            // With one marker argument, b collects text between <b> and </b>. With two, they are a
            // literal start and end, and equal markers pair up in order, giving a, b and c.
            Assert.Equal(new[] { "1", "2" }, InBuilt.BetweenMany("<b>1</b> x <b>2</b>", "b"));
            Assert.Equal(new[] { "x", "y" }, InBuilt.BetweenMany("[x] and [y]", "[", "]"));
            Assert.Equal(new[] { "a", "b", "c" }, InBuilt.BetweenMany("'a' and 'b' and 'c'", "'", "'"));
            Assert.Empty(InBuilt.BetweenMany("nothing here", "b"));
            // Single quotes are doubled. In strict mode the text is cut at a semicolon and a --
            // comment raises ArgumentException; non-strict mode keeps the semicolon.
            Assert.Equal("O''Brien", InBuilt.SanitiseStringForSQL("O'Brien"));
            Assert.Equal("1 ", InBuilt.SanitiseStringForSQL("1 ; drop table x", true));
            Assert.Throws<ArgumentException>(() => InBuilt.SanitiseStringForSQL("1 OR 1=1 -- comment", true));
            Assert.Equal("a;b", InBuilt.SanitiseStringForSQL("a;b", false));
            // Every element is followed by Environment.NewLine, the last one included.
            Assert.Equal("1" + Environment.NewLine + "2" + Environment.NewLine, InBuilt.ArrayToString(new[] { 1, 2 }));
            Assert.Equal("héllo", InBuilt.BytesToString(Encoding.UTF8.GetBytes("héllo")));
            // Hex digits may be either case, and an odd digit count throws.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x3c }, InBuilt.HexStringToByteArray("0Aff3C"));
            Assert.Throws<Exception>(() => InBuilt.HexStringToByteArray("ABC"));
            Assert.Equal(3, InBuilt.StringToSecureString("abc").Length);
            Assert.Equal(new Point(15, 30), InBuilt.GetMiddleOfRectangle(new Rectangle(10, 20, 10, 20)));
        }

        [Fact]
        public void HashingAndKeyedData()
        {
            // Every overload hashes the same UTF-8 bytes of hello and returns upper-case hex.
            const string md5 = "5D41402ABC4B2A76B9719D911017C592";
            byte[] hello = Encoding.UTF8.GetBytes("hello");
            Assert.Equal(md5, InBuilt.ComputeMD5Hash("hello"));
            Assert.Equal(md5, InBuilt.ComputeMD5Hash(hello));
            Assert.Equal(md5, InBuilt.ComputeMD5Hash(new MemoryStream(hello)));
            Assert.Equal(md5, InBuilt.ComputeMD5Hash(new InMemoryFile(hello)));

            // PasswordToKey is repeatable and case-sensitive. Its length is 100 plus the password
            // length: 101 for one character, 130 for thirty.
            byte[] key = InBuilt.PasswordToKey("secret");
            Assert.Equal(key, InBuilt.PasswordToKey("secret"));
            Assert.NotEqual(key, InBuilt.PasswordToKey("secreT"));
            Assert.Equal(101, InBuilt.PasswordToKey("a").Length);
            Assert.Equal(130, InBuilt.PasswordToKey(new string('x', 30)).Length);

            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // EncryptData undoes itself with the same key, so applying it twice restores the 300
            // bytes.
            byte[] once = InBuilt.EncryptData(data, key);
            Assert.NotEqual(data, once);
            Assert.Equal(data, InBuilt.EncryptData(once, key));
            var streamed = new MemoryStream();
            // The stream form must match the array form even when each read returns only 7 bytes,
            // so it cannot rely on full reads.
            InBuilt.EncryptData(new Trickle(data), streamed, key);
            Assert.Equal(once, streamed.ToArray());
            var back = new MemoryStream();
            InBuilt.EncryptData(new MemoryStream(streamed.ToArray()), back, key);
            Assert.Equal(data, back.ToArray());
        }

        /// <summary>A stream that hands out a few bytes a read, as a pipe or a socket does.</summary>
        class Trickle : MemoryStream
        {
            public Trickle(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 7)); }
        }

        [Fact]
        public void Tables()
        {
            // A row longer than the header adds a column named Column1 for the value 5. Lines may
            // end in CRLF or LF.
            DataTable withHeader = InBuilt.String2DataTable("a,b\r\n1,2\n3,4,5", ",", true);
            Assert.Equal(new[] { "a", "b", "Column1" }, withHeader.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, withHeader.Rows.Count);
            Assert.Equal("5", withHeader.Rows[1][2]);
            // Without a header, columns are created as needed, and short rows leave DBNull in the
            // missing cells.
            DataTable bare = InBuilt.String2DataTable("1;2\r\n3", ";", false);
            Assert.Equal(2, bare.Rows.Count);
            Assert.Equal("1", bare.Rows[0][0]);
            Assert.Equal(DBNull.Value, bare.Rows[1][1]);
            // A trailing newline adds no empty row.
            Assert.Equal(1, InBuilt.String2DataTable("a,b\n1,2\n", ",", true).Rows.Count);

            // DBNull cells are written as empty fields and rows are joined by CRLF with none at
            // the end. The fourth argument quotes every field, empty ones included.
            Assert.Equal("a|b|Column1\r\n1|2|\r\n3|4|5", InBuilt.DataTable2String(withHeader, "|", true));
            Assert.Equal("\"1\",\"2\"\r\n\"3\",\"\"", InBuilt.DataTable2String(bare, ",", false, true));

            DataTable other = InBuilt.String2DataTable("b,c\r\n7,8", ",", true);
            // Columns are united by name, and each table's rows fill only their own columns,
            // leaving the rest empty.
            DataTable merged = InBuilt.MergeDataTables(InBuilt.String2DataTable("a,b\r\n1,2", ",", true), other);
            Assert.Equal(new[] { "a", "b", "c" }, merged.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("a,b,c\r\n1,2,\r\n,7,8", InBuilt.DataTable2String(merged, ",", true));
        }

        [Fact]
        public void InMemoryFiles()
        {
            string folder = NewFolder();
            File.WriteAllText(folder + "/notes.txt", "abc");
            // Extension is the part after the last dot, without the dot, and FriendlyFilename
            // drops it.
            var file = new InMemoryFile(folder + "/notes.txt");
            Assert.EndsWith("notes.txt", file.Filename);
            Assert.Equal("notes.txt", file.ShortFilename);
            Assert.EndsWith(folder, file.Path);
            Assert.Equal("txt", file.Extension);
            Assert.Equal("notes", file.FriendlyFilename);
            Assert.Equal(3, file.Size);
            using (var input = file.GetInputStream())
                Assert.Equal("abc", InBuilt.StreamToString(input));
            var output = file.GetOutputStream(true);
            output.Write(new byte[] { (byte)'d' }, 0, 1);
            file.CloseOutputStream();
            Assert.Equal(4, file.Size);
            Assert.Equal("abcd", Encoding.ASCII.GetString(file.ToBytes()));
            // Without the append flag the content is replaced, leaving just z on disk.
            file.GetOutputStream().Write(new byte[] { (byte)'z' }, 0, 1);
            file.CloseOutputStream();
            Assert.Equal("z", File.ReadAllText(folder + "/notes.txt"));

            var memory = new InMemoryFile(new byte[] { 1, 2 });
            Assert.Null(memory.Filename);
            Assert.Null(memory.ShortFilename);
            // Appended bytes are not seen until CloseOutputStream: Size stays 2 after a third byte
            // is written.
            memory.GetOutputStream(true).WriteByte(3);
            Assert.Equal(2, memory.Size);
            memory.CloseOutputStream();
            Assert.Equal(new byte[] { 1, 2, 3 }, memory.ToBytes());
            memory.GetOutputStream().WriteByte(9);
            memory.CloseOutputStream();
            Assert.Equal(new byte[] { 9 }, memory.ToBytes());
            Assert.Equal(0, new InMemoryFile().Size);
            Assert.Equal(new byte[] { 4, 5 }, new InMemoryFile(new MemoryStream(new byte[] { 4, 5 })).ToBytes());
            // A file built from bytes has no date, so reading LastModifiedDate throws
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => memory.LastModifiedDate);

            // These paths need not exist; Sort must still put a/y.doc before b/z.txt.
            var sorted = new List<InMemoryFile> { new InMemoryFile("b/z.txt"), new InMemoryFile("a/y.doc") };
            sorted.Sort();
            Assert.Equal("y.doc", sorted[0].ShortFilename);
        }

        [Fact]
        public void FilesAndFolders()
        {
            string root = NewFolder();
            Directory.CreateDirectory(root + "/sub/deep");
            File.WriteAllText(root + "/a.txt", "1");
            File.WriteAllText(root + "/b.csv", "22");
            File.WriteAllText(root + "/c.log", "3");
            File.WriteAllText(root + "/sub/d.txt", "4");
            File.WriteAllText(root + "/sub/deep/e.txt", "5");

            Func<List<InMemoryFile>, string> names = l => string.Join(",", l.Select(f => f.ShortFilename).OrderBy(n => n));
            // Masks may be separated by |, ; or a comma. Without recursion, the files in sub are
            // left out.
            Assert.Equal("a.txt,b.csv,c.log", names(InBuilt.GetFiles(root, false)));
            Assert.Equal("a.txt,b.csv,d.txt,e.txt", names(InBuilt.GetFiles(root, true, "*.txt|*.csv")));
            Assert.Equal("a.txt,c.log", names(InBuilt.GetFiles(root, false, "*.txt;*.log")));
            Assert.Equal("a.txt,b.csv", names(InBuilt.GetFiles(root, false, "a*,b*")));
            // A missing folder throws unless the third argument is true, in which case an empty
            // list comes back.
            Assert.Throws<DirectoryNotFoundException>(() => InBuilt.GetFiles(root + "/missing", false));
            Assert.Empty(InBuilt.GetFiles(root + "/missing", true, true));

            // Folder names are relative to root by default. Passing false last gives root-prefixed
            // paths, and recursion adds sub/deep.
            Assert.Equal(new[] { "sub" }, InBuilt.GetFolders(root));
            Assert.Equal(new[] { "sub", Path.Combine("sub", "deep") }, InBuilt.GetFolders(root, true, true).OrderBy(f => f));
            Assert.Equal(new[] { root + "/sub" }, InBuilt.GetFolders(root, false, false));

            string copy = NewFolder();
            InBuilt.CopyEntireFolder(root, copy);
            Assert.Equal("5", File.ReadAllText(copy + "/sub/deep/e.txt"));
            // a.txt in the copy is made larger and a day older than the source, while b.csv is
            // made smaller and a day newer. Each mode can then be told apart by which files
            // change.
            File.WriteAllText(copy + "/a.txt", "older and longer");
            File.SetLastWriteTimeUtc(copy + "/a.txt", DateTime.UtcNow.AddDays(-1));
            File.WriteAllText(copy + "/b.csv", "x");
            File.SetLastWriteTimeUtc(copy + "/b.csv", DateTime.UtcNow.AddDays(1));
            InBuilt.CopyEntireFolder(root, copy, OverwriteMode.DoNotOverwrite, false);
            Assert.Equal("older and longer", File.ReadAllText(copy + "/a.txt"));
            // OverwriteIfLarger replaces only when the source is bigger: the 2-byte b.csv replaces
            // the 1-byte copy, but the 1-byte a.txt leaves the 16-byte copy alone.
            InBuilt.CopyEntireFolder(root, copy, OverwriteMode.OverwriteIfLarger, false);
            Assert.Equal("older and longer", File.ReadAllText(copy + "/a.txt"));
            Assert.Equal("22", File.ReadAllText(copy + "/b.csv"));
            File.WriteAllText(copy + "/b.csv", "x");
            File.SetLastWriteTimeUtc(copy + "/b.csv", DateTime.UtcNow.AddDays(1));
            // With b.csv made newer again, OverwriteIfNewer replaces only the day-old a.txt.
            // Overwrite then replaces b.csv regardless of date.
            InBuilt.CopyEntireFolder(root, copy, OverwriteMode.OverwriteIfNewer, false);
            Assert.Equal("1", File.ReadAllText(copy + "/a.txt"));
            Assert.Equal("x", File.ReadAllText(copy + "/b.csv"));
            InBuilt.CopyEntireFolder(root, copy, OverwriteMode.Overwrite, false);
            Assert.Equal("22", File.ReadAllText(copy + "/b.csv"));

            InBuilt.DelTree(copy);
            Assert.False(Directory.Exists(copy));
            // Passing true ignores a missing folder; without it DirectoryNotFoundException is
            // thrown.
            InBuilt.DelTree(root, true);
            Assert.False(Directory.Exists(root));
            Assert.Throws<DirectoryNotFoundException>(() => InBuilt.DelTree(root));
            InBuilt.DelTree(root, true);
        }

        [Fact]
        public void StreamsAndIni()
        {
            var to = new MemoryStream();
            InBuilt.StreamToStream(new MemoryStream(new byte[] { 1, 2, 3 }), to);
            // The third argument is an exact byte count: copying 1 byte works, but asking for 2
            // from a 1-byte stream throws EndOfStreamException.
            InBuilt.StreamToStream(new MemoryStream(new byte[] { 4 }), to, 1);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, to.ToArray());
            Assert.Throws<EndOfStreamException>(() => InBuilt.StreamToStream(new MemoryStream(new byte[] { 5 }), to, 2));
            Assert.Equal("text", InBuilt.StreamToString(new MemoryStream(Encoding.UTF8.GetBytes("text"))));

            // Keys before any section go under the empty name, and sections are looked up here in
            // upper case. A ; starts a comment even after a value, spaces around = are trimmed,
            // and the first of two equal keys wins.
            var ini = InBuilt.ReadINI(new InMemoryFile(Encoding.UTF8.GetBytes("top=1\r\n; comment\r\n[Main]\r\nkey=value ; note\r\nkey=second\r\nspaced = yes\r\n\r\n[other]\r\nx=\r\n")));
            Assert.Equal("1", ini[""]["top"]);
            Assert.Equal("value", ini["MAIN"]["key"]);
            Assert.Equal("yes", ini["MAIN"]["spaced"]);
            Assert.Equal("", ini["OTHER"]["x"]);
            File.WriteAllText("broken.ini", "[ok]\r\nno equals here\r\n");
            // A line without = raises FormatException with the file's name in the message.
            var ex = Assert.Throws<FormatException>(() => InBuilt.ReadINI(new InMemoryFile("broken.ini")));
            Assert.Contains("broken.ini", ex.Message);
        }

        [Fact]
        public void LiveXmlReadsEditsAndSaves()
        {
            // The DOCTYPE points at an unreachable port, so loading succeeds only if the DTD is
            // not fetched.
            string text = "<?xml version=\"1.0\"?><!DOCTYPE root SYSTEM \"http://127.0.0.1:1/none.dtd\"><root a=\"1\"><Item id=\"x\">hello</Item><group><Inner/></group><empty></empty></root>";
            var xml = new LiveXml(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            Assert.Equal("root", xml.Tag);
            Assert.Equal("1", xml.GetAttribute("a"));
            // GetChild matches direct children ignoring case, while FindChild also searches deeper
            // levels. Both give null when nothing matches.
            Assert.Equal("hello", xml.GetChild("ITEM").Value);
            Assert.Null(xml.GetChild("inner"));
            Assert.Equal("Inner", xml.FindChild("inner").Tag);
            Assert.Empty(xml.GetChild("empty").SubItems);
            Assert.Null(xml.FindChild("nowhere"));

            var added = xml.CreateChild("added");
            added.Value = "v";
            added.SetAttribute("k", "1");
            // Setting an attribute again replaces it, and setting null removes it.
            added.SetAttribute("k", "2");
            added.SetAttribute("gone", "x");
            added.SetAttribute("gone", null);
            xml.DeleteAttribute("a");
            Assert.Equal("2", added.GetAttribute("k"));
            Assert.Null(added.GetAttribute("gone"));

            var stream = new MemoryStream();
            // With these flags the output has no declaration, DOCTYPE or indentation, and
            // <empty></empty> becomes <empty />. A UTF-8 byte order mark may lead and is trimmed.
            xml.Save(stream, false, false);
            string saved = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF');
            Assert.Equal("<root><Item id=\"x\">hello</Item><group><Inner /></group><empty /><added k=\"2\">v</added></root>", saved);
            var writer = new StringWriter();
            xml.Save(writer);
            Assert.StartsWith("<?xml", writer.ToString());
            var xmlWriter = new StringWriter();
            xml.Save(new System.Xml.XmlTextWriter(xmlWriter), false);
            Assert.Equal(saved, xmlWriter.ToString());
            var reread = new LiveXml(new MemoryStream(Encoding.UTF8.GetBytes(saved)));
            Assert.Equal("v", reread.GetChild("added").Value);
            Assert.Equal("2", reread.GetChild("added").GetAttribute("k"));
            // CDATA content comes back as plain, unescaped text.
            Assert.Equal("5 < 6 & 7", new LiveXml(new MemoryStream(Encoding.UTF8.GetBytes("<note><![CDATA[5 < 6 & 7]]></note>"))).Value);
        }

        [Fact]
        public void Calculations()
        {
            Assert.Equal(5, Calc.UseLargest(5, 3));
            Assert.Equal(2.5f, Calc.UseLargest(1f, 2.5f));
            Assert.Equal(9, Calc.UseLargest(new[] { 3, 9, 4 }));
            Assert.Equal(1.5f, Calc.UseLargest(new[] { 1.5f, -2f }));
            Assert.Equal(3, Calc.UseSmallest(5, 3));
            // A unit is used only when the size is strictly above it, so 1024 stays in Bytes and
            // 1048576 shows as 1024.00 KB. Larger units get two decimals.
            Assert.Equal("1024 Bytes", Calc.FilesizeToString(1024));
            Assert.Equal("1.50 KB", Calc.FilesizeToString(1536));
            Assert.Equal("1024.00 KB", Calc.FilesizeToString(1024 * 1024));
            Assert.Equal("1.50 MB", Calc.FilesizeToString(1024 * 1536));
            Assert.Equal("1.00 GB", Calc.FilesizeToString(1073741824.0));
            // Rotates about the origin by degrees, so (1,0) by 90 gives (0,1). An angle of 360
            // throws IndexOutOfRangeException.
            double[] turned = Calc.Rotate(1.0, 0.0, 90);
            Assert.Equal(0, turned[0], 6);
            Assert.Equal(1, turned[1], 6);
            Assert.Equal(-1f, Calc.Rotate(1f, 0f, 180)[0], 5);
            Assert.Throws<IndexOutOfRangeException>(() => Calc.Rotate(1.0, 0.0, 360));
        }

        [Fact]
        public void ConsoleProgressAndSmallTypes()
        {
            var old = Console.Out;
            var screen = new StringWriter();
            Console.SetOut(screen);
            try { InBuilt.ConsoleProgressBar("Copying", 1, 4); }
            finally { Console.SetOut(old); }
            string shown = screen.ToString();
            // The screen is 80 by 24, so the last 1920 characters are cut into rows.
            shown = shown.Substring(shown.Length - 24 * 80);
            string[] lines = Enumerable.Range(0, 24).Select(i => shown.Substring(i * 80, 80)).ToArray();
            // Row 9 holds the centred caption and row 12 the percentage. Row 13 holds a 68-cell
            // bar between brackets with 5 spaces on each side, and 1 of 4 fills 17 cells, a
            // quarter of 68.
            Assert.Equal(" " + "Copying".PadLeft(7 + 35).PadRight(78) + " ", lines[9]);
            Assert.Equal(new string(' ', 38) + " 25%" + new string(' ', 38), lines[12]);
            Assert.Equal("     [" + new string('\u0010', 17) + new string('·', 51) + "]     ", lines[13]);

            // Loss is the lost share of sent packets as a percentage, so 1 of 4 gives 25. ToString
            // switches to a shorter form at total loss.
            Assert.Equal(0, new PingStatistics { PacketsSent = 4 }.PacketLoss);
            var lossy = new PingStatistics { AverageTime = 12, PacketsSent = 4, PacketsLost = 1 };
            Assert.Equal(25, lossy.PacketLoss);
            Assert.Equal("12ms, 4 packets, 1 packets lost, 25% packet loss", lossy.ToString());
            Assert.Equal("100% packet loss, 4 packets", new PingStatistics { PacketsSent = 4, PacketsLost = 4 }.ToString());

            // Extension is the text after the last dot, empty when there is no dot, and null when
            // no filename is set.
            Assert.Equal("gz", new ZipFileItem { Filename = "a.tar.gz" }.Extension);
            Assert.Equal("", new ZipFileItem { Filename = "README" }.Extension);
            Assert.Null(new ZipFileItem().Extension);
            // GetURI leaves the port out when it is 21.
            Assert.Equal("ftp://127.0.0.1/", new FTPConnection { IP = "127.0.0.1", Port = 21 }.GetURI());
            Assert.Equal("ftp://127.0.0.1:2121/", new FTPConnection { IP = "127.0.0.1", Port = 2121 }.GetURI());
            Assert.Equal("c.txt", new FtpFile(new FTPConnection(), "a/b/c.txt", false).Name);
            Assert.Equal("top", new FtpFile(new FTPConnection(), "top", true).Name);
            Assert.True(new FtpFile(new FTPConnection(), "top", true).IsFolder);
            // A permission string starting with - marks a file. Otherwise the folder flag comes
            // from the constructor.
            Assert.False(new FtpFile { Permissions = "-rw-r--r--" }.IsFolder);
        }
    }
}

using System;

namespace Automation {
    using System.IO;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [Serializable]
    public class InMemoryFile : IDisposable, IComparable {
        // FIELDS
        private object info; // the FileInfo of this file if the file exists - calculated as needed
        private object exeinfo; // the exe file version info - calculated as needed
        public byte[] Data;
        private string _filename;

        public InMemoryFile(string filename) {
            // Throws on a null filename, because of Trim.
            Filename = filename.Trim();
            Data = null;
        }
        public InMemoryFile(byte[] data) {
            Data = data;
            Filename = null;
        }
        public InMemoryFile() {
            // Create an empty in memory file
            Data = new byte[0];
            Filename = null;
        }
        public InMemoryFile(Stream FromStream) {
            // Create an empty in memory file
            Data = new byte[0];
            Filename = null;
            // Data is non-null, so the output goes to a MemoryStream, and CloseOutputStream copies
            // it into Data.
            Stream wr = GetOutputStream();
            InBuilt.StreamToStream(FromStream, wr);
            CloseOutputStream();
        }
        public void Dispose() {
            // An output stream still open is closed with the file.
            if (TempStream != null) TempStream.Dispose();
            Filename = null;
            Data = null;
        }
        #region Object Creation ane Existance Static Route
        public static InMemoryFile Parse(string filename) {
            return new InMemoryFile(filename);
        }

        #endregion

        #region InMemoryfile Partial Members
        /// <summary>
        /// Returns the absolute path to the file
        /// </summary>
        public string Filename {
            get {
                if (_filename == null) return null;
                if (!_filename.StartsWith("\\\\") && !_filename.StartsWith("/")) {
                    // A path that is neither UNC, rooted at "/", nor drive-rooted (for example "C:\x"
                    // or "C:/x") is resolved against the current directory on each read, so the
                    // result changes if the working directory changes; one rooted at "\" stays on
                    // the current drive.
                    if (_filename.Length <= 3 || _filename.Substring(1, 2).Replace('/', '\\') != ":\\") {
                        return (_filename.StartsWith("\\") ? System.IO.Path.GetPathRoot(Directory.GetCurrentDirectory()).TrimEnd('\\', '/') : Directory.GetCurrentDirectory() + "\\") + _filename;
                    }
                }
                return _filename;

            }
            set {
                _filename = value;
                info = null;
                exeinfo = null;
            }
        }
        /// <summary>
        /// Returns only the filename for the provided object
        /// </summary>
        public string ShortFilename {
            get {
                if (_filename == null) return null;
                string ret = Filename;
                return ret.Substring(ret.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
            }
        }
        /// <summary>
        /// Returns only the path for the provided object
        /// </summary>
        public string Path {
            get {
                if (_filename == null) return null;
                string ret = Filename;
                return ret.Substring(0, ret.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            }
        }
        /// <summary>
        /// This returns just the extension from the end of the file
        /// </summary>
        public string Extension {
            get {
                if (_filename == null) return null;
                string ret = Filename;
                // A dot in a folder's name is no extension of the file's.
                int dotPosition = ret.LastIndexOf('.');
                if (dotPosition > ret.LastIndexOfAny(new char[] { '\\', '/' })) return ret.Substring(dotPosition + 1);
                else return "";
            }
        }
        /// <summary>
        /// Get the filename without the path and extension on the file
        /// </summary>
        public string FriendlyFilename {
            get {
                if (_filename == null) return null;
                string ret = Filename;
                ret = ret.Substring(ret.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                int dotPosition = ret.LastIndexOf('.');
                if (dotPosition > -1) ret = ret.Substring(0, dotPosition);
                return ret;
            }
        }

        // On Serializing
        [OnSerializing()]
        private void SetValuesOnSerializing(StreamingContext context) {
            // The cached FileInfo and FileVersionInfo are dropped before serializing; they are
            // rebuilt lazily after deserializing.
            info = null;
            exeinfo = null;
        }

        // Streams
        /// <summary>
        /// Loads the file way for reading
        /// </summary>
        public Stream GetInputStream() {
            // Held bytes take priority over the filename; when both are null, the result is null.
            if (Data != null) return new MemoryStream(Data);
            Stream ret;
            if (Filename != null) {
                try {
                    ret = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch {
                    // The retry allows the file to be open for writing by another process.
                    ret = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
            }
            else return null;
            return ret;
        }
        public Stream GetOutputStream() { return GetOutputStream(false); }
        /// <summary>
        /// Loads the file for writing
        /// </summary>
        /// <param name="append">If true the file will be appended to</param>
        public Stream GetOutputStream(bool Append) {
            if (Data != null) {
                // Appending writes into a copy of Data; the object sees the change only after
                // CloseOutputStream.
                if (Append) { TempStream = new MemoryStream(); TempStream.Write(Data, 0, Data.Length); }
                else TempStream = new MemoryStream();
                return TempStream;
            } else if (Filename != null) {
                TempStream = new FileStream(Filename, Append ? FileMode.Append : FileMode.Create, FileAccess.Write);
                return TempStream;
            }
            return null;
        }
        /// <summary>
        /// Only one output stream is tracked at a time, and opening a second replaces the first
        /// before it is closed.
        /// </summary>
        Stream TempStream;
        /// <summary>
        /// Close any File object opened streams for this file
        /// </summary>        
        public void CloseOutputStream() {
            TempStream.Flush();
            // For in-memory files, Data is replaced by the written bytes only at this point.
            if (Data != null) Data = ((MemoryStream)TempStream).ToArray();
            TempStream.Close();
            TempStream.Dispose();
            TempStream = null;
            info = null;
        }

        // Raw Filename
        public string GetRawFilename() { return _filename; }

        // Lazy Evaluated File Info        
        private FileInfo getInfo() {
            if (Filename == null) throw new NotSupportedException("File Information not available for files held entirely in memory, this can only be used when the InMemoryFile object is instantiated from a filename");
            // The cached info reflects the file as it was at first access. It is refreshed when
            // Filename is set or the output stream is closed.
            if (info == null) info = new FileInfo(Filename);
            return (FileInfo)info;
        }

        private FileVersionInfo getExeInfo() {
            if (Filename == null) throw new NotSupportedException("File Information not available for files held entirely in memory, this can only be used when the InMemoryFile object is instantiated from a filename");
            if (exeinfo == null) exeinfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Filename);
            return (FileVersionInfo)exeinfo;
        }

        /// <summary>
        /// The date the file was last written to
        /// </summary>
        public DateTime LastModifiedDate { get { return getInfo().LastWriteTime; } }
        /// <summary>
        /// Is the file read only
        /// </summary>
        public bool IsReadOnly { get { if (Data != null) return false; return getInfo().IsReadOnly; } }
        /// <summary>
        /// Display the creation date of the provided file
        /// </summary>
        public DateTime CreationDate { get { return getInfo().CreationTime; } }
        /// <summary>
        /// Version information for this file, if available
        /// </summary>
        public FileVersionInfo ExecutableInfo { get { return getExeInfo(); } }
        /// <summary>
        /// Size of this file in Bytes
        /// </summary>
        public long Size { get { if (Data != null) return Data.Length; return getInfo().Length; } }

        public override string ToString() { return GetRawFilename(); }

        int IComparable.CompareTo(object obj) {
            InMemoryFile o = (InMemoryFile)obj;
            // Ordering uses only the name without path or extension, so files in different folders
            // can compare equal.
            return string.Compare(FriendlyFilename, o.FriendlyFilename);
        }

        public byte[] ToBytes() {
            // This returns the held array itself, not a copy.
            if (Data != null) return Data;
            // Get the input stream
            Stream frmStream = GetInputStream();
            byte[] ret = new byte[frmStream.Length];
            // A single Read call may return fewer bytes than the length; the return value is not
            // checked.
            frmStream.Read(ret, 0, ret.Length);
            frmStream.Close();            
            return ret;

        }

        #endregion
    }
}

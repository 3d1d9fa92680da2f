/*
 * FTP helpers built on FtpWebRequest upload, download, list, delete, create and rename remote
 * entries addressed as an FTPConnection URI plus a path. Each reports success as a bool and leaves
 * the failure in the shared static LastError. The listing parser turns Unix-style LIST lines into
 * FtpFile records, and Delete uses it to empty folders first. Alongside sit numeric helpers
 * (maxima, size text, whole-degree rotation), LiveXml (a small XML tree read from and written to
 * XmlTextReader/XmlTextWriter), and MSAA, which wraps IAccessible to walk a window's accessibility
 * tree and address its elements by paths of names and positions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using WeeScript;
using System.Runtime.InteropServices;

namespace Automation
{
    /// <summary>
    /// Stateless apart from LastError; every call opens its own request with KeepAlive off, so no
    /// connection is reused between calls.
    /// </summary>
    public static class SimpleFTPAdapter
    {
        #region Fields

        /// <summary>
        /// Chunk size for copying the upload stream into the request stream.
        /// </summary>
        private const int BufferLength = 8192;
        /// <summary>
        /// Set to null at the start of each FTP call and to the exception or unexpected reply on
        /// failure; it is shared by all callers, and nested calls (Delete's recursion, recursive
        /// listings) overwrite it.
        /// </summary>
        public static Exception LastError;
        #endregion Fields


        /// <summary>
        /// Sends the bytes from the stream's current Position to its end, so the caller must
        /// position the stream first; the method closes the stream whether the copy succeeds or
        /// fails. True only when the server's final reply starts with code 226.
        /// </summary>
        public static bool UploadFile(Stream file, string RemoteLocationAndFilename, FTPConnection connection) {
            try {
                LastError = null;
                try {
                    // The remote path is appended directly to GetURI, which already ends in "/",
                    // so a path with a leading slash gives "//" in the URI.
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(connection.GetURI() + RemoteLocationAndFilename);
                    request.Credentials = new NetworkCredential(connection.Username, connection.Password);
                    // ContentLength is the whole stream length even when Position is not zero.
                    request.ContentLength = file.Length;
                    request.Method = WebRequestMethods.Ftp.UploadFile;
                    request.KeepAlive = false;
                    // Opening the request stream is what connects to the server; a failure here is
                    // caught by the outer handler and the stream is left open.
                    Stream requestStream = request.GetRequestStream();
                    byte[] buffer;
                    int bytesRead;
                    try {
                        buffer = new byte[BufferLength];

                        // Each pass moves at most BufferLength bytes; for a 20000-byte stream at
                        // position 0 that is 8192, 8192, then 3616.
                        while (file.Position < file.Length) {
                            bytesRead = BufferLength;

                            // Makes sure we don't go over the length of the file
                            if (file.Position + bytesRead > file.Length)
                                bytesRead = (int)(file.Length - file.Position);

                            // The count was clamped above, so the final chunk writes only the
                            // bytes left in the file.
                            file.Read(buffer, 0, bytesRead);
                            requestStream.Write(buffer, 0, bytesRead);
                        }
                    } catch (Exception ex) {
                        // The caller's stream and the request stream are closed on a copy failure
                        // too; close errors are ignored so the copy exception stays in LastError.
                        LastError = ex;
                        try {
                            file.Close();
                            requestStream.Close();
                        } catch { }
                        return false;
                    }

                    // The request stream must be closed before GetResponse, since closing it ends
                    // the upload and lets the server send its final reply.
                    file.Close();
                    file.Dispose();

                    requestStream.Close();
                    requestStream.Dispose();

                    // The status description is read and the response closed before it is checked,
                    // so nothing stays open on either return path.
                    FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                    String rspMessage = response.StatusDescription;
                    response.Close();
                    // The reply code is the text before the first space, e.g. "226 Transfer
                    // complete" gives "226".
                    if (rspMessage.Split(' ')[0] == "226") {
                        return true;
                    } else {
                        LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                        return false;
                    }

                } catch (Exception ex) {
                    LastError = ex;
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }

        
        /// <summary>
        /// Shortcut that takes the path and server from an FtpFile already produced by a listing.
        /// </summary>
        public static bool DownloadFile(ref InMemoryFile ToFile, FtpFile FromFile) {
            return DownloadFile(ref ToFile, FromFile.Location, FromFile.OnServer);
        }
        /// <summary>
        /// Fills ToFile with the remote file's bytes through its output stream, which is closed
        /// afterwards; replies 226 or 150 count as success.
        /// </summary>
        public static bool DownloadFile(ref InMemoryFile ToFile, String RemoteLocationAndFilename, FTPConnection connection) {
            try {
                LastError = null;
                try {
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(connection.GetURI() + RemoteLocationAndFilename);
                    request.Credentials = new NetworkCredential(connection.Username, connection.Password);
                    // Passive mode: the client opens the data connection, as GetDirectoryListing
                    // also does.
                    request.UsePassive = true;
                    request.Method = WebRequestMethods.Ftp.DownloadFile;
                    request.KeepAlive = false;
                    FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                    // Taken before the body is read, so at this point it is usually the "150"
                    // opening reply; that is why 150 is also accepted below.
                    String rspMessage = response.StatusDescription;

                    Stream responseStream = response.GetResponseStream();

                    // The expected length comes from the response's ContentLength and is passed to
                    // InBuilt.StreamToStream along with ToFile's output stream.
                    InBuilt.StreamToStream(responseStream, ToFile.GetOutputStream(), response.ContentLength);
                    ToFile.CloseOutputStream();

                    responseStream.Close();
                    response.Close();
                    // Split(' ')[0] isolates the code, so "150 Opening BINARY mode data
                    // connection" yields "150".
                    if (rspMessage.Split(' ')[0] == "226" || rspMessage.Split(' ')[0] == "150") {
                        return true;
                    } else {
                        response.Close();
                        LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                        return false;
                    }

                } catch (Exception ex) {
                    LastError = ex;
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }
        

        /// <summary>Lists the contents of a folder located on the FTP server and filters it.</summary>
        /// <param name="Contents">List of folders/files inside the given directory location.</param>
        /// <param name="RemoteLocation">The folder on the server to scan for contents.</param>
        /// <param name="connection">The server to access.</param>
        /// <param name="Recursive">Should the directory be scanned recursively?</param>
        /// <returns>true if command executed and the response is a success code.</returns>
        public static bool GetDirectoryListing(ref List<FtpFile> Contents, String RemoteLocation, FTPConnection connection, Boolean Recursive) {
            // Lists files and folders alike; see the five-argument overload for parsing and
            // filtering.
            return GetDirectoryListing(ref Contents, RemoteLocation, connection, Recursive, FtpListOption.FilesAndFolders);
        }

        /// <summary>Lists the contents of a folder located on the FTP server and filters it.</summary>
        /// <param name="Contents">List of folders/files inside the given directory location.</param>
        /// <param name="RemoteLocation">The folder on the server to scan for contents.</param>
        /// <param name="connection">The server to access.</param>
        /// <param name="Recursive">Should the directory be scanned recursively?</param>
        /// <returns>true if command executed and the response is a success code.</returns>
        public static bool GetDirectoryListing(ref List<FtpFile> Contents, String RemoteLocation, FTPConnection connection, Boolean Recursive, FtpListOption Option) {
            // Appends to Contents without clearing it, so the list must already exist and
            // recursive calls add to the same list. Success needs reply 150; the text is parsed as
            // Unix-style LIST lines (permissions, links, owner, group, size, month, day, time or
            // year, name).
            try {
                LastError = null;
                try {
                    // ListDirectoryDetails sends LIST, whose lines carry permissions and dates; a
                    // bare name list would give nothing for IsFolder to read.
                    FtpWebRequest listRequest = (FtpWebRequest)WebRequest.Create(connection.GetURI() + RemoteLocation);
                    listRequest.Credentials = new NetworkCredential(connection.Username, connection.Password);
                    listRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                    listRequest.KeepAlive = false;
                    listRequest.UsePassive = true;
                    FtpWebResponse response = (FtpWebResponse)listRequest.GetResponse();
                    String rspMessage = response.StatusDescription;

                    Stream responseStream = response.GetResponseStream();
                    StreamReader streamReader = new StreamReader(responseStream);

                    // The whole listing is read into memory before the response is closed and
                    // before any line is parsed.
                    String directoryRaw = streamReader.ReadToEnd();
                    streamReader.Close();
                    streamReader.Dispose();
                    response.Close();

                    // A listing reply is accepted only as 150; any other reply, including 226,
                    // counts as failure and is stored in LastError.
                    if (rspMessage.Split(' ')[0] == "150") {
                        List<FtpFile> found = new List<FtpFile>();
                        // Carriage returns are dropped so both "\r\n" and "\n" line endings split
                        // into the same lines.
                        String[] lines = directoryRaw.Replace("\r", "").Split('\n');
                        foreach (String l in lines) {
                            // Blank lines and the "total N" summary line that some servers print
                            // first carry no entry.
                            if (l.Length > 0 && !l.StartsWith("total")) {

                                // Columns are aligned with space runs; a run of up to ten spaces
                                // collapses to one, but eleven spaces end as two, leaving an empty
                                // token that shifts later fields right by one.
                                String[] mLine = l.Replace("   ", " ").Replace("  ", " ").Replace("  ", " ").Split(' ');
                                // Takes the tail after the last double space, or the whole line
                                // where there is none; the name is taken from here when the token
                                // list is too short to hold it.
                                String[] large = l.Substring(Math.Max(0, l.LastIndexOf("  "))).Split(' ');

                                // Each entry keeps the connection so Delete and DownloadFile can
                                // reach the same server from the FtpFile alone.
                                FtpFile f = new FtpFile();
                                f.OnServer = connection;
                                f.Permissions = mLine[0];

                                // Index of the first name token after the eight fixed fields (0 to
                                // 7); becomes 9 when an empty token pushed the date one place
                                // right.
                                Int32 offset = 8;
                                // Recent entries show "Mon DD HH:MM" without a year, so a colon in
                                // field 7 means the current year is assumed.
                                if (mLine[7].Contains(":")) {
                                    // time but no year: Can only be this year
                                    String[] time = mLine[7].Split(':');
                                    // For "Jan 5 12:30" this parses "Jan 5" plus the current year,
                                    // then adds 12 hours and 30 minutes.
                                    f.LastModifiedDate = DateTime.Parse(mLine[5] + " " + mLine[6] + " " + DateTime.Now.Year);
                                    f.LastModifiedDate = f.LastModifiedDate.AddHours(Int32.Parse(time[0])).AddMinutes(Int32.Parse(time[1]));
                                } else if (mLine.Length > 9 && mLine[8].Contains(":")) {
                                    // double spaces
                                    String[] time = mLine[8].Split(':');
                                    f.LastModifiedDate = DateTime.Parse(mLine[6] + " " + mLine[7] + " " + DateTime.Now.Year);
                                    f.LastModifiedDate = f.LastModifiedDate.AddHours(Int32.Parse(time[0])).AddMinutes(Int32.Parse(time[1]));
                                    offset = 9;
                                } else {
                                    // has year - so will be older than a year
                                    f.LastModifiedDate = DateTime.Parse(mLine[5] + " " + mLine[6] + " " + mLine[7]);
                                }

                                // A no-year date more than a day ahead of now must be from last
                                // year, e.g. a "Dec 30" entry listed in January.
                                if (f.LastModifiedDate.AddDays(-1) > DateTime.Now) { // will have been created last year
                                    f.LastModifiedDate = f.LastModifiedDate.AddYears(-1);
                                }

                                // Default name is the last token of the tail; this is used when
                                // exactly one token follows the date, because offset then equals
                                // mLine.Length - 1.
                                String fileName = large[large.Length - 1];
                                Int32 moreSpaces = 0;
                                // With several tokens after the date, they are re-joined with
                                // single spaces, and moreSpaces counts the joins.
                                if (offset < mLine.Length - 1) {
                                    fileName = mLine[offset];
                                    for (int i = offset + 1; i < mLine.Length; i++) {
                                        fileName += " " + mLine[i];
                                        moreSpaces++;
                                    }
                                }

                                // Builds the full path under RemoteLocation, adding a slash only
                                // when it lacks one, so Location can be listed or deleted again.
                                fileName = RemoteLocation + (RemoteLocation.EndsWith("/") ? "" : "/") + fileName;

                                // When the tail after the last double space has more than seven
                                // plus moreSpaces tokens, tokens from its second-to-last down to
                                // index 6 are inserted, one at a time, in front of the last path
                                // segment.
                                if (large.Length > 7 + moreSpaces) { // has spaces
                                    for (int ia = large.Length - 2; ia > 5; ia--) {
                                        int lastslash = fileName.LastIndexOf("/");
                                        fileName = fileName.Substring(0, lastslash + 1) + large[ia] + " " + fileName.Substring(lastslash + 1);
                                    }
                                }
                                f.Location = fileName;
                                // Folders are collected whatever Option says, so a files-only
                                // listing can still descend into subfolders.
                                if (f.IsFolder) {
                                    found.Add(f);
                                }
                                // Option filters only what lands in Contents: Files keeps
                                // non-folders, Folders keeps folders, FilesAndFolders keeps every
                                // entry.
                                if (Option == FtpListOption.FilesAndFolders || (Option == FtpListOption.Files && !f.IsFolder) || (Option == FtpListOption.Folders && f.IsFolder)) {
                                    Contents.Add(f);
                                }
                            }
                        }
                        // Depth-first through each folder found at this level, passing the same
                        // Option and list; each nested call resets LastError.
                        if (Recursive) {
                            foreach (FtpFile f2 in found) {
                                GetDirectoryListing(ref Contents, f2.Location, connection, true, Option);
                            }
                        }
                        found.Clear();

                        return true;
                    } else {
                        response.Close();
                        LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                        return false;
                    }
                } catch (Exception ex) {
                    LastError = ex;
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }

        /// <summary>Deletes an entry on the FTP server (ability to delete folders is based on the server).</summary>
        /// <param name="item">The file or folder to delete from the server.</param>
        /// <returns>true if command executed and the response is a success code.</returns>
        public static bool Delete(FtpFile item) {
            // Deletes a file, or empties a folder and then removes it. True only on reply 250 for
            // this item; replies for the items inside do not change the result.
            LastError = null;
            try {

                // Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(item.OnServer.GetURI() + item.Location);
                request.Credentials = new NetworkCredential(item.OnServer.Username, item.OnServer.Password);
                // Folder-ness comes from the listing's permission string, so an FtpFile built with
                // the default constructor must have Permissions set first.
                if (item.IsFolder) {
                    // folders must be deleted last
                    List<FtpFile> subitems = new List<FtpFile>();
                    // A non-recursive listing is enough, because each Delete call on a subfolder
                    // empties that subfolder itself before removing it.
                    GetDirectoryListing(ref subitems, item.Location, item.OnServer, false);
                    foreach (FtpFile subitem in subitems) {
                        Delete(subitem);
                    }
                    subitems.Clear();
                    // The request was created before the recursion but is only sent below, after
                    // the folder's contents are gone.
                    request.Method = WebRequestMethods.Ftp.RemoveDirectory;
                } else {
                    request.Method = WebRequestMethods.Ftp.DeleteFile;
                }
                request.KeepAlive = false;

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                String rspMessage = response.StatusDescription;
                response.Close();

                // 250 (requested action completed) is the only success code for delete and rename;
                // mkdir answers 257 (pathname created).
                if (rspMessage.Split(' ')[0] == "250") {
                    return true;
                } else {
                    LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }

        /// <summary>Create a new folder on a remote FTP server.</summary>
        /// <param name="RemoteLocation">The folder to create on the server.</param>
        /// <param name="connection">The server to create the folder on.</param>
        /// <returns>true if command executed and the response is a success code.</returns>
        public static bool CreateDirectory(String RemoteLocation, FTPConnection connection) {
            // Collapses doubled slashes, such as those from joining "a/" and "/b"; each "//" is
            // replaced once, so "///" becomes "//".
            RemoteLocation = RemoteLocation.Replace("//", "/");
            LastError = null;
            try {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(connection.GetURI() + RemoteLocation);
                request.Credentials = new NetworkCredential(connection.Username, connection.Password);
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.KeepAlive = false;
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                String rspMessage = response.StatusDescription;
                response.Close();
                // Only reply 257 (pathname created) counts as success; an existing folder yields a
                // different reply and returns false.
                if (rspMessage.Split(' ')[0] == "257") {
                    return true;
                } else {
                    LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }

        /// <summary>Renames an entry on the FTP server (will move entire folders).</summary>
        /// <param name="RemoteLocation">The file or folder to rename.</param>
        /// <param name="connection">The server the file or folder resides on.</param>
        /// <param name="NewName">The new name of the file or folder.</param>
        /// <returns>true if command executed and the response is a success code.</returns>
        public static bool Rename(String RemoteLocation, FTPConnection connection, String NewName) {
            // Same slash collapsing as CreateDirectory, applied only to the source path and not to
            // NewName.
            RemoteLocation = RemoteLocation.Replace("//", "/");
            LastError = null;
            try {
                // Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(connection.GetURI() + RemoteLocation);
                request.Credentials = new NetworkCredential(connection.Username, connection.Password);
                request.Method = WebRequestMethods.Ftp.Rename;
                // NewName is sent as given; the server resolves it, so a path can move the entry
                // into another folder.
                request.RenameTo = NewName;
                request.KeepAlive = false;
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                String rspMessage = response.StatusDescription;
                response.Close();
                if (rspMessage.Split(' ')[0] == "250") {
                    return true;
                } else {
                    LastError = new Exception("FTP Server Gave Response: " + rspMessage);
                    return false;
                }
            } catch (Exception ex) {
                LastError = ex;
                return false;
            }
        }
    }

    /// <summary>
    /// Serializable value type holding a server's address and login; Username and Password are sent
    /// as NetworkCredential on each request.
    /// </summary>
    [Serializable]
    public struct FTPConnection
    {
        public String IP;
        public Int32 Port;
        public String Username;
        public String Password;

        public String GetURI()
        {
            return "ftp://" + IP + (Port != 21 ? ":" + Port.ToString() : "") + "/";
        }
    }
    /// <summary>
    /// One listing entry; the listing parser fills Permissions and LastModifiedDate, while the
    /// three-argument constructor sets only enough for IsFolder.
    /// </summary>
    [Serializable]
    public class FtpFile
    {
        public FTPConnection OnServer { get; set; }
        /// <summary>
        /// True when the permission string starts with "d"; reading it while Permissions is null
        /// throws.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return Permissions.StartsWith("d");
            }
        }
        public String Location { get; set; }
        /// <summary>
        /// Text after the last slash of Location, e.g. "pub/docs/a b.txt" gives "a b.txt"; a path
        /// ending in "/" gives an empty string.
        /// </summary>
        public String Name
        {
            get
            {
                if (Location.Contains("/"))
                    return Location.Substring(Location.LastIndexOf("/") + 1);
                else
                    return Location;
            }
        }
        public DateTime LastModifiedDate { get; set; }
        public String Permissions { get; set; }

        public FtpFile()
        {
        }
        /// <summary>
        /// Uses the one-letter permission strings "d" or "-", which IsFolder reads the same way as
        /// full listing permissions.
        /// </summary>
        public FtpFile(FTPConnection server, String location, Boolean isFolder)
        {
            OnServer = server;
            Location = location;
            if (isFolder)
                Permissions = "d";
            else
                Permissions = "-";
        }
        public override string ToString()
        {
            return Location;
        }
    }
    /// <summary>
    /// Plain value holder; the constructor takes left, top, right, bottom in that order, unlike the
    /// order of the properties.
    /// </summary>
    public struct Margins
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        /// <summary>
        /// The this() call initialises the struct so its auto-properties can be assigned in the
        /// constructor.
        /// </summary>
        public Margins(int left, int top, int right, int bottom)
            : this()
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }
    /// <summary>
    /// Numeric helpers; the sine and cosine tables are filled on first use of Rotate.
    /// </summary>
    public static class Calc
    {
        /// <summary>
        /// 360 entries, one per whole degree, filled together with _Cos by _precalc.
        /// </summary>
        private static double[] _Sin = null;
        private static double[] _Cos = null;

        public static int UseLargest(int i1, int i2)
        {
            if (i1 > i2)
                return i1;
            return i2;
        }
        public static float UseLargest(float i1, float i2)
        {
            if (i1 > i2)
                return i1;
            return i2;
        }
        /// <summary>
        /// The array must have at least one element, since f[0] is read before the loop; the same
        /// holds for the int overload.
        /// </summary>
        public static float UseLargest(float[] f)
        {
            float l = f[0];
            for (int j = 1; j < f.Length; j++)
            {
                if (f[j] > l)
                    l = f[j];
            }
            return l;
        }
        public static int UseLargest(int[] n)
        {
            int l = n[0];
            for (int j = 1; j < n.Length; j++)
            {
                if (n[j] > l)
                    l = n[j];
            }
            return l;
        }
        public static int UseSmallest(int i1, int i2)
        {
            if (i1 < i2)
                return i1;
            return i2;
        }
        /// <summary>
        /// Converts to double so both overloads share the same thresholds.
        /// </summary>
        public static string FilesizeToString(int bytes)
        {
            return Automation.Calc.FilesizeToString((double)bytes);
        }
        /// <summary>
        /// Units are powers of 1024 with two decimals: 1536 gives "1.50 KB" and 3221225472 gives
        /// "3.00 GB". The GB test uses &gt;=, but the MB and KB tests use &gt;, so exactly 1048576
        /// gives "1024.00 KB" and exactly 1024 gives "1024 Bytes".
        /// </summary>
        public static string FilesizeToString(double bytes)
        {
            if (bytes >= 1024 * 1024 * 1024)
            {
                double d = bytes / (1024 * 1024 * 1024);
                return d.ToString("0.00") + " GB";
            }
            // 1024 * 1024 * 1024 is 1073741824, which still fits in an int, so these constants do
            // not overflow.
            if (bytes > 1024 * 1024)
            {
                double d = bytes / (1024 * 1024);
                return d.ToString("0.00") + " MB";
            }
            else
            {
                if (bytes > 1024)
                    return (bytes / 1024.0).ToString("0.00") + " KB";
                else
                    return (bytes.ToString()) + " Bytes";
            }
        }
        private static double degree2radian(int Angle)
        {
            return (Angle / 180.0) * Math.PI;
        }
        /// <summary>
        /// Fills both tables once; _Sin being null is the only signal that the work is still to do.
        /// </summary>
        private static void _precalc()
        {
            if (_Sin == null)
            {
                _Sin = new double[360];
                _Cos = new double[360];
                for (int i = 0; i < 360; i++)
                {
                    _Sin[i] = Math.Sin(degree2radian(i));
                    _Cos[i] = Math.Cos(degree2radian(i));
                }
            }
        }
        /// <summary>
        /// Float wrapper around the double version, which does the table lookup.
        /// </summary>
        public static float[] Rotate(float X, float Y, int Angle)
        {
            double[] d = Rotate((double)X, (double)Y, Angle);
            return new float[] { (float)d[0], (float)d[1] };
        }
        /// <summary>
        /// Rotates the point about the origin by Angle whole degrees, counter-clockwise in standard
        /// math axes. Angle must be 0 to 359 because it indexes the tables directly. Example: (1,
        /// 0) at 90 gives x about 0 and y = 1.
        /// </summary>
        public static double[] Rotate(double X, double Y, int Angle)
        {
            _precalc();
            double Cos = _Cos[Angle];
            double Sin = _Sin[Angle];
            // Standard 2D rotation: x' = cos·x − sin·y, y' = sin·x + cos·y.
            double x = (Cos * X) - (Sin * Y);
            double y = (Sin * X) + (Cos * Y);
            return new double[] { x, y };
        }
    }

    /// <summary>
    /// A mutable XML element tree: each node has a tag, attributes, child nodes and one text value.
    /// It is built by reading an element from a reader and written back with the Save overloads.
    /// </summary>
    public class LiveXml
    {
        public string Tag
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
        /// <summary>
        /// Keys are compared case-sensitively, unlike tag lookups in GetChild and FindChild.
        /// </summary>
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public List<LiveXml> SubItems = new List<LiveXml>();
        public LiveXml(string tag)
        {
            Tag = tag;
        }
        /// <summary>
        /// Reads the element the reader is on, or the next one, and leaves the reader after that
        /// element's end tag.
        /// </summary>
        public LiveXml(System.Xml.XmlTextReader reader)
        {
            Read(reader);
        }
        /// <summary>
        /// Reads only the first element of the stream, with its subtree, and closes the reader.
        /// </summary>
        public LiveXml(System.IO.Stream io)
        {
            System.Xml.XmlTextReader xmlrd = new System.Xml.XmlTextReader(io);
            // With no resolver, external DTDs and entities are not fetched while reading.
            xmlrd.XmlResolver = null;
            Read(xmlrd);
            xmlrd.Close();
        }
        /// <summary>
        /// Case-insensitive match on direct children only; returns the first match or null.
        /// </summary>
        public LiveXml GetChild(string tag)
        {
            string tg = tag.ToLower();
            foreach (LiveXml child in SubItems)
            {
                if (child.Tag.ToLower() == tg)
                    return child;
            }
            return null;
        }
        /// <summary>
        /// Searches two levels: all direct children first, then each child's children in order.
        /// Deeper descendants are not searched.
        /// </summary>
        public LiveXml FindChild(string tag)
        {
            string tg = tag.ToLower();
            foreach (LiveXml child in SubItems)
            {
                if (child.Tag.ToLower() == tg)
                    return child;
            }
            foreach (LiveXml child in SubItems)
            {
                foreach (LiveXml schild in child.SubItems)
                {
                    if (schild.Tag.ToLower() == tg)
                        return schild;
                }
            }
            return null;
        }
        public LiveXml CreateChild(string tag)
        {
            LiveXml nx = new LiveXml(tag);
            SubItems.Add(nx);
            return nx;
        }
        /// <summary>
        /// Returns null both when the key is absent and when lookup finds nothing, since
        /// SetAttribute never stores a null value.
        /// </summary>
        public string GetAttribute(string field)
        {
            if (Attributes.ContainsKey(field))
                return Attributes[field];
            else
                return null;
        }
        /// <summary>
        /// A null value removes an existing key and adds no new one.
        /// </summary>
        public void SetAttribute(string field, string value)
        {
            if (Attributes.ContainsKey(field))
            {
                if (value == null)
                    DeleteAttribute(field);
                else
                    Attributes[field] = value;
            }
            else if (value != null)
                Attributes.Add(field, value);
        }
        public void DeleteAttribute(string field)
        {
            if (Attributes.ContainsKey(field))
                Attributes.Remove(field);
        }
        /// <summary>
        /// Recursive reader: each child element gets its own LiveXml, whose Read consumes input up
        /// to that child's end tag, so this loop resumes at the next sibling.
        /// </summary>
        private void Read(System.Xml.XmlTextReader xmlrdr)
        {
            // Empty-bodied loop that advances until the reader sits on an element; if none
            // remains, Read returns false and the node keeps whatever the reader shows.
            do { }
            while (xmlrdr.NodeType != System.Xml.XmlNodeType.Element && xmlrdr.Read());
            // Captured before attributes are visited, because MoveToAttribute moves the reader off
            // the element.
            bool IsEmpty = xmlrdr.IsEmptyElement;
            Tag = xmlrdr.Name;
            if (xmlrdr.HasAttributes)
            {
                for (int i = 0; i < xmlrdr.AttributeCount; i++)
                {
                    xmlrdr.MoveToAttribute(i);
                    // Add throws on a duplicate key, but XML parsing already rejects duplicate
                    // attribute names.
                    Attributes.Add(xmlrdr.Name, xmlrdr.Value);
                }
            }
            if (!IsEmpty)
            {
                while (xmlrdr.Read())
                {
                    // Each text or CDATA node replaces Value, so with text split around child
                    // elements only the last piece remains.
                    if (xmlrdr.NodeType == System.Xml.XmlNodeType.Element)
                        SubItems.Add(new LiveXml(xmlrdr));
                    else if (xmlrdr.NodeType == System.Xml.XmlNodeType.Text || xmlrdr.NodeType == System.Xml.XmlNodeType.CDATA)
                        Value = xmlrdr.Value;
                    else if (xmlrdr.NodeType == System.Xml.XmlNodeType.EndElement)
                        break;
                }
            }
        }
        /// <summary>
        /// Writes this node and its subtree recursively, passing false below so only the top call
        /// writes the document start and end. Value is written only when there are no SubItems, so
        /// text mixed with child elements is not saved.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter xmlwtr, bool WriteDocumentHeader)
        {
            if (WriteDocumentHeader)
                xmlwtr.WriteStartDocument();
            xmlwtr.WriteStartElement(Tag);
            foreach (string key in Attributes.Keys)
                xmlwtr.WriteAttributeString(key, Attributes[key]);
            if (SubItems.Count > 0)
            {
                foreach (LiveXml lx in SubItems)
                    lx.Save(xmlwtr, false);
            }
            else
            {
                if (Value != null && Value.Length > 0)
                    xmlwtr.WriteString(Value);
            }
            xmlwtr.WriteEndElement();
            if (WriteDocumentHeader)
                xmlwtr.WriteEndDocument();
            xmlwtr.Flush();
        }
        /// <summary>
        /// Wraps the stream in a StreamWriter; with close false the writer is left open, and the
        /// output has already reached it through the flush in the XmlTextWriter overload.
        /// </summary>
        public void Save(System.IO.Stream io, bool WriteDocumentHeader, bool close)
        {
            StreamWriter sw = new StreamWriter(io);
            Save(sw, WriteDocumentHeader, close);
            if (close)
            {
                sw.Close();
                sw.Dispose();
            }
        }
        /// <summary>
        /// Closing the XmlTextWriter also closes the TextWriter beneath it.
        /// </summary>
        public void Save(System.IO.TextWriter wtr, bool WriteDocumentHeader, bool close)
        {
            System.Xml.XmlTextWriter xmlwtr = new System.Xml.XmlTextWriter(wtr);
            Save(xmlwtr, WriteDocumentHeader);
            if (close)
                xmlwtr.Close();
        }
        /// <summary>
        /// Convenience form: writes the document header and closes the stream.
        /// </summary>
        public void Save(System.IO.Stream io)
        {
            Save(io, true, true);
        }
        public void Save(System.Xml.XmlTextWriter xmlwtr)
        {
            Save(xmlwtr, true);
        }
        public void Save(System.IO.TextWriter wtr)
        {
            Save(wtr, true, true);
        }
    }
    /// <summary>
    /// Wraps an accessibility object plus a child id; child id 0 means the object itself, while a
    /// positive id names a simple element that exists only through its parent.
    /// </summary>
    public class MSAA
    {
        #region Dll Imports
        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, UInt32 id, ref Guid iid, [In, Out, MarshalAs(UnmanagedType.IUnknown)] ref object ppvObject);
        [DllImport("oleacc.dll")]
        private static extern uint AccessibleChildren(Accessibility.IAccessible paccContainer, int iChildStart, int cChildren, [Out] object[] rgvarChildren, out int pcObtained);
        #endregion
        /// <summary>
        /// One result of GetTree: an element and the address that reaches it from the root, in the
        /// form FindChild(object[]) and AddressToString accept.
        /// </summary>
        public class AddressedMSAA
        {
            public MSAA Obj;
            public object[] Addr;
            public AddressedMSAA(MSAA obj, object[] address)
            {
                Obj = obj;
                Addr = address;
            }
        }

        /// <summary>
        /// Separates the steps of a text address, e.g. "3&gt;\"OK\"[2]".
        /// </summary>
        private const char pathSeparator = '>';

        private Accessibility.IAccessible iacc;
        /// <summary>
        /// Passed to every IAccessible call; 0 unless the element was made from a parent and a
        /// numeric child id in Caste.
        /// </summary>
        private int childID;

        /// <summary>
        /// A non-IAccessible object makes the cast throw; null survives the cast and is rejected by
        /// the explicit check.
        /// </summary>
        public MSAA(object obj)
        {
            iacc = (Accessibility.IAccessible)obj;
            if (iacc == null) throw new NullReferenceException("Null Object");
        }
        public MSAA(object obj, int childid)
        {
            iacc = (Accessibility.IAccessible)obj;
            childID = childid;
            if (iacc == null) throw new NullReferenceException("Null Object");
        }
        /// <summary>
        /// The text caption
        /// </summary>
        public string Name
        {
            // Every COM failure is turned into null, so null means either no name or an
            // unreachable element.
            get
            {
                try
                {
                    if (iacc == null) return null;
                    object c = iacc.get_accName(childID);
                    if (c == null) return null; else return c.ToString();
                }
                catch { return null; }
            }
            set
            {
                try { iacc.set_accName(childID, value); }
                catch { }
            }
        }
        /// <summary>
        /// A string containing the contents. Usually grayed out highlighted text.
        /// </summary>
        public string Value
        {
            get
            {
                try
                {
                    object c = iacc.get_accValue(childID);
                    if (c != null) return c.ToString(); else return null;
                }
                catch { return null; }
            }
            set
            {
                try { iacc.set_accValue(childID, value); }
                catch { }
            }
        }
        /// <summary>
        /// Wraps accParent as a whole object, so the parent of a simple element is its container.
        /// </summary>
        public MSAA GetParent()
        {
            return new MSAA(iacc.accParent);
        }
        /// <summary>
        /// Direct children only. COM errors yield an empty array, and entries Caste cannot resolve
        /// are skipped, so positions in the array can differ from the object's own child order.
        /// </summary>
        public MSAA[] GetChildren()
        {
            // An element reached by a child id has no children of its own in MSAA, so it returns
            // an empty array.
            if (childID > 0) return new MSAA[0]; // get children of a child? pfft!
            MSAA[] result;
            try
            {
                // The array is sized from accChildCount, and the count actually obtained is not
                // used; unfilled slots stay null and are skipped.
                object[] rawChildren = new object[iacc.accChildCount];
                int cnt = 0;
                // Fills the array with a mix of IAccessible objects and integer child ids.
                AccessibleChildren(iacc, 0, rawChildren.Length, rawChildren, out cnt);
                List<MSAA> obj = new List<MSAA>();
                foreach (object chi in rawChildren)
                {
                    if (chi != null)
                    {
                        MSAA c = Caste(iacc, chi);
                        if (c != null) obj.Add(c);
                    }
                }
                result = obj.ToArray();
            }
            catch { result = new MSAA[0]; }
            return result;
        }
        /// <summary>
        /// Depth-first, parent before its descendants, with no depth limit.
        /// </summary>
        public List<MSAA> GetAllChildren()
        {
            List<MSAA> chn = new List<MSAA>();
            _GetAllChildren(this, ref chn);
            return chn;
        }
        private void _GetAllChildren(MSAA obj, ref List<MSAA> lst)
        {
            MSAA[] children = obj.GetChildren();
            foreach (MSAA mo in children)
            {
                lst.Add(mo);
                _GetAllChildren(mo, ref lst);
            }
        }
        /// <summary>
        /// An integer entry is a child id: if the parent can hand out a full object for it, that
        /// object is wrapped; otherwise the id is kept against the parent. A null return means the
        /// lookup threw and the entry is dropped.
        /// </summary>
        private MSAA Caste(Accessibility.IAccessible parent, object child)
        {
            if (child is int)
            {
                try
                {
                    Accessibility.IAccessible accity = (Accessibility.IAccessible)iacc.get_accChild(child);
                    if (accity == null)
                        return new MSAA(parent, (int)child);
                    else
                        return new MSAA(accity);
                }
                catch { return null; }
            }
            return new MSAA((Accessibility.IAccessible)child);
        }

        public bool SetFocus()
        {
            try
            {
                // Asks for focus and selection for this element by its child id, 0 being the object
                // itself: 3 is take-focus (1) plus take-selection (2).
                iacc.accSelect(3, childID);
                
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// accLocation returns screen coordinates; the child argument passed is null.
        /// </summary>
        public Rectangle GetBounds()
        {
            int left, top, width, height;
            object o = null;
            iacc.accLocation(out left, out top, out width, out height, o);
            return new Rectangle(left, top, width, height);
        }

        public MSAA FindChild(string name, bool casesensitive)
        {
            return FindChild(name, -1, casesensitive);
        }
        /// <summary>
        /// Index counts all children, including null slots. A name match at position index, or any
        /// match when index is -1, returns at once. Otherwise the last name match or the named
        /// child at position index is returned. Example: names OK, Cancel, OK with ("ok", 2)
        /// returns the third child; with index 5 it returns the third child as the last match.
        /// </summary>
        public MSAA FindChild(string name, int index, bool casesensitive)
        {
            if (!casesensitive) name = name.ToLower();
            MSAA[] children = GetChildren();
            int i = 0;
            MSAA result = null;
            foreach (MSAA comp in children)
            {
                if (comp != null)
                {
                    string cval = comp.Value;
                    string cname = comp.Name;
                    if (cname != null)
                    {
                        if (!casesensitive) cname = cname.ToString().ToLower();
                        // When casesensitive is false both sides were lowered, so the comparison
                        // ignores case.
                        if (cname == name)
                        {
                            if (index == -1 || index == i)
                            {
                                return comp;
                            }
                            else
                                result = comp;
                        }
                        else if (index == i)
                            result = comp;
                    }
                }
                // Advances for every slot, so index refers to the position in GetChildren's array.
                ++i;
            }
            return result;
        }
        /// <summary>
        /// A null value on a named element comes back as an empty string, so null is returned only
        /// when both Value and Name are null.
        /// </summary>
        public string FindValue(object[] Address)
        {
            MSAA tmp = FindChild(Address);
            if (tmp.Value == null && tmp.Name != null)
                return string.Empty;
            else
                return tmp.Value;
        }
        /// <summary>
        /// Walks the address one step at a time from this element: an int indexes GetChildren, a
        /// string finds the first child with that name ignoring case, and an object[] {name, index}
        /// calls the indexed FindChild. Returns null as soon as a step finds nothing.
        /// </summary>
        public MSAA FindChild(object[] Address)
        {
            MSAA handle = this;
            for (int i = 0; i < Address.Length; ++i)
            {
                object addr = Address[i];
                // An integer step past the end of the children returns null instead of throwing.
                if (addr is int)
                {
                    MSAA[] children = handle.GetChildren();
                    if (children.Length > (int)addr)
                        handle = children[(int)addr];
                    else
                        return null;
                }
                else if (addr is string)
                    handle = handle.FindChild((string)Address[i], false);
                else if (addr is object[])
                    handle = handle.FindChild((string)((object[])Address[i])[0], (int)((object[])Address[i])[1], false);

                if (handle == null)
                    return null;
            }
            return handle;
        }

        /// <summary>
        /// Depth-first search for elements whose Value contains the text (case-sensitive); each hit
        /// is paired with the address that reaches it.
        /// </summary>
        public List<KeyValuePair<string, object[]>> ScanForString(string value_contains)
        {
            List<KeyValuePair<string, object[]>> results = new List<KeyValuePair<string, object[]>>();
            ScanForString2(value_contains, new object[0], this, ref results);
            return results;
        }
        private void ScanForString2(string value_contains, object[] address, MSAA obj, ref List<KeyValuePair<string, object[]>> results)
        {
            // A call whose address already has more than 15 steps returns at once, so addresses
            // are at most 16 steps long.
            if (address.Length > 15)
                return;
            int curCount = -1;

            MSAA[] children = obj.GetChildren();
            foreach (MSAA child in children)
            {
                ++curCount;
                object[] addr = new object[address.Length + 1];
                address.CopyTo(addr, 0);
                // Named children get a {name, position} step and unnamed ones a bare position, so
                // FindChild can reach them again, by name first.
                if (child.Name != null && child.Name.Length > 0)
                    addr[addr.Length - 1] = new object[] { child.Name, curCount };
                else
                    addr[addr.Length - 1] = curCount;
                // Value is fetched anew on each access, so the stored text comes from a second COM
                // call.
                if (child.Value != null && child.Value.Contains(value_contains))
                    results.Add(new KeyValuePair<string, object[]>(child.Value, addr));
                ScanForString2(value_contains, addr, child, ref results);
            }
        }
        /// <summary>
        /// Every element down to depth 16, each with its address, in the same depth-first order as
        /// ScanForString.
        /// </summary>
        public List<AddressedMSAA> GetTree()
        {
            List<AddressedMSAA> results = new List<AddressedMSAA>();
            GetTree2(new object[0], this, ref results);
            return results;
        }
        private void GetTree2(object[] address, MSAA obj, ref List<AddressedMSAA> results)
        {
            if (address.Length > 15)
                return;
            int curCount = -1;

            MSAA[] children = obj.GetChildren();
            foreach (MSAA child in children)
            {
                ++curCount;
                object[] addr = new object[address.Length + 1];
                address.CopyTo(addr, 0);
                if (child.Name != null && child.Name.Length > 0)
                    addr[addr.Length - 1] = new object[] { child.Name, curCount };
                else
                    addr[addr.Length - 1] = curCount;

                results.Add(new AddressedMSAA(child, addr));
                GetTree2(addr, child, ref results);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Name; descends with no depth limit.
        /// </summary>
        public List<MSAA> ScanForObjectsWithName(string name)
        {
            List<MSAA> result = new List<MSAA>();
            _ScanForObjectsWithName(name, this, ref result);
            return result;
        }
        /// <summary>
        /// All direct children of a node are checked before any of them is searched, so matches
        /// under one parent appear together ahead of deeper ones.
        /// </summary>
        private void _ScanForObjectsWithName(string name, MSAA obj, ref List<MSAA> r)
        {
            MSAA[] children = obj.GetChildren();
            foreach (MSAA child in children)
            {
                if (child.Name != null && child.Name == name)
                    r.Add(child);
            }
            foreach (MSAA child in children)
                _ScanForObjectsWithName(name, child, ref r);
        }
        public List<MSAA> ScanForObjectsWithValue(string value)
        {
            List<MSAA> result = new List<MSAA>();
            _ScanForObjectsWithValue(value, this, ref result);
            return result;
        }
        private void _ScanForObjectsWithValue(string value, MSAA obj, ref List<MSAA> r)
        {
            MSAA[] children = obj.GetChildren();
            foreach (MSAA child in children)
            {
                if (child.Value != null && child.Value == value)
                    r.Add(child);
            }
            foreach (MSAA child in children)
                _ScanForObjectsWithValue(value, child, ref r);
        }
        /// <summary>
        /// Gets MSAA Accessible object from a HWND. (HWND can be determined using spy++)
        /// </summary>
        public static MSAA FromWindow(IntPtr hWnd)
        {
            return new MSAA(AccessibleObjectFromWindow2(hWnd));
        }

        /// <summary>
        /// Parses the text form written by AddressToString. A quoted step with brackets becomes
        /// {name, index}: "\"OK\"[2]" has '[' at 4, so the name is Substring(1, 2) = "OK" and the
        /// index is 2. Other quoted steps lose their first and last characters; unquoted steps
        /// become ints when they parse, else strings.
        /// </summary>
        public static object[] AddressFromString(string path)
        {
            string[] steps = path.Split(pathSeparator);
            object[] ret = new object[steps.Length];
            for (int i = 0; i < steps.Length; ++i)
            {
                string str = steps[i];
                if (str.StartsWith("\""))
                {
                    if (str.EndsWith("]"))
                    {
                        int pos = str.IndexOf("[");
                        // pos - 2 leaves out the opening quote and the closing quote just before
                        // '['.
                        string ss = str.Substring(1, pos - 2);
                        int ii = int.Parse(str.Substring(pos + 1, str.IndexOf("]") - pos - 1));
                        ret[i] = new object[] { ss, ii };
                    }
                    else
                        ret[i] = str.Substring(1, str.Length - 2);
                }
                else
                {
                    // Non-numeric unquoted text is kept as a name step.
                    try
                    {
                        ret[i] = int.Parse(str);
                    }
                    catch { ret[i] = str; }
                }
            }
            return ret;
        }
        /// <summary>
        /// Inverse of AddressFromString: ints as digits, names quoted, pairs as "\"name\"[i]",
        /// joined by '&gt;'. Example: {3, {"OK", 2}} gives "3&gt;\"OK\"[2]".
        /// </summary>
        public static string AddressToString(object[] path)
        {
            string result = "";
            foreach (object str in path)
            {
                result += pathSeparator;
                if (str is int)
                    result += str;
                else if (str is object[])
                {
                    string ss = (string)((object[])str)[0];
                    int ii = (int)((object[])str)[1];
                    result += "\"" + ss + "\"[" + ii + "]";
                }
                else
                {
                    string ss = (string)str;
                    result += "\"" + ss + "\"";
                }
            }
            // Each step added a leading separator; dropping the first one gives the joined text,
            // and an empty address gives an empty string.
            if (result.Length > 0)
                return result.Substring(1);
            else return string.Empty;
        }

        /// <summary>
        /// Asks for the window's client-area accessibility object with the first interface id and
        /// retries with the second if the call returns a non-zero result. If both fail, oAcc stays
        /// null and FromWindow's constructor throws.
        /// </summary>
        private static Accessibility.IAccessible AccessibleObjectFromWindow2(IntPtr hWnd)
        {
            UInt32 OBJID_CLIENT = 0xFFFFFFFC;
            Guid iid_default = new Guid("{618736E0-3C3D-11CF-810C-00AA00389B71}");
            Guid iid = new Guid("{00000000-0000-0000-C000-000000000046}");

            object oAcc = null;

            int s = AccessibleObjectFromWindow(hWnd, OBJID_CLIENT, ref iid_default, ref oAcc);
            if (s != 0)
            {
                s = AccessibleObjectFromWindow(hWnd, OBJID_CLIENT, ref iid, ref oAcc);
            }

            return (Accessibility.IAccessible)oAcc;
        }
    }
}

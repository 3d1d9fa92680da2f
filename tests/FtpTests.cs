/*
 * Makes one ordered round trip against a live FTP server whose root folder is also readable on
 * local disk, so uploads are checked by reading the file directly. Each run works in a randomly
 * named folder under pub. The steps build on one another: create, upload, list, rename, download,
 * check failures, then delete. SimpleFTPAdapter reports failure by returning false and keeping a
 * message in LastError, which the assert messages show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Automation;
using Xunit;

namespace Tests
{
    /// <summary>Runs against the vsftpd that tests/run starts (stubs/vsftpd) on FTP_PORT, serving FTP_ROOT.</summary>
    public class FtpTests
    {
        static readonly FTPConnection Server = new FTPConnection { IP = "127.0.0.1", Port = int.Parse(Environment.GetEnvironmentVariable("FTP_PORT") ?? "2121"), Username = "anonymous", Password = "test" };
        static readonly string Root = Environment.GetEnvironmentVariable("FTP_ROOT") ?? "/tmp/ftproot";

        /// <summary>
        /// Flattens a listing to sorted paths, with a trailing slash on folders, so the comparison
        /// ignores the server's listing order.
        /// </summary>
        static string Names(List<FtpFile> files)
        {
            return string.Join(",", files.Select(f => f.Location + (f.IsFolder ? "/" : "")).OrderBy(n => n));
        }

        [Fact]
        public void UploadListRenameDownloadAndDelete()
        {
            // A six-hex-character suffix keeps separate runs apart inside the shared pub folder.
            string top = "pub/t" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True(SimpleFTPAdapter.CreateDirectory(top, Server), "" + SimpleFTPAdapter.LastError);
            Assert.True(SimpleFTPAdapter.CreateDirectory(top + "/inner", Server));
            Assert.True(SimpleFTPAdapter.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes("first file")), top + "/a.txt", Server), "" + SimpleFTPAdapter.LastError);
            Assert.True(SimpleFTPAdapter.UploadFile(new MemoryStream(new byte[20000]), top + "/inner/big.bin", Server));
            Assert.Equal("first file", File.ReadAllText(Root + "/" + top + "/a.txt"));

            var all = new List<FtpFile>();
            Assert.True(SimpleFTPAdapter.GetDirectoryListing(ref all, top, Server, true), "" + SimpleFTPAdapter.LastError);
            // A recursive listing includes the inner folder itself as well as the files below it.
            Assert.Equal(top + "/a.txt," + top + "/inner/," + top + "/inner/big.bin", Names(all));
            Assert.Equal("big.bin", all.Single(f => f.Location.EndsWith("bin")).Name);
            Assert.Equal(DateTime.Now.Date, all[0].LastModifiedDate.Date);
            var files = new List<FtpFile>();
            // The Files option drops folders from a recursive listing, and Folders without
            // recursion returns only the direct subfolder.
            SimpleFTPAdapter.GetDirectoryListing(ref files, top, Server, true, FtpListOption.Files);
            Assert.Equal(top + "/a.txt," + top + "/inner/big.bin", Names(files));
            var folders = new List<FtpFile>();
            SimpleFTPAdapter.GetDirectoryListing(ref folders, top, Server, false, FtpListOption.Folders);
            Assert.Equal(top + "/inner/", Names(folders));

            Assert.True(SimpleFTPAdapter.Rename(top + "/a.txt", Server, "b.txt"), "" + SimpleFTPAdapter.LastError);
            var local = new InMemoryFile(new byte[0]);
            Assert.True(SimpleFTPAdapter.DownloadFile(ref local, top + "/b.txt", Server), "" + SimpleFTPAdapter.LastError);
            Assert.Equal("first file", Encoding.UTF8.GetString(local.ToBytes()));
            var big = new InMemoryFile(new byte[0]);
            // A listed FtpFile carries its own connection, so it downloads without passing Server.
            Assert.True(SimpleFTPAdapter.DownloadFile(ref big, files.Single(f => f.Name == "big.bin")));
            Assert.Equal(20000, big.Size);

            // Failures return false rather than throwing, and leave LastError set.
            Assert.False(SimpleFTPAdapter.DownloadFile(ref local, top + "/missing.txt", Server));
            Assert.NotNull(SimpleFTPAdapter.LastError);
            Assert.False(SimpleFTPAdapter.Delete(new FtpFile(Server, top + "/missing.txt", false)));
            Assert.NotNull(SimpleFTPAdapter.LastError);

            Assert.True(SimpleFTPAdapter.Delete(new FtpFile(Server, top + "/b.txt", false)), "" + SimpleFTPAdapter.LastError);
            // Deleting the top folder must also remove inner and big.bin, which were never deleted
            // one by one.
            Assert.True(SimpleFTPAdapter.Delete(new FtpFile(Server, top, true)), "" + SimpleFTPAdapter.LastError);
            Assert.False(Directory.Exists(Root + "/" + top));
        }
    }
}

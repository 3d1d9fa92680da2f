/*
 * Checks that InBuilt.DOS_Execute returns command output, both directly and from a script. It also
 * checks that the command stops at a timeout and that InBuilt.Rename keeps a file in its folder.
 * Commands use POSIX shell syntax and run through the CMD program on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using Automation;
using Xunit;

namespace Tests
{
    /// <summary>Runs through stubs/CMD, which tests/run puts on PATH.</summary>
    public class ShellTests
    {
        [Fact]
        public void DosExecuteReturnsOutputEveryTime()
        {
            // Ten calls in a row must each return their own output.
            for (int i = 0; i < 10; i++)
                Assert.Equal("hello " + i, InBuilt.DOS_Execute("echo hello " + i).Trim());
            var s = Packer.Run("#main=\r\nvar listed = InBuilt.DOS_Execute(\"echo from script\")\r\n");
            Assert.Equal("from script", ((string)s.GetVariable("listed")).Trim());

            // The folder name contains a space, to check that quoted paths and a pipe pass through
            // intact.
            string folder = "sp " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/my file.txt", "spaced");
            Assert.Equal("SPACED", InBuilt.DOS_Execute("cat \"" + folder + "/my file.txt\" | tr a-z A-Z").Trim());
        }

        [Fact]
        public void DosExecuteHonoursATimeout()
        {
            var watch = Stopwatch.StartNew();
            // With a one-second limit, only output printed before the limit is returned, and the
            // call ends well before the four-second sleep.
            string output = InBuilt.DOS_Execute("echo early; sleep 4; echo late", 1);
            Assert.Equal("early", output.Trim());
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 3);
        }

        [Fact]
        public void RenameWithinItsFolder()
        {
            string folder = "ren" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/old.txt", "x");
            // The new name is bare, so the file stays in its original folder.
            InBuilt.Rename(folder + "/old.txt", "new.txt");
            Assert.True(File.Exists(folder + "/new.txt"));
            Assert.False(File.Exists(folder + "/old.txt"));
            // A missing source file raises a plain Exception with a readable message.
            var ex = Assert.Throws<Exception>(() => InBuilt.Rename(folder + "/gone.txt", "other.txt"));
            Assert.Contains("cannot find the file", ex.Message);
        }
    }
}

/*
 * Drives script subroutines, WeeThread and packaging through executables built by Packer. In each
 * script string "#name=" starts a routine with its parameters and "\r\n" separates lines.
 * Packer.Run executes #main and returns the interpreter, so tests read its variables afterwards.
 * The tests cover shared and isolated sub runs and return values read once, App.Exit, and threaded
 * subs with waits, a concurrency cap and exception modes. They also cover thread-safe stores,
 * embedded resources and libraries, and saving and reloading packages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Automation;
using Automation_Internals;
using Drabevan.Reflection;
using Xunit;

namespace Tests
{
    public class SubroutineTests
    {
        /// <summary>
        /// Adds its two arguments into shared and copies secret into seen only if such a variable
        /// is visible. It hands back sum and seen through App.ReturnSub, using two lists whose
        /// positions pair names with values.
        /// </summary>
        const string Adder = "#adder=int a,int b\r\nshared = a + b\r\nvar seen = \"none\"\r\nexists(\"secret\") {\r\nseen = secret\r\n}\r\nvar names = new List<string>()\r\nnames.Add(\"sum\")\r\nnames.Add(\"seen\")\r\nvar vals = new List<object>()\r\nvals.Add(a + b)\r\nvals.Add(seen)\r\nApp.ReturnSub(names, vals)\r\n";

        [Fact]
        public void SharedAndIsolatedSubsReturnValuesOnce()
        {
            // Main runs adder with false and then with true on 5 and 6, giving 5 + 6 = 11. It also
            // calls the InBuilt equivalents and returns an extra value by hand.
            var s = Packer.Run("#main=\r\nvar shared = 0\r\nvar secret = \"main's\"\r\nvar p = new List<object>()\r\np.Add(5)\r\np.Add(6)\r\n" +
                "App.RunSub(\"adder\", p.ToArray(), false)\r\nvar fromShared = shared\r\nvar seenShared = App.GetReturnValue(\"seen\")\r\nvar sumShared = App.GetReturnValue(\"sum\")\r\n" +
                "shared = 0\r\nApp.RunSub(\"adder\", p.ToArray(), true)\r\nvar afterIsolated = shared\r\nvar seenIsolated = App.GetReturnValue(\"seen\")\r\n" +
                "InBuilt.SubRoutine_Execute(\"adder\", p.ToArray(), true)\r\nvar sumInBuilt = InBuilt.SubRoutine_GetReturn(\"sum\")\r\n" +
                "var rn = new List<string>()\r\nrn.Add(\"extra\")\r\nvar rv = new List<object>()\r\nrv.Add(7)\r\nInBuilt.SubRoutine_Return(rn, rv)\r\nvar extra = App.GetReturnValue(\"extra\")\r\nvar id = App.id\r\n" + Adder);
            Assert.Equal(11, s.GetVariable("fromShared"));
            Assert.Equal("main's", s.GetVariable("seenShared"));
            Assert.Equal(11, s.GetVariable("sumShared"));
            // The isolated run's write to shared stays out of main, so shared remains 0, and
            // secret is not visible there, so seen stays "none".
            Assert.Equal(0, s.GetVariable("afterIsolated"));
            Assert.Equal("none", s.GetVariable("seenIsolated"));
            Assert.Equal(11, s.GetVariable("sumInBuilt"));
            Assert.Equal(7, s.GetVariable("extra"));
            // App.id inside the script equals the running instance's ID.
            Assert.Equal(VirtualExecutable.Instance.InstanceID, s.GetVariable("id"));

            var exe = VirtualExecutable.Instance;
            // One "sum" value is still held after the script ends. The host can read it once, and
            // a second read throws, so each returned value is taken only once.
            Assert.Equal(11, exe.GetReturnValue("sum"));
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => exe.GetReturnValue("sum"));
            Assert.Contains("No return value called \"sum\"", ex.Message);
        }

        [Fact]
        public void ExitStopsARunningLoop()
        {
            // App.Exit ends the loop when n reaches 3, and the line after the loop still runs and
            // sees IsExiting as true.
            var s = Packer.Run("#main=\r\nvar n = 0\r\nwhile(true) {\r\nn++\r\nif(n == 3) {\r\nApp.Exit()\r\n}\r\n}\r\nvar exiting = App.IsExiting\r\n");
            Assert.Equal(3, s.GetVariable("n"));
            Assert.Equal(true, s.GetVariable("exiting"));
        }

        /// <summary>
        /// Sleeps wait milliseconds, returns x * x as "sq" and then raises the shared "done"
        /// counter by one.
        /// </summary>
        const string Square = "#square=int x,int wait\r\nScript.Sleep(wait)\r\nvar names = new List<string>()\r\nnames.Add(\"sq\")\r\nvar vals = new List<object>()\r\nvals.Add(x * x)\r\nApp.ReturnSub(names, vals)\r\nWeeThread.Write_ThreadSafe_Integer(\"done\", WeeThread.Read_ThreadSafe_Integer(\"done\") + 1)\r\n";

        /// <summary>
        /// Starts square on a WeeThread that expects "sq" back. It is called only after a
        /// Packer.Run whose script contains #square.
        /// </summary>
        static WeeThread Start(int x, int wait)
        {
            return new WeeThread("square", new object[] { x, wait }, new[] { "sq" });
        }

        [Fact]
        public void ThreadsRunSubsAndHandBackValues()
        {
            // t6 sleeps 600 ms and t7 100 ms, and both start before either is awaited; the results
            // 36 and 49 do not depend on which finishes first.
            var s = Packer.Run("#main=\r\nvar p = new List<object>()\r\np.Add(4)\r\np.Add(10)\r\nvar rn = new List<string>()\r\nrn.Add(\"sq\")\r\n" +
                "var t = new WeeThread(\"square\", p.ToArray(), rn.ToArray())\r\nt.AwaitCompletion()\r\nvar sq = t.GetReturn(\"sq\")\r\n" +
                "p.Clear()\r\np.Add(6)\r\np.Add(600)\r\nvar t6 = new WeeThread(\"square\", p.ToArray(), rn.ToArray())\r\np.Clear()\r\np.Add(7)\r\np.Add(100)\r\nvar t7 = new WeeThread(\"square\", p.ToArray(), rn.ToArray())\r\n" +
                "t6.AwaitCompletion()\r\nvar sq6 = t6.GetReturn(\"sq\")\r\nt7.AwaitCompletion()\r\nvar sq7 = t7.GetReturn(\"sq\")\r\n" + Square);
            Assert.Equal(16, s.GetVariable("sq"));
            Assert.Equal(36, s.GetVariable("sq6"));
            Assert.Equal(49, s.GetVariable("sq7"));

            // Resets the counter so that only the runs below are counted.
            WeeThread.Write_ThreadSafe_Integer("done", 0);
            var slow = Start(3, 400);
            Assert.False(slow.IsFinished);
            // Asking for a return before the thread finishes throws.
            Assert.Throws<InvalidOperationException>(() => slow.GetReturn("sq"));
            // Returns after 50 ms while the 400 ms thread is still running.
            slow.AwaitCompletion(50, true);
            Assert.False(slow.IsFinished);
            slow.AwaitCompletion(true);
            Assert.True(slow.IsFinished);
            Assert.Equal(9, slow.GetReturn("sq"));
            // A name that was not requested at construction throws MissingFieldException.
            Assert.Throws<MissingFieldException>(() => slow.GetReturn("other"));

            var quick = Start(5, 300);
            // The 20 ms wait ends before the 300 ms thread finishes. WaitForAllThreadsToFinish
            // then blocks until it does, and done reaches 2 for slow and quick.
            quick.AwaitCompletion(20, false);
            Assert.False(quick.IsFinished);
            WeeThread.WaitForAllThreadsToFinish();
            Assert.Equal(25, quick.GetReturn("sq"));
            Assert.Equal(2, WeeThread.Read_ThreadSafe_Integer("done"));

            // A running thread that is disposed and one with no wait must both let the final wait
            // return.
            Start(2, 300).Dispose();
            Start(3, 0).AwaitCompletion();
            WeeThread.WaitForAllThreadsToFinish();
        }

        [Fact]
        public void ConcurrencyCapAndTerminateAll()
        {
            Packer.Run("#main=\r\n" + Square);
            int cap = WeeThread.MaximumConcurrentThreads;
            // With a cap of 1, starting second blocks until first's 300 ms sub ends, so first has
            // finished and at least 200 ms have passed. The cap is restored in finally.
            WeeThread.MaximumConcurrentThreads = 1;
            try
            {
                var first = Start(2, 300);
                var started = DateTime.Now;
                var second = Start(3, 0);
                Assert.True(first.IsFinished);
                Assert.True((DateTime.Now - started).TotalMilliseconds >= 200);
                second.AwaitCompletion();
            }
            finally { WeeThread.MaximumConcurrentThreads = cap; }

            // A sub sleeping 60 seconds must be dead within 5 seconds of the script ending, so
            // threads still running at the end are stopped.
            var s = Packer.Run("#main=\r\nvar p = new List<object>()\r\np.Add(1)\r\np.Add(60000)\r\nvar t = new WeeThread(\"square\", p.ToArray(), nothing)\r\n" + Square);
            var hanging = (WeeThread)s.GetVariable("t");
            hanging.GetUnderlyingThread().Join(5000);
            Assert.False(hanging.GetUnderlyingThread().IsAlive);
        }

        [Fact]
        public void IgnoredThreadExceptionEndsTheThreadQuietly()
        {
            // boom reads Length on nothing so that it throws.
            Packer.Run("#main=\r\n#boom=\r\nvar x = nothing.Length\r\n");
            WeeThread.ExceptionHandling = WeeThread.ThreadExceptionHandling.Ignore;
            var t = new WeeThread("boom", new object[0], null);
            t.AwaitCompletion();
            Assert.True(t.IsFinished);
        }

        [Fact]
        public void ThreadExceptionShownInMessageBoxes()
        {
            Packer.Run("#main=\r\n#boom=\r\nvar x = nothing.Length\r\n");
            WeeThread.ExceptionHandling = WeeThread.ThreadExceptionHandling.MessageBox;
            var t = new WeeThread("boom", new object[0], null);
            var shown = new List<string>();
            // Polls up to 200 times at 25 ms for visible forms titled "Error" and closes each on
            // its own thread through Invoke. Exactly two are expected.
            for (int i = 0; i < 200 && shown.Count < 2; i++)
            {
                Thread.Sleep(25);
                foreach (System.Windows.Forms.Form box in new List<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()))
                    if (box.Text == "Error" && box.Visible)
                    {
                        shown.Add(box.Text);
                        box.Invoke(new Action(box.Close));
                    }
            }
            t.AwaitCompletion();
            // Restores Ignore so later tests in this process see no message boxes.
            WeeThread.ExceptionHandling = WeeThread.ThreadExceptionHandling.Ignore;
            Assert.Equal(2, shown.Count);
        }

        [Fact]
        public void ThrownThreadExceptionEndsTheProgram()
        {
            // Runs in a separate mono process, which leaves ExceptionHandling unset there, so the
            // thread's exception can end that program. A non-zero exit code and the absence of
            // "survived" confirm it ended.
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", Packer.Pack("#main=\r\nvar t = new WeeThread(\"boom\", new List<object>().ToArray(), nothing)\r\nt.AwaitCompletion()\r\nScript.Sleep(2000)\r\nConsole.WriteLine(\"survived\")\r\n#boom=\r\nvar x = nothing.Length\r\n"))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Unhandled Exception", output);
            Assert.Contains("WeeThread.Execute", output);
            Assert.DoesNotContain("survived", output);
        }

        [Fact]
        public void ThreadSafeValuesAndLog()
        {
            WeeThread.Write_ThreadSafe_String("s", "v");
            // The second write replaces the first value under the same key.
            WeeThread.Write_ThreadSafe_String("s", "w");
            WeeThread.Write_ThreadSafe_Variable("o", DateTime.MinValue);
            Assert.Equal("w", WeeThread.Read_ThreadSafe_String("s"));
            Assert.Equal(DateTime.MinValue, WeeThread.Read_ThreadSafe_Variable("o"));
            // Missing keys read as "", 0 or null depending on the reader.
            Assert.Equal("", WeeThread.Read_ThreadSafe_String("missing"));
            Assert.Equal(0, WeeThread.Read_ThreadSafe_Integer("missing"));
            Assert.Null(WeeThread.Read_ThreadSafe_Variable("missing"));
            // Reading a string value as an integer throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => WeeThread.Read_ThreadSafe_Integer("s"));

            string name = "log" + Guid.NewGuid().ToString("N") + ".txt";
            var log = new InMemoryFile(name);
            WeeThread.ThreadSafe_LogToFile(log, "a", false);
            // With the flag true a newline follows the text, so "a" and then "b" give "ab" plus
            // NewLine.
            WeeThread.ThreadSafe_LogToFile(log, "b", true);
            Assert.Equal("ab" + Environment.NewLine, File.ReadAllText(name));
        }

        /// <summary>
        /// Builds the block Packer appends after the script: four embedded resources, then app
        /// info, then the serialized library list.
        /// </summary>
        static byte[] Block(string appName, object[] libraries)
        {
            var icon = new Bitmap(16, 16);
            var iconData = new MemoryStream();
            Icon.FromHandle(icon.GetHicon()).Save(iconData);
            var png = new MemoryStream();
            new Bitmap(3, 2).Save(png, System.Drawing.Imaging.ImageFormat.Png);
            var resources = new[] {
                new EmbeddedResource { ResourceType = typeof(string), ResourceName = "greeting", Data = System.Text.Encoding.UTF8.GetBytes("hi") },
                new EmbeddedResource { ResourceType = typeof(Bitmap), ResourceName = "picture", Data = png.ToArray() },
                new EmbeddedResource { ResourceType = typeof(Icon), ResourceName = "symbol", Data = iconData.ToArray() },
                new EmbeddedResource { ResourceType = typeof(InMemoryFile), ResourceName = "file", Data = new byte[] { 1, 2, 3 } },
            };
            var block = new MemoryStream();
            EmbeddedResource.ToExecutable(resources, block);
            new WeeAppInfo { AppName = appName, DoEvents = true }.Save(block);
            Serializer.SerializeObject(block, libraries);
            return block.ToArray();
        }

        [Fact]
        public void EmbeddedResourcesAppInfoAndLibraries()
        {
            byte[] zipDll = File.ReadAllBytes("DotNetZip.dll");
            // Libraries are given as DLL bytes plus namespaces to import, so the script's bare
            // CRC32 resolves to Ionic.Crc.CRC32.
            var block = Block("My App", new object[] { zipDll, new List<string> { "Ionic.Crc" } });
            Interpretor s;
            var exe = new VirtualExecutable(new string[0], false, Packer.Pack("#main=\r\nvar len = greeting.Length\r\nvar width = picture.Width\r\nvar crc = new CRC32()\r\n", block), out s);
            exe.Execute();
            // Each resource becomes a script variable under its name, converted to its declared
            // type.
            Assert.Equal("hi", s.GetVariable("greeting"));
            Assert.Equal(3, s.GetVariable("width"));
            Assert.IsAssignableFrom<Image>(s.GetVariable("picture"));
            Assert.IsType<Icon>(s.GetVariable("symbol"));
            Assert.Equal(new byte[] { 1, 2, 3 }, ((InMemoryFile)s.GetVariable("file")).ToBytes());
            Assert.Equal("My App", exe.AppInfo.AppName);
            // DoEvents set in the app info reaches the interpreter.
            Assert.True(s.DoEvents);
            Assert.Equal("Ionic.Crc.CRC32", s.GetVariable("crc").GetType().FullName);
        }

        [Fact]
        public void PackagesRoundTripAndRun()
        {
            var resources = new MemoryStream();
            EmbeddedResource.ToExecutable(new[] { new EmbeddedResource { ResourceType = typeof(string), ResourceName = "word", Data = System.Text.Encoding.UTF8.GetBytes("packed") } }, resources);
            var attributes = new Dictionary<string, object> { { "Author", "me" } };
            var libs = new object[] { File.ReadAllBytes("DotNetZip.dll"), new List<string> { "Ionic.Zlib" } };
            // Runs with and without pre-HTML so that a null value must come back as null.
            foreach (string html in new[] { "<p>pre</p>", null })
            {
                var package = new Package("guid-1", "#main=\r\nvar shout = word.ToUpper()\r\nvar deflate = new DeflateStream(new MemoryStream(), CompressionMode.Compress)\r\n", html,
                    new WeeAppInfo { AppName = "pkg" }, attributes, resources.ToArray(), libs);
                var file = "package" + Guid.NewGuid().ToString("N") + ".wee";
                package.Save(file);
                // Loading from a path, a stream and a byte array must each give identical fields.
                foreach (var loaded in new[] { new Package(file), new Package(new MemoryStream(File.ReadAllBytes(file))), new Package(File.ReadAllBytes(file)) })
                {
                    Assert.Equal("guid-1", loaded.GUID);
                    Assert.Equal(package.Script, loaded.Script);
                    Assert.Equal(html, loaded.PreHTML);
                    Assert.Equal(resources.ToArray(), loaded.embeddedResourceData);
                    Assert.Equal("me", loaded.Attributes["Author"]);
                    Assert.Equal(libs[0], loaded.referencedDLLs[0]);
                    Assert.Equal(libs[1], loaded.referencedDLLs[1]);
                }
                var exe = new VirtualExecutable(new Package(file), Directory.GetCurrentDirectory());
                exe.Execute();
                // Reads the private WeeScript field by reflection to reach the interpreter.
                var interpreter = (Interpretor)typeof(VirtualExecutable).GetField("WeeScript", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(exe);
                Assert.Equal("PACKED", interpreter.GetVariable("shout"));
                Assert.Equal("Ionic.Zlib.DeflateStream", interpreter.GetVariable("deflate").GetType().FullName);
            }

            // Resource bytes {9, 9} cannot be read, so construction throws a message naming an
            // invalid package and serialization.
            var damaged = new Package("guid-2", "#main=\r\n", null, new WeeAppInfo(), attributes, new byte[] { 9, 9 }, null);
            var ex = Assert.Throws<Exception>(() => new VirtualExecutable(damaged));
            Assert.StartsWith("Not a Valid WeeScript Package", ex.Message);
            Assert.Contains("Serializ", ex.Message);
        }
    }
}

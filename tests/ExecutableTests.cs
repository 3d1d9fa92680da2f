/*
 * Runs script source through Packer and checks three things: main receives its arguments, loops
 * and library calls work, and a failing line's number and text land in the exception's Data under
 * the key script.
 */
using System;
using System.Collections;
using Xunit;

namespace Tests
{
    public class ExecutableTests
    {
        [Fact]
        public void PackedScriptRunsMainWithArguments()
        {
            var script = Packer.Run("#main=\r\nvar greeting = \"Hello \" + args[0]\r\nint total = 0\r\nfor(int i = 1 to 4) {\r\ntotal += Math.Max(i, 2)\r\n}\r\n", "World");
            Assert.Equal("Hello World", script.GetVariable("greeting"));
            // Math.Max(i, 2) for i from 1 to 4 gives 2+2+3+4 = 11, so the loop's upper bound is
            // inclusive.
            Assert.Equal(11, script.GetVariable("total"));
        }

        [Fact]
        public void FailingLineReachesTheCallerWithItsLineNumber()
        {
            var ex = Assert.ThrowsAny<Exception>(() => Packer.Run("#main=\r\nint a = 1\r\nint b = a / nothing\r\n"));
            Assert.Contains("LINE#2", (string)ex.Data["script"]);
            Assert.Contains("int b = a / nothing", (string)ex.Data["script"]);
        }
    }
}

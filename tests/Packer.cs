using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Automation_Internals;
using Drabevan.Reflection;

namespace Tests
{
    /// <summary>
    /// Makes a script executable the way the README does: a copy of ExecutorWindows.exe with the
    /// gzipped script, its 0 byte and an optional block appended, then a 0 flag and the length.
    /// </summary>
    public static class Packer
    {
        public static string Pack(string script, byte[] block = null)
        {
            string exe = typeof(ExecutorWindows.MainForm).Assembly.Location;
            string path = Path.Combine(Path.GetDirectoryName(exe), "script" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(exe, path);
            MemoryStream gz = new MemoryStream();
            using (GZipStream gs = new GZipStream(gz, CompressionMode.Compress, true))
            {
                byte[] text = Encoding.UTF8.GetBytes(script);
                gs.Write(text, 0, text.Length);
                gs.WriteByte(0);
                if (block != null) gs.Write(block, 0, block.Length);
            }
            using (FileStream fs = new FileStream(path, FileMode.Append))
            {
                gz.WriteTo(fs);
                fs.WriteByte(0);
                fs.Write(BitConverter.GetBytes((int)gz.Length), 0, 4);
            }
            return path;
        }

        /// <summary>Packs the script, loads it as the program does and runs its #main.</summary>
        public static Interpretor Run(string script, params string[] args)
        {
            Interpretor interpreter;
            VirtualExecutable exe = new VirtualExecutable(args, false, Pack(script), out interpreter);
            exe.Execute();
            return interpreter;
        }
    }
}

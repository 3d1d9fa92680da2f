namespace Automation
{
	using Automation_Internals;
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Windows.Forms;
	using System.Runtime.Remoting;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Text;
	using WeeScript;
	using System.Data;
    using System.Data.SqlClient;
    using System.Security.Cryptography;
    using System.Data.OleDb;
    

	public static class InBuilt
	{
        /*
         * Image Search
         */

        /// <summary>
        /// Splits an Input Image (Source) into a TileSet of bitmaps.
        /// </summary>
        /// <param name="Source">Image to split</param>
        /// <param name="TileSize">Size of each tile</param>
        /// <returns>A 2D Array of bitmap images representing the tiles</returns>
        public static Bitmap[,] SplitImage(Image Source, Size TileSize)
        {
            return SplitImage(Source, TileSize, new Margins(0, 0, 0, 0));
        }
        /// <summary>
        /// Splits an input image (Source) into a TileSet of bitmaps having Padding around each tile.
        /// Padding is not used. It act's as a divider between 2 sections an is not processed as a part of the image
        /// </summary>
        /// <param name="Source">Image to split</param>
        /// <param name="TileSize">Size of each tile</param>
        /// <param name="TilePadding">Padding of each tile</param>
        /// <returns>A 2D array of bitmap images representing the tiles</returns>
        public static Bitmap[,] SplitImage(Image Source, Size TileSize, Margins TilePadding)
        {
            // Only whole tiles fit, and the leftover pixels on the right and bottom are dropped.
            // For example, 100 px wide with 30 px tiles and 2 + 3 px padding gives 100 / 35 = 2
            // columns.
            int width = (int)Math.Floor((double)Source.Width / (TileSize.Width + TilePadding.Left + TilePadding.Right));
            int height = (int)Math.Floor((double)Source.Height / (TileSize.Height + TilePadding.Top + TilePadding.Bottom));

            Bitmap[,] res = new Bitmap[width, height];

            int left = 0;
            int top = 0;

            for (int x = 0; x < width; x++)
            {
                // The outer loop walks columns, so each column starts again at the top.
                top = 0;
                for (int y = 0; y < height; y++)
                {
                    Bitmap newbmp = new Bitmap(TileSize.Width, TileSize.Height);
                    Graphics g = Graphics.FromImage(newbmp);
                    g.DrawImage(Source,
                        new Rectangle(
                            0, 0,
                            TileSize.Width, TileSize.Height),
                        new Rectangle(
                            left + TilePadding.Left, top + TilePadding.Top,
                            TileSize.Width, TileSize.Height),
                        GraphicsUnit.Pixel);
                    g.Dispose();
                    res[x, y] = newbmp;
                    top += TileSize.Height + TilePadding.Top + TilePadding.Bottom;
                }

                left += TileSize.Width + TilePadding.Left + TilePadding.Right;
            }
            return res;
        }
        public static List<Rectangle> FindImageWithinImage(Bitmap main_image, Bitmap search_image, bool OneResult)
        {
            // A search image larger than the main image cannot fit anywhere, so the result is
            // empty.
            if (search_image.Width > main_image.Width || search_image.Height > main_image.Height)
            {
                return new List<Rectangle>();
            }

            BitmapBlitzer main = new BitmapBlitzer(main_image);
            BitmapBlitzer search = new BitmapBlitzer(search_image);

            List<Rectangle> results = new List<Rectangle>();

            byte[] searchpixel = search.PeekColor();

            while (!main.EndOfData)
            {
                if (!main.SkipToColor(searchpixel)) break;

                // find all first occurance locations of the first pixel of the search image within the main image.
                // within these loations, check each consequent pixel of the searchimage until a failure occurs

                Point main_match_start_point = main.Location;
                // a start point from which the search image would pass the right or bottom edge is no match
                bool match = main_match_start_point.X <= main_image.Width - search_image.Width && main_match_start_point.Y <= main_image.Height - search_image.Height;
                Point main_match_checkpoint = main_match_start_point;

                while (!search.EndOfData && match != false)
                {
                    main.Location = new Point(
                        main_match_checkpoint.X + search.Location.X,
                        main_match_checkpoint.Y + search.Location.Y);
                    // Each pixel is compared as four separate reads, and any difference ends the
                    // match.
                    for (int i = 0; i < 4; i++) if (main.Read() != search.Read()) match = false;
                }

                if (match)
                {
                   results.Add(new Rectangle(main_match_checkpoint, search_image.Size));
                }

                // only reset the search back to the start if the matching was unsuccessful. No point in matching part of them
                // same image 2 times
                if (!match || !OneResult)
                {
                   // The scan resumes one step past the start point, so overlapping matches can
                   // still be found when all results are wanted.
                   main.Location = main_match_start_point;
                   main.Skip();
                   search.Reset();
                }

                // With OneResult, the first match ends the search, so the reset above is skipped
                // only on a path that stops here.
                if (OneResult && results.Count > 0) break;
            }

            if (main != null) main.Dispose();
            search.Dispose();
            return results;
        }

        public static List<Rectangle> FindImageOnScreen(Bitmap search_image, bool OneResult)
        {
            List<Rectangle> results = new List<Rectangle>();
			foreach(Screen scr in Screen.AllScreens)
			{
				Rectangle b = scr.Bounds;
				Bitmap main_image = new Bitmap(b.Width, scr.Bounds.Height);
				Graphics gfxScreenshot = Graphics.FromImage(main_image);
				gfxScreenshot.CopyFromScreen(scr.Bounds.Location, new Point(0, 0), scr.Bounds.Size);
				
				List<Rectangle> mini_results = FindImageWithinImage(main_image, search_image, OneResult);
				foreach(Rectangle r in mini_results)
				{
					Rectangle t = r;
					// Matches are moved from screen-local to desktop coordinates. A screen at X =
					// -1920 with a match at X = 100 gives -1820.
					t.X += scr.Bounds.X;
					t.Y += scr.Bounds.Y;
					results.Add(t);
				}
				mini_results.Clear();
				
				main_image.Dispose();
				gfxScreenshot.Dispose();
				
				// Screens are searched in Screen.AllScreens order, and with OneResult the first
				// screen with a match wins.
				if(OneResult && results.Count > 0) break;
			}
            return results;
        }

        /// <summary>
        /// Executes Commands through a .bat file and returns the output as a string
        /// </summary>
        /// <param name="batch_script">The .bat file using regular DOS commands</param>
        /// <returns>String of the Output executed as a string</returns>
        public static string Batch_Execute(string batch_script)
        {
            // A file of its own for each run, so that two runs at once do not share one.
            string fn = Application.ExecutablePath + "." + Guid.NewGuid().ToString("N") + ".bat";
            StreamWriter f = new StreamWriter(fn, false);
            f.Write(batch_script);
            // The script deletes its own file as its last command. When the file is gone, cmd
            // prints a "cannot be found" message, which is stripped from the output below.
            if (!batch_script.EndsWith("DEL %0")) f.Write("\r\nDEL %0");
            f.Close();
            return _Execute(fn).Replace("The batch file cannot be found.", "").Trim();
        }

        public static string Java_Execute(string java_script)
        {
            return script_Execute(java_script, "js");
        }

        public static string VB_Execute(string vb_script)
        {
            return script_Execute(vb_script, "vbs");
        }

        private static string script_Execute(string script, string extension)
        {
            string fn = Application.ExecutablePath + "." + Guid.NewGuid().ToString("N") + "." + extension;
            StreamWriter f = new StreamWriter(fn, false);
            f.Write(script);
            f.Close();

            string rawout = _Execute(fn, true);
            try { System.IO.File.Delete(fn); }
            catch { }
            // strip out the copyright stuff
            // IN REALITY:
            /*
             * Microsoft (R) Windows Script Host Version 5.8
             * Copyright (C) Microsoft Corporation. All rights reserved.
             * >> xnumber<< Varirables
             */
            int trim_point = rawout.IndexOf("Copyright");
            if (trim_point > -1) trim_point = rawout.IndexOf('.', trim_point); // go to the fullstop
            if (trim_point > -1) trim_point = rawout.IndexOf('\r', trim_point + 1); // go to the end of the line
            if (trim_point > -1) rawout = rawout.Substring(trim_point + 3); // skip past the header

            // The script's own path can appear in the host's messages, so it is removed from the
            // output.
            rawout = rawout.Replace(fn, "").Trim();

            return rawout;
        }

        private static string _Execute(string fn)
        {
            return _Execute(fn, false);
        }

        private static string _Execute(string fn, bool vbscript)
        {
            ProcessStartInfo pi = new ProcessStartInfo(fn);
            if (vbscript)
            {
                // The path is quoted so that a folder name with spaces reaches CSCRIPT as one
                // argument. The file name given to the constructor is replaced by CSCRIPT.exe
                // below.
                pi.Arguments = "\"" + fn + "\"";
                pi.FileName = "CSCRIPT.exe";
            }
            pi.CreateNoWindow = true;
            pi.UseShellExecute = false;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            Process p = Process.Start(pi);

            // Standard error is read in the background, so that a command that fills it is not
            // left waiting while standard output is read to its end.
            StringBuilder stderr = new StringBuilder();
            System.Threading.Thread errReader = ReadInto(p.StandardError, stderr);
            string output = "";
            do
            {
                // ReadToEnd blocks until the process closes its standard output, so this loop
                // normally runs once.
                string current = p.StandardOutput.ReadToEnd();
                output += current.Replace("\r\r", "\r\n");
                if (current.Length > 0) Write(current);
                Application.DoEvents();
            } while (!p.HasExited);
            // The error text is appended only after the reader has finished, so the result is all
            // standard output followed by all standard error, not interleaved.
            errReader.Join();
            output += stderr.ToString().Replace("\r\r", "\r\n");
            if (stderr.Length > 0) Write(stderr.ToString());
            p.Dispose();
            return output;
        }
        /// <summary>
        /// Executes a command through CMD and returns the output as a string
        /// </summary>
        /// <param name="command">The command using regular DOS commands</param>
        /// <returns>String of the Output executed as a string</returns>
        public static string DOS_Execute(string command)
        {
            return DOS_Execute(command, -1);
        }
        public static string DOS_Execute(string command, int TimeoutSeconds)
        {
            ProcessStartInfo pi = new ProcessStartInfo("CMD");
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            // The command is passed to CMD unchanged, so any quoting it needs must already be in
            // it.
            pi.Arguments = "/C " + command;

            Process p = Process.Start(pi);

            // Each stream is read on a thread of its own, so that a timeout can end the wait with
            // the output written so far; without one the wait lasts until the command has ended.
            StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder();
            System.Threading.Thread outReader = ReadInto(p.StandardOutput, stdout), errReader = ReadInto(p.StandardError, stderr);
            DateTime TimeoutEstimate = DateTime.Now;
            // A timeout of zero or less means no limit. The one-argument overload passes -1.
            if (TimeoutSeconds > 0) TimeoutEstimate = TimeoutEstimate.AddSeconds(TimeoutSeconds);
            do
            {
                Application.DoEvents();
                if (TimeoutSeconds > 0 && TimeoutEstimate < DateTime.Now)
                {
                    // A command past its time is ended.
                    try { p.Kill(); } catch { }
                    break;
                }
                System.Threading.Thread.Sleep(10);
            } while (outReader.IsAlive || errReader.IsAlive || !p.HasExited);
            p.Dispose();
            // The reader threads can still be appending after a timeout break, so both builders
            // are read under the same locks they append under. Standard output comes before
            // standard error in the result.
            lock (stdout) lock (stderr) return (stdout.ToString() + stderr.ToString()).Replace("\r\r", "\r\n");
        }
        /// <summary>
        /// Reads the stream to its end on a background thread, adding the text to the builder as it comes.
        /// </summary>
        private static System.Threading.Thread ReadInto(StreamReader reader, StringBuilder into)
        {
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                char[] buffer = new char[4096];
                int read;
                // Read returns 0 only at the end of the stream, so the thread ends when the
                // process closes it.
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (into) into.Append(buffer, 0, read);
            });
            // Background threads do not keep the application running if the stream never closes.
            t.IsBackground = true;
            t.Start();
            return t;
        }
        public static void Rename(string original_filename, string new_filename)
        {
            // Only the file name is kept, because REN takes a bare name as its new name.
            if (new_filename.Contains("\\"))
            {
                new_filename = new_filename.Substring(new_filename.LastIndexOf("\\") + 1);
            }
            // Double quotes are removed so neither name can close the quotes placed around it.
            string res = DOS_Execute("REN \"" + (original_filename ?? "").Replace("\"", "") + "\" \"" + new_filename.Replace("\"", "") + "\"").Trim();
            // REN prints nothing when it succeeds, so any output is taken as the error message.
            if (res.Length > 0)
            {
                throw new Exception(res);
            }
        }
        /// <summary>
        /// Starts another thread, executing the given subroutine
        /// </summary>
        /// <param name="MethodName">Name of the method to call</param>
        /// <param name="Isolated">Tells wether the calling variables should be passed with the call or not</param>
        public static void SubRoutine_Execute(string MethodName, object[] Param, bool Isolated)
        {
            VirtualExecutable.Instance.RunSub(MethodName, Param, Isolated);
        }
        public static void SubRoutine_Return(List<string> ParamNames, List<object> ParamValues)
        {
            VirtualExecutable.Instance.ReturnSub(ParamNames, ParamValues);
        }
        public static object SubRoutine_GetReturn(string Name)
        {
            return VirtualExecutable.Instance.GetReturnValue(Name);
        }

        public static Dictionary<string, Dictionary<string, string>> ReadINI(InMemoryFile file)
        {
            Dictionary<string, Dictionary<string, string>> ret = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> cSection = null;

            StreamReader sr = new StreamReader(file.GetInputStream());
            try
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (line == null) break;

                    // Remove Comments
                    int comment = line.IndexOf(';');
                    // Everything after the first ';' is dropped, even inside a value.
                    if (comment > -1) line = line.Substring(0, comment).Trim();

                    // Skip Empty/Broken Lines
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    // Get Parameters
                    int eqPos = line.IndexOf('=');
                    // A non-empty line without '=' must be a section header, otherwise the whole
                    // file is rejected.
                    if (eqPos == -1)
                    {
                        // New Section
                        if (line.StartsWith("[") && line.Contains("]"))
                        {
                            eqPos = line.IndexOf(']');
                            // The section name is the text between '[' and the first ']', so
                            // "[Main] x" gives "Main".
                            line = line.Substring(1, eqPos - 1);

                            cSection = new Dictionary<string, string>();
                            // Section names are upper-cased and must be unique. A repeated section
                            // makes Dictionary.Add throw. Keys are kept as written.
                            ret.Add(line.ToUpper(), cSection);
                        }
                        else
                        {
                            throw new System.FormatException("The INI File is malformed and cannot be imported" + (file.Filename != null ? " '" + file.Filename + "'" : ""));
                        }
                    }
                    else
                    {
                        // Keys that come before any section header go into a section named by the
                        // empty string.
                        if (cSection == null)
                        {
                            cSection = new Dictionary<string, string>();
                            ret.Add("", cSection);
                        }

                        string param = line.Substring(0, eqPos).Trim();
                        line = line.Substring(eqPos + 1).Trim();
                        // When a key repeats in a section, the first value is kept.
                        if (!cSection.ContainsKey(param))
                            cSection.Add(param, line);
                    }
                }
            }
            finally
            {
                sr.Close();
            }
            return ret;
        }

        public static string GetAnOrA(string NextWord)
        {
            // Only the first letter decides, so "hour" gets "a" and "user" gets "an". An empty
            // word gets "a".
            string compare = NextWord.ToUpper();
            if (
                !compare.StartsWith("I") && !compare.StartsWith("O") &&
                !compare.StartsWith("U") && !compare.StartsWith("A") &&
                !compare.StartsWith("E")
                )
            {
                return "a";
            }
            return "an";
        }
        public static string Capitalise(string text)
        {
            char[] ltext = text.ToLower().ToCharArray();
            bool capitalise = true;
            for (int i = 0; i < text.Length; i++)
            {
                if (capitalise && char.IsLetter(ltext[i]))
                {
                    ltext[i] = char.ToUpper(ltext[i]);
                    capitalise = false;
                }
                else if (!capitalise && (char.IsPunctuation(ltext[i]) ||
                    char.IsWhiteSpace(ltext[i])))
                {
                    capitalise = true;
                }
            }
            // An apostrophe counts as punctuation, so "don't" first becomes "Don'T". This puts the
            // lower-case t back.
            return new String(ltext).Replace("n'T", "n't");
        }
        public static string Punctuate(string text)
        {
            string ltext = text;
            char[] ltextchars = ltext.ToCharArray();
            bool capitalise = true;
            string lt_word = "";
            string word = "";
            for (int i = 0; i < ltext.Length; i++)
            {
                // this is used for the a/an check
                if (char.IsLetterOrDigit(ltextchars[i]) && i < ltext.Length - 1)
                {
                    word += ltextchars[i];
                }
                else
                {
                    // lt_word holds the word before the one just finished. Only a one- or
                    // two-letter word can be "a" or "an", so longer words skip the check.
                    if (lt_word.Length <= 2)
                    {
                        if (lt_word.ToLower() == "a" ||
                            lt_word.ToLower() == "an")
                        {
                            string aoa = GetAnOrA(word);
                            if (lt_word.ToLower() != aoa)
                            {
                                // a/an replacement
                                int lt_word_replace_at = ltext.LastIndexOf(lt_word, ltext.LastIndexOf(word, i) - 1, StringComparison.OrdinalIgnoreCase);
                                // An "A" at the start of a sentence stays capitalised after the
                                // swap, e.g. "A apple" becomes "An apple".
                                if (char.IsUpper(ltext[lt_word_replace_at])) aoa = char.ToUpper(aoa[0]) + aoa.Substring(1);
                                ltext = ltext.Substring(0, lt_word_replace_at) +
                                    aoa +
                                    ltext.Substring(lt_word_replace_at + lt_word.Length);
                                ltextchars = ltext.ToCharArray();
                                // The index is moved by the change in length so it still points at
                                // the same character after the swap, e.g. "a apple" to "an apple"
                                // moves it on by one.
                                i += aoa.Length - lt_word.Length;
                            }
                        }
                    }
                    if (word.Length > 0)
                    {
                        lt_word = word;
                        word = "";
                    }
                }

                // Capitalise the first letter after a fullstop
                if (capitalise && char.IsLetter(ltextchars[i]))
                {
                    ltextchars[i] = char.ToUpper(ltextchars[i]);
                    ltext = new String(ltextchars);
                    capitalise = false;
                    // The previous word is forgotten at a sentence start, so a word at the end of
                    // one sentence is never paired with the first word of the next in the a/an
                    // check.
                    lt_word = "";
                }
                else if (!capitalise)
                {
                    if (ltextchars[i] == '.' || ltextchars[i] == ':' || ltextchars[i] == ';'
                        || ltextchars[i] == '!' || ltextchars[i] == '?' || ltextchars[i] == '\r')
                    {
                        if (ltextchars[i] == '\r')
                        {
                            // A line break ends a sentence, so a full stop is inserted before the
                            // '\r'. It only happens when the line is not already ended by . : ; !
                            // or ?, because those set capitalise and this branch then does not
                            // run.
                            ltext = ltext.Substring(0, i) + "." + ltext.Substring(i);
                            ltextchars = ltext.ToCharArray();
                        }
                        capitalise = true;
                    }
                }

                // Check to see if dont should be don't! Only a word that is a contraction without
                // its apostrophe gets one, so want and went stay as they are.
                if (
                    i + 2 <= ltext.Length &&
                    i > 0 && ltext.Substring(i, 2) == "nt")
                {
                    int wordStart = i;
                    while (wordStart > 0 && char.IsLetter(ltext[wordStart - 1])) wordStart--;
                    // The "nt" must end the word (end of text or a non-letter, non-digit after
                    // it), so "dontcha" is not changed.
                    if ((i + 2 == ltext.Length || !char.IsLetterOrDigit(ltext[i + 2])) &&
                        Array.IndexOf(new string[] { "do", "does", "did", "ca", "wo", "is", "are", "was", "were", "has", "have", "had", "could", "should", "would", "must", "need", "ai" }, ltext.Substring(wordStart, i - wordStart).ToLower()) > -1)
                    {
                        // A word ending in "nt" gets the apostrophe only when the letters before
                        // "nt" are one of the listed stems, so "dont" becomes "don't", "cant"
                        // ("ca") becomes "can't" and "wont" ("wo") becomes "won't", while "want"
                        // and "went" are left alone. The text grows by one character, and the next
                        // pass starts at the inserted apostrophe.
                        ltext = ltext.Substring(0, i) + "n't" + (i + 2 < ltext.Length ? ltext.Substring(i + 2): "");
                        ltextchars = ltext.ToCharArray();
                    }
                }
            }
            // Text that does not end in sentence punctuation gets a closing full stop. Empty text
            // is returned unchanged.
            if (!capitalise) ltext += ".";
            return ltext;
        }

        public static string ArrayToString(System.Collections.IEnumerable array)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object i in array)
            {
                sb.AppendLine(i.ToString());
            }
            return sb.ToString();
        }
        public static System.Security.SecureString StringToSecureString(String password)
        {
            System.Security.SecureString secStr = new System.Security.SecureString();
            foreach (char c in password)
            {
                secStr.AppendChar(c);
            }
            return secStr;
        }

        /// <summary>
        /// Returns a string array of multiple occurances of the same XML tag name
        /// </summary>
        /// <param name="txt">Raw Text</param>
        /// <param name="xmltag">XML Tag name to Search for</param>
        /// <returns></returns>
        public static string[] BetweenMany(string txt, string xmltag)
        {
            return BetweenMany(txt, "<" + xmltag + ">", "</" + xmltag + ">");
        }

        /// <summary>
        /// Returns a string array of multiple matches with the prefix and postfix
        /// </summary>
        /// <param name="txt">Raw Text</param>
        /// <param name="prefix">Start of Text to search for</param>
        /// <param name="postfix">End of Text to search for</param>
        /// <returns></returns>
        public static string[] BetweenMany(string txt, string prefix, string postfix)
        {
            List<string> res = new List<string>();
            int startOfColumns = txt.IndexOf(prefix);
            int endOfColumns = txt.IndexOf(postfix, startOfColumns + prefix.Length);
            while (startOfColumns > -1 && endOfColumns > -1 && endOfColumns > startOfColumns)
            {
                res.Add(txt.Substring(startOfColumns + prefix.Length, endOfColumns - startOfColumns - prefix.Length));
                // The next search starts after the closing text, so tags are paired in order and
                // not nested: "<a><a>x</a></a>" yields "<a>x".
                startOfColumns = txt.IndexOf(prefix, endOfColumns + postfix.Length);
                if (startOfColumns > -1)
                {
                    endOfColumns = txt.IndexOf(postfix, startOfColumns + prefix.Length);
                }
            }
            return res.ToArray();
        }
        public static string SanitiseStringForSQL(string str)
        {
            // Doubling single quotes only keeps a value intact when it is placed inside single
            // quotes in the query.
            return str.Replace("'", "''");
        }
        public static string SanitiseStringForSQL(string str, bool unquoted)
        {
            string copy = str;
            if (unquoted)
            {
                // In unquoted mode, the text is cut at the first "--" and then at the first ';'
                // before it is checked.
                int comment = copy.IndexOf("--");
                int exploit = copy.IndexOf(";");
                if (comment > -1) copy = copy.Substring(0, comment);
                if (exploit > -1 && exploit < copy.Length) copy = copy.Substring(0, exploit);
                // Only a number stands in a query unquoted; any other text, such as 1 OR 1=1,
                // would be read as SQL.
                double number;
                // Invariant culture means "1.5" is accepted in every locale. NumberStyles.Float
                // allows no thousands separator, so "1,5" is rejected.
                if (!double.TryParse(copy, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    throw new ArgumentException("An unquoted SQL value must be a number", "str");
            }
            return copy.Replace("'", "''");
        }

        /// <summary>
        /// Returns the MD5 Hash Check of a shared disk file (an open file is OK to MD5 Check)
        /// </summary>
        /// <param name="file">An In Memory File Structure</param>
        /// <returns>string No longer than 32 characters (without dashes)</returns>
        public static string ComputeMD5Hash(InMemoryFile file)
        {
            Stream smm = file.GetInputStream();
            string res = ComputeMD5Hash(smm);
            smm.Close();
            smm.Dispose();
            return res;
        }

        /// <summary>
        /// Returns the MD5 Hash Check of a string Document (in case matching 2 documents of the same script type)
        /// </summary>
        /// <param name="document">A string document in memory</param>
        /// <returns>string No longer than 32 characters (without dashes)</returns>
        public static string ComputeMD5Hash(string document)
        {
            byte[] getBytesOfDoc = Encoding.UTF8.GetBytes(document);
            return ComputeMD5Hash(getBytesOfDoc);
        }

        /// <summary>
        /// Returns the MD5 Hash Check of a byte array
        /// </summary>
        /// <param name="data">A byte array</param>
        /// <returns>string No longer than 32 characters (without dashes)</returns>
        public static string ComputeMD5Hash(byte[] data)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            ms.Write(data, 0, data.Length);
            // The stream is rewound so that the hash covers every byte written.
            ms.Position = 0;
            string MD5Hash = ComputeMD5Hash(ms);
            
            ms.Close();
            ms.Dispose();
            
            return MD5Hash;
        }
        /// <summary>
        /// Returns the MD5 Hash Check of a input stream
        /// </summary>
        /// <param name="inputStream">An input stream</param>
        /// <returns>string No longer than 32 characters (without dashes)</returns>
        public static string ComputeMD5Hash(System.IO.Stream inputStream)
        {
            var md5 = MD5.Create();

            //compute hash from the bytes of text
            byte[] HashValue = md5.ComputeHash(inputStream);

            md5.Clear();
            md5 = null;

            //get hex string
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < HashValue.Length; i++)
            {
                sb.Append(HashValue[i].ToString("x2"));
            }
            // 16 hash bytes give 32 upper-case hex digits.
            return sb.ToString().ToUpper();
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // Two digits make one byte, high digit first, e.g. "1F" gives 1 * 16 + 15 = 31.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }
        static private int GetHexVal(char hex)
        {
            int val = (int)hex;
            // For example, '7' gives 7, 'b' gives 11 and 'B' gives 11.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        /// <summary>
        /// Converts a DataTable into a String, in rows and columns, seperated by commas
        /// </summary>
        /// <param name="dt">Data Table to export</param>
        /// <returns>A string, comma seperated giving a view of the data in the DataTable</returns>
        public static string DataTable2String(DataTable dt, string seperator, bool include_header)
        {
            return DataTable2String(dt, seperator, include_header, false);
        }
        public static string DataTable2String(DataTable dt, string seperator, bool include_header, bool include_quotation)
        {
            StringBuilder res = new StringBuilder();
            if (include_header)
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (include_quotation)
                    {
                        res.Append("\"" + dt.Columns[i].ColumnName + "\"");
                    }
                    else
                    {
                        res.Append(dt.Columns[i].ColumnName);
                    }
                    // The header line always ends with a line break, even when no rows follow.
                    if (i == dt.Columns.Count - 1) res.Append("\r\n");
                    else res.Append(seperator);
                }
            bool firstline = true;
            foreach (DataRow row in dt.Rows)
            {
                // Rows are separated by line breaks, with none after the last row.
                if (firstline) firstline = false; else res.Append("\r\n");
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (include_quotation)
                    {
                        res.Append("\"" + row[i].ToString() + "\"");
                    }
                    else
                    {
                        res.Append(row[i].ToString());
                    }
                    if (i < dt.Columns.Count - 1) res.Append(seperator);
                }
            }
            return res.ToString();
        }

        /// <summary>
        /// Merges rows from two datatables into a single one, also merging the columns
        /// </summary>
        /// <param name="table1">First Datatable</param>
        /// <param name="table2">Second Datatable</param>
        /// <returns>Merged data table</returns>
        public static DataTable MergeDataTables(DataTable table1, DataTable table2)
        {
            DataTable newdt = new DataTable();
            // Columns are taken alternately from both tables. A name already added is skipped, so
            // a shared column keeps the type from its first appearance.
            for (int i = 0; i < table1.Columns.Count || i < table2.Columns.Count; i++)
            {
                if (table1.Columns.Count > i && !newdt.Columns.Contains(table1.Columns[i].ColumnName))
                    newdt.Columns.Add(table1.Columns[i].ColumnName, table1.Columns[i].DataType);
                if (table2.Columns.Count > i && !newdt.Columns.Contains(table2.Columns[i].ColumnName))
                    newdt.Columns.Add(table2.Columns[i].ColumnName, table2.Columns[i].DataType);
            }
            // Add the rows from both datatables into the new datatable
            foreach (DataTable table in new DataTable[] { table1, table2 })
            {
                foreach (DataRow row in table.Rows)
                {
                    DataRow newrow = newdt.NewRow();
                    for (int i = 0; i < table.Columns.Count; i++)
                        newrow[table.Columns[i].ColumnName] = row[i];
                    newdt.Rows.Add(newrow);
                }
            }
            return newdt;
        }

        /// <summary>
        /// Creates a datatable from a CSV string
        /// </summary>
        /// <param name="csv">Comma seperated String</param>
        /// <param name="includes_header">Weather or not the first line is a headers list</param>
        /// <returns></returns>
        public static DataTable String2DataTable(string csv, string seperator, bool includes_header)
        {
            string[] lines = csv.Replace("\r\n", "\r").Replace("\n", "\r").Split('\r');
            // A closing line break would otherwise add an empty row.
            if (lines.Length > 1 && lines[lines.Length - 1].Length == 0) Array.Resize(ref lines, lines.Length - 1); // the text's closing line break
            DataTable res = new DataTable();
            bool firstline = true;
            foreach (string line in lines)
            {
                // Each character of the separator splits on its own, so ", " splits at every comma
                // and every space.
                var cols = line.Split(seperator.ToCharArray());
                if (firstline)
                {
                    // The first line fixes the initial column count. Without a header, the columns
                    // get default names and the line is kept as data.
                    for (int i = 0; i < cols.Length; i++)
                        if (includes_header)
                            res.Columns.Add(cols[i]);
                        else
                            res.Columns.Add();
                    firstline = false;
                    if (!includes_header)
                    {
                        res.Rows.Add(cols);
                    }
                    continue;
                }
                // A longer row adds unnamed columns. A shorter row leaves its remaining cells
                // null.
                for (int i = res.Columns.Count; i < cols.Length; i++)
                    res.Columns.Add();
                res.Rows.Add(cols);
            }

            return res;
        }
        public static List<InMemoryFile> GetFiles(string directory, bool recursive)
        {
            return GetFiles(directory, recursive, "*");
        }
        public static List<InMemoryFile> GetFiles(string directory, bool recursive, bool IgnoreErrors)
        {
            return GetFiles(directory, recursive, "*", IgnoreErrors);
        }
        public static List<InMemoryFile> GetFiles(string directory, bool recursive, string filter)
        {
            return GetFiles(directory, recursive, filter, false);
        }
        public static List<InMemoryFile> GetFiles(string directory, bool recursive, string filter, bool IgnoreErrors)
        {
            List<InMemoryFile> total = new List<InMemoryFile>();
            _GetFiles(ref total, directory, recursive, filter, IgnoreErrors);
            return total;
        }
        private static void _GetFiles(ref List<InMemoryFile> lst, string dir, bool r, string filter, bool IgnoreErrors)
        {
            // Several patterns can be given, separated by '|', ';' or ',', e.g. "*.txt|*.csv". A
            // file matching two patterns is listed twice.
            string[] filters = filter.Split('|', ';', ',');
            foreach (string fn in filters)
            {
                try
                {
                    string[] files = Directory.GetFiles(dir, fn);
                    foreach (string f in files)
                    {
                        try
                        {
                            lst.Add(new InMemoryFile(f));
                        }
                        catch { if (!IgnoreErrors) throw; }
                    }
                }
                catch { if (!IgnoreErrors) throw; }
            }

            if (r)
            {
                try
                {
                    // All files in a folder are listed before its subfolders are visited.
                    string[] dirs = Directory.GetDirectories(dir);
                    foreach (string dr in dirs)
                        _GetFiles(ref lst, dr, true, filter, IgnoreErrors);
                }
                catch { if (!IgnoreErrors) throw; }
            }
        }

        public static List<string> GetFolders(string directory)
        {
            return GetFolders(directory, false, true);
        }
        public static List<string> GetFolders(string directory, bool recursive, bool shortnames)
        {
            List<string> total = new List<string>();
            _GetFolders(ref total, directory, directory, recursive, shortnames);
            return total;
        }
        private static void _GetFolders(ref List<string> lst, string root, string directory, bool r, bool shortname)
        {
            string[] dirs = Directory.GetDirectories(directory);
            foreach (string dr in dirs)
            {
                if (shortname)
                {
                    // Short names are relative to the starting folder, without the leading
                    // separator.
                    string name = dr.Substring(root.Length);
                    name = name.TrimStart('\\', '/');
                    lst.Add(name);
                }
                else lst.Add(dr);
            }
            // A folder's direct children are all listed before any of them is entered.
            if (r)
                foreach (string dr in dirs)
                    _GetFolders(ref lst, root, dr, r, shortname);
        }

        public static void StreamToStream(Stream FromStream, Stream ToStream)
        {
            byte[] buffer = new byte[1048576];
            while (true)
            {
                int r = FromStream.Read(buffer, 0, buffer.Length);
                if (r == 0) break;
                ToStream.Write(buffer, 0, r);
                // A short read yields the thread before reading again.
                if (r < buffer.Length) System.Threading.Thread.Sleep(0);
            }
            ToStream.Flush();
        }
        public static void StreamToStream(Stream FromStream, Stream ToStream, long Length)
        {
            byte[] buffer = new byte[1048576]; // 1MB
            long TotalRead = 0;
            // Length is only checked once the source ends: more bytes than Length are still
            // copied, and fewer make it throw.
            while (FromStream.CanRead)
            {
                int read = FromStream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    // A source that has ended gives nothing more, however long it is waited on.
                    if (TotalRead >= Length)
                        break;
                    else
                        throw new EndOfStreamException("The source ended after " + TotalRead + " of " + Length + " bytes");
                }

                TotalRead += read;
                ToStream.Write(buffer, 0, read);
                if (read < buffer.Length) System.Threading.Thread.Sleep(0);
            }
            ToStream.Flush();
        }

        public static string BytesToString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public static void EncryptData(Stream FromStream, Stream ToStream, byte[] Key)
        {
            byte[] buffer = new byte[1048576];
            bool nullBufferAfter = false;
            int Position = 0;

            while (true)
            {
                int r = FromStream.Read(buffer, 0, buffer.Length);

                // Reading stops at the second read that returns nothing. Empty reads are not
                // written.
                if (r == 0)
                {
                    if (nullBufferAfter) break;
                    else nullBufferAfter = true;
                }
                else
                {
                    for (int i = 0; i < r; i++)
                    {
                        // Position carries over from one buffer to the next, so the key cycles
                        // over the whole stream as one run and gives the same bytes as the
                        // byte-array overload. Applying the same key a second time restores the
                        // data. Key must not be empty.
                        buffer[i] ^= Key[Position++];
                        if (Position == Key.Length) Position = 0;
                    }

                    ToStream.Write(buffer, 0, r);
                }
            }
            ToStream.Flush();
        }
        public static byte[] EncryptData(byte[] Data, byte[] Key)
        {
            byte[] encrypted = new byte[Data.Length];

            int Position = 0;
            for (int i = 0; i < Data.Length; i++)
            {
                encrypted[i] = (byte) (Data[i] ^ Key[Position++]);
                if (Position == Key.Length) Position = 0;
            }

            return encrypted;
        }
        public static byte[] PasswordToKey(string Password)
        {
            // add in some key extenders (besed on transpose of certain characters into the password

            byte[] KeyMaterial = Encoding.UTF8.GetBytes(Password);
            // The seed comes from the first and last bytes plus the character count. For "abc"
            // that is 97 + 99 + 3 = 199. An empty password gives seed 0.
            int Addition = (KeyMaterial.Length > 0 ? KeyMaterial[0] + KeyMaterial[KeyMaterial.Length-1] : 0) + Password.Length;
            // Passwords longer than four bytes also add the third byte and the second-to-last byte
            // to the seed.
            if (KeyMaterial.Length > 4) Addition += KeyMaterial[2] + KeyMaterial[KeyMaterial.Length-2];

            // A fixed seed makes the same password give the same 100 extra bytes on every call.
            Random rnd = new Random(Addition);
            byte[] Key = new byte[100];
            rnd.NextBytes(Key);

            // The key is the password's UTF-8 bytes followed by the 100 generated bytes, e.g. 3 +
            // 100 = 103 bytes for "abc".
            byte[] Final = new byte[KeyMaterial.Length + Key.Length];
            KeyMaterial.CopyTo(Final, 0);
            Key.CopyTo(Final, KeyMaterial.Length);

            return Final;
        }
        public static void DelTree(string folder)
        {
            // deletes all files from an infinite set of folders
            // deletes folders too (but fails if there is a file with locked permissions
            folder = new InMemoryFile(folder).Filename;
            DirectoryInfo di = new DirectoryInfo(folder);
            // files first (then folders)

            foreach (FileInfo fi in di.GetFiles())
                fi.Delete();

            foreach (DirectoryInfo dir_i in di.GetDirectories())
                DelTree(dir_i.FullName);

            di.Delete();
        }
        public static void DelTree(string folder, bool IgnoreErrors)
        {
            if (!IgnoreErrors)
            {
                DelTree(folder);
                return;
            }

            try
            {
                // files first (then folders)
                folder = new InMemoryFile(folder).Filename;
                DirectoryInfo di = new DirectoryInfo(folder);

                // With IgnoreErrors, a file or subfolder that cannot be deleted stays, and the
                // delete of its parent then fails silently.
                foreach (FileInfo fi in di.GetFiles())
                    try { fi.Delete(); } catch { }

                foreach (DirectoryInfo dir_i in di.GetDirectories())
                    try { DelTree(dir_i.FullName, true); } catch { }

                di.Delete();
            }
            catch { }
        }
        /// <summary>
        /// If the stream is a reference to a UTF8 string, you can use this
        /// method get the string object.
        /// </summary>
        /// <param name="strm">Stream with a UTF8 String in it</param>
        public static string StreamToString(Stream strm)
        {
            MemoryStream ms = new MemoryStream();
            StreamToStream(strm, ms);
            byte[] data = ms.ToArray();
            ms.Close();
            ms.Dispose();
            return Encoding.UTF8.GetString(data);
        }

        public static void CopyEntireFolder(string SourceFolderPath, string DestinationFolderPath)
        {
            CopyEntireFolder(SourceFolderPath, DestinationFolderPath, OverwriteMode.OverwriteIfNewer, true);
        }
        public static void CopyEntireFolder(string SourceFolderPath, string DestinationFolderPath, OverwriteMode Overwrite, bool IgnoreWriteErrors)
        {
            // The trailing separator makes the Replace below leave a relative name, which is
            // appended to the destination.
            if (!SourceFolderPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                SourceFolderPath += System.IO.Path.DirectorySeparatorChar;

            if (!DestinationFolderPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                DestinationFolderPath += System.IO.Path.DirectorySeparatorChar;

            // The source is listed outside any try, so a missing or unreadable source throws even
            // with IgnoreWriteErrors.
            string[] files = System.IO.Directory.GetFiles(SourceFolderPath);
            string[] folders = System.IO.Directory.GetDirectories(SourceFolderPath);

            try
            {
                if (!System.IO.Directory.Exists(DestinationFolderPath))
                    System.IO.Directory.CreateDirectory(DestinationFolderPath);
            }
            catch
            {
                // When the destination cannot be created and errors are ignored, the whole folder
                // and its subfolders are skipped.
                if (!IgnoreWriteErrors) throw;
                else return;
            }

            foreach (string file in files)
            {
                try
                {
                    string Destin = DestinationFolderPath + file.Replace(SourceFolderPath, "");
                    if (System.IO.File.Exists(Destin))
                    {
                        if (Overwrite == OverwriteMode.Overwrite)
                        {
                            System.IO.File.Copy(file, Destin, true);
                        }
                        else if (Overwrite != OverwriteMode.DoNotOverwrite)
                        {
                            // we might not overwrite the file, it all depends on the conditions
                            System.IO.FileInfo FromInfo = new System.IO.FileInfo(file);
                            System.IO.FileInfo ToInfo = new System.IO.FileInfo(Destin);
                            if (Overwrite == OverwriteMode.OverwriteIfNewer)
                            {
                                // The comparison uses UTC times, so a daylight-saving change does
                                // not reorder the two files.
                                if (FromInfo.LastWriteTimeUtc > ToInfo.LastWriteTimeUtc)
                                    System.IO.File.Copy(file, Destin, true);
                            }
                            else if (Overwrite == OverwriteMode.OverwriteIfLarger)
                            {
                                if (FromInfo.Length > ToInfo.Length)
                                    System.IO.File.Copy(file, Destin, true);
                            }
                        }
                    }
                    else
                    {
                        System.IO.File.Copy(file, Destin);
                    }
                }
                catch
                {
                    if (!IgnoreWriteErrors) throw;
                }
            }

            foreach (string folder in folders)
            {
                string Destin = DestinationFolderPath + folder.Replace(SourceFolderPath, "");
                // Subfolders are copied outside the per-file try, so their own listing errors
                // still throw.
                CopyEntireFolder(folder, Destin, Overwrite, IgnoreWriteErrors);
            }
        }

        public static Point GetMiddleOfRectangle(Rectangle rect)
        {
            // Integer division rounds down, so a 5 x 5 rectangle at 0,0 gives 2,2.
            return new Point((rect.X + (rect.Width / 2)), (rect.Y + (rect.Height / 2)));
        }

        /// <summary>
        /// Rewrites Console Functions for easy global access
        /// </summary>
        static void WriteLine(string txt)
        {
            // Text goes to the WeeConsole when one exists, and always to the standard console.
            if (WeeScript.WeeConsole.Instance != null)
                WeeScript.WeeConsole.Instance.WriteLine(txt, false);
            Console.WriteLine(txt);
        }
        static void Write(string txt)
        {
            if (WeeScript.WeeConsole.Instance != null)
                WeeScript.WeeConsole.Instance.Write(txt, false);
            Console.Write(txt);
        }
        public static void DisplayError(string error)
        {
            System.Windows.Forms.MessageBox.Show(error, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Can the program open editing forms?
        /// </summary>
        public static bool IsConsoleApp
        {
            // This is also true in a forms program before its first form is shown.
            get { return System.Windows.Forms.Application.OpenForms.Count == 0; }
        }
        public static int ServiceRunCount
        {
            get { return Automation_Internals.VirtualExecutable.ServiceRuns; }
        }
        public static bool IsFirstExecution
        {
            get { return ServiceRunCount == 0; }
        }
        /// <summary>
        /// Gets the location of the folder the executable is running inside.
        /// </summary>
        public static string ApplicationFolder
        {
            get { return Application.StartupPath; }
        }
        public static string ApplicationFilename
        {
            get { return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName; }
        }

        public static void ConsoleProgressBar(string text, int CurrentProgress, int MaximumProgress)
        {
            ConsoleProgressBar(text, ((float)CurrentProgress / (float)MaximumProgress));
        }
        public static void ConsoleProgressBar(string text, float Fraction)
        {
            // The fraction is rounded to a whole percent, e.g. 0.456 gives 46.
            ConsoleProgressBar(text, (int)Math.Round(Fraction * 100f));
        }
        public static void ConsoleProgressBar(string text, int Percentile)
        {
            // The screen is cleared so every call redraws the whole display.
            Console.Clear();

            StringBuilder txt = new StringBuilder();
            // 24 lines of 80 characters each (space + 78 + space), which assumes an 80-column
            // console.
            for (int j = 0; j < 24; j++)
            {
                txt.Append(' ');
                if (j == 9) 	// Line 10: full path name of file being copied (78 length)
                {

                    if (text.Length > 78) text = text.Substring(0, 78);
                    // Padding on the left by half the free space centres the text. Ten characters
                    // get 34 spaces before them, then are padded right to 78.
                    if (text.Length < 78) text = text.PadLeft(text.Length + ((78 - text.Length) / 2));
                    if (text.Length < 78) text = text.PadRight(78);
                    txt.Append(text);
                }
                else if (j == 12)	// Line 13, 2/3s of the percentage display
                {
                    // 37 + 4 + 37 = 78 characters, with the percentage right-aligned in four.
                    txt.Append(' ', 37);
                    txt.Append((Percentile.ToString() + "%").PadLeft(4));
                    txt.Append(' ', 37);
                }
                else if (j == 13)	// Line 14, the progress bar (4 + 68 + 4)
                    // 4 spaces + [ + 68 progress bits + ] + 4 spaces
                {
                    txt.Append("    [");
                    // 50 % gives 34 of 68 marks. Percentile must be between 0 and 100, or the
                    // count of remaining marks goes negative and Append throws.
                    int nm = (int)((float)Percentile / 100 * 68);
                    char progres = '\u0010', remain = '·';
                    txt.Append(progres, nm);
                    txt.Append(remain, 68 - nm);
                    txt.Append("]    ");
                }
                else
                {
                    txt.Append(' ', 78);
                }
                txt.Append(' ');
            }
            Console.Write(txt.ToString());
        }
        /// <summary>
        /// Gets the current default font
        /// </summary>
        /// <returns></returns>
        public static Font GetDefaultFont()
        {
            // A new Font is created on each call, and the caller owns it.
            return new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular, GraphicsUnit.Point);
        }
    }
}

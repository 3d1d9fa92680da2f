// Stand-in for the script editor's console window, a separate program that is not part of this
// project. Instance stays null unless a host sets it; the text goes to standard error.
using System;

namespace WeeScript
{
	public class WeeConsole
	{
		public static WeeConsole Instance { get; set; }

		public void WriteLine(string text, bool unused)
		{
			Console.Error.WriteLine(text);
		}

		public void Write(string text, bool unused)
		{
			Console.Error.Write(text);
		}
	}
}

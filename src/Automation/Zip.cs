using System;
using System.IO;
using System.IO.Compression;

namespace Automation
{
	/// <summary>
	/// The block appended to a script executable is gzip data.
	/// </summary>
	public static class Zip
	{
		public static MemoryStream Decompress(byte[] data)
		{
			MemoryStream result=new MemoryStream();
			using(GZipStream gs=new GZipStream(new MemoryStream(data),CompressionMode.Decompress))
			{
				gs.CopyTo(result);
			}
			result.Position=0;
			return result;
		}
	}
}

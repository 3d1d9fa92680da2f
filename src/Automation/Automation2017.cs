/*
 * Defines small value and helper types: combo-box entries that display their text, ping results
 * that derive loss figures, zip entry descriptions, and embedded resources that turn stored bytes
 * back into objects. EmbeddedResource also writes an array of resources to a stream as a count
 * followed by one three-field record per resource, and reads the same layout back in the same
 * order.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.DirectoryServices;

namespace Automation
{
	/// <summary>
	/// Pairs an arbitrary key with the text a list control shows, since ToString returns Display.
	/// </summary>
	public class ComboItem
	{
		public string Display{get;set;}
		public object Key{get;set;}
		public ComboItem(object key,string display)
		{
			Key=key;
			Display=display;
		}
		public override string ToString ()
		{
			return Display;
		}
	}
	public struct PingStatistics
	{
		public int AverageTime{get;set;}
		public int PacketsSent{get;set;}
		public int PacketsLost{get;set;}
		public int PacketLoss
		{
			get
			{
				// With nothing lost the result is 0 without dividing, so a zero PacketsSent does
				// not reach the division here.
				if(PacketsLost==0)
					return 0;
				// Rounded percentage: 3 lost of 10 sent gives 0.3 * 100 = 30.
				return (int)Math.Round(((double)PacketsLost/(double)PacketsSent)*100);
			}
		}
		public bool Success
		{
			get
			{
				// True when at least one packet came back; with 0 sent and 0 lost it is false, so
				// ToString reports "100% packet loss, 0 packets".
				return PacketsLost<PacketsSent;
			}
		}
		public override string ToString ()
		{
			if(Success)
			{
				return AverageTime+"ms, "+PacketsSent+" packets, "+PacketsLost+" packets lost, "+PacketLoss+"% packet loss";
			}else{
				return "100% packet loss, "+PacketsSent+" packets";
			}
		}
	}
	[Serializable]
	public struct ZipFileItem
	{
		public bool IsFolder;
		public string Filename;
		public string PathInZip;
		public DateTime LastModifiedDate;
		public DateTime CreationDate;
		public long UncompressedSize;
		public string Extension
		{
			get
			{
				if(Filename==null)
					return null;
				// Takes text after the last dot: "a.tar.gz" gives "gz", "readme" gives "", and
				// "file." gives "".
				int pos=Filename.LastIndexOf('.');
				if(pos > -1)
				{
					return Filename.Substring(pos+1);
				}
				return "";
			}
		}
		public override string ToString ()
		{
			return Filename;
		}
	}
	[Serializable]
	public class EmbeddedResource
	{
		public string BelongsToProject{get;set;}
		public Type ResourceType{get;set;}
		public string ResourceName{get;set;}
		public byte[] Data{get;set;}
		
		public object Instantiate()
		{
			InMemoryFile render=new InMemoryFile(Data);
			// Matches only the short type name, so any type called Image, Bitmap, Icon or String
			// takes these branches, and every other type yields null.
			switch(ResourceType.Name)
			{
				case "InMemoryFile":
					return render;
				case "Image":
					System.IO.Stream imgstrm=render.GetInputStream();
					Image img=System.Drawing.Image.FromStream(imgstrm);
					return img;
				// Bitmap is decoded the same way as Image and returned as an Image.
				case "Bitmap":
					System.IO.Stream bmpstrm=render.GetInputStream();
					Image bmp=System.Drawing.Image.FromStream(bmpstrm);
					return bmp;
				case "Icon":
					System.IO.Stream iconstrm=render.GetInputStream();
					Icon icon=new System.Drawing.Icon(iconstrm);
					return icon;
				case "String":
					// Decodes Data directly rather than going through the InMemoryFile.
					return Encoding.UTF8.GetString(Data);
			}
			return null;
		}
		/// <summary>
		/// Writes type name, resource name and data in that order; _FromExecutable must read them
		/// in the same order, and BelongsToProject is not written, so resources read back have it
		/// null.
		/// </summary>
		static void _ToExecutable(EmbeddedResource resx,Stream strm)
		{
			Serializer.SerializeObject(strm,Drabevan.Reflection.Interpretor.TypeToString(resx.ResourceType));
			Serializer.SerializeObject(strm,resx.ResourceName);
			Serializer.SerializeObject(strm,resx.Data);
		}
		static byte[] _BitShift(byte[] data)
		{
			// Output has the input's length, each byte XORed with the same constant, so applying
			// it twice restores the input.
			byte[] shft=new byte[data.Length];
			byte x=0x2D;
			for(int i=0;i<shft.Length;i++)
			{
				shft[i]=(byte)(data[i] ^ x);
			}
			return shft;
		}
		static EmbeddedResource _FromExecutable(Stream strm)
		{
			EmbeddedResource resx=new EmbeddedResource();
			resx.ResourceType=Drabevan.Reflection.Reflector.FindObjectType((string)Serializer.DeSerializeObject(strm));
			resx.ResourceName=(string)Serializer.DeSerializeObject(strm);
			resx.Data=(byte[])Serializer.DeSerializeObject(strm);
			return resx;
		}
		
		/// <summary>
		/// A count comes first so FromExecutable knows how many records to read.
		/// </summary>
		public static void ToExecutable(EmbeddedResource[] resources,Stream strm)
		{
			Serializer.SerializeObject(strm,resources.Length);
			foreach(EmbeddedResource resource in resources)
			{
				_ToExecutable(resource,strm);
			}
		}
		public static EmbeddedResource[] FromExecutable(Stream strm)
		{
			int max=(int)Serializer.DeSerializeObject(strm);
			EmbeddedResource[] result=new EmbeddedResource[max];
			for(int i=0;i<max;i++)
			{
				result[i]=_FromExecutable(strm);
			}
			return result;
		}
	}
}

/*
 * Loads and saves a package holding an identifier, a script, optional HTML, resource bytes,
 * attributes and optional referenced assemblies as one gzip stream. After the identifier is
 * written in plain UTF-8 as a four-byte length and its bytes, it is turned into a key by
 * InBuilt.PasswordToKey. Script, HTML and resource bytes are each written as a length followed by
 * the bytes passed through InBuilt.EncryptData with that key, and loading passes them through the
 * same call with the same key. A flag byte before the HTML and a trailer byte before the
 * assemblies mark whether each is present. The load order in _loadStream must match the write
 * order in Save field by field.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Automation;
namespace Automation_Internals
{
	public class Package:IDisposable
	{
		public string GUID{get;set;}
		public string Script{get;set;}  
		public string PreHTML{get;set;}
		
		public WeeAppInfo AppInfo=new WeeAppInfo();
		public Dictionary<string,object> Attributes=new Dictionary<string, object>();
		
		public byte[] embeddedResourceData;
		public object[] referencedDLLs;
		/// <summary>
		/// Attributes are copied into this package's own dictionary; the byte and object arrays are
		/// kept as passed.
		/// </summary>
		public Package(string guid,string _script,string _html,Automation.WeeAppInfo _info,Dictionary<string,object> _attributes,byte[] _embeddedResourceData,object[] _referencedDLLs)
		{
			GUID=guid;
			Script=_script;
			AppInfo=_info;
			PreHTML=_html;
			foreach(KeyValuePair<string,object> e in _attributes)
			{
				Attributes.Add(e.Key,e.Value);
			}
			embeddedResourceData=_embeddedResourceData;
			referencedDLLs=_referencedDLLs;
		}
		public Package(string filename)
		{
			_loadFile(filename);
		}
		public Package(Stream strm)
		{
			_loadStream(strm);
		}
		public Package(byte[] data)
		{
			_loadBytes(data);
		}
		
		void _loadFile(string filename)
		{
			FileStream fs=new FileStream(filename,FileMode.Open,FileAccess.Read);
			try{
				_loadStream(fs);
			}finally{
				fs.Close();
				fs.Dispose();
			}
		}
		void _loadBytes(byte[] data)
		{
			MemoryStream ms=new MemoryStream(data);
			_loadStream(ms);
			ms.Close();
			ms.Dispose();
		}
		/// <summary>
		/// Reads until count bytes are in, as one Read may hand back fewer.
		/// </summary>
		static void _read(Stream strm,byte[] buffer,int offset,int count)
		{
			int read;
			// Stops early at the end of the stream, leaving the rest of the buffer as zeros
			// without an error.
			while(count>0 && (read=strm.Read(buffer,offset,count))>0)
			{
				offset+=read;
				count-=read;
			}
		}
		void _loadStream(Stream strm)
		{
			// The final argument keeps the caller's stream open after the gzip stream is closed.
			GZipStream gs=new GZipStream(strm,CompressionMode.Decompress,true);
			byte[] sizeBytes=new byte[4];
			
			_read(gs,sizeBytes,0,4);
			int size=BitConverter.ToInt32(sizeBytes,0);
			byte[] uuidData=new byte[size];
			_read(gs,uuidData,0,size);
			GUID=Encoding.UTF8.GetString(uuidData);
			
			// The key depends only on the identifier just read, so it must be derived before any
			// encrypted field is read.
			byte[] key=InBuilt.PasswordToKey(GUID);
			
			_read(gs,sizeBytes,0,4);
			size=BitConverter.ToInt32(sizeBytes,0);
			byte[] scriptData=new byte[size];
			_read(gs,scriptData,0,size);
			scriptData=InBuilt.EncryptData(scriptData,key);
			Script=Encoding.UTF8.GetString(scriptData);
			
			// Any value other than 1, including -1 at end of stream, means no HTML follows and
			// PreHTML stays null.
			if(gs.ReadByte()==1)
			{
				_read(gs,sizeBytes,0,4);
				size=BitConverter.ToInt32(sizeBytes,0);
				byte[] htmlData=new byte[size];
				_read(gs,htmlData,0,size);
				htmlData=InBuilt.EncryptData(htmlData,key);
				PreHTML=Encoding.UTF8.GetString(htmlData);
			}
			
			_read(gs,sizeBytes,0,4);
			size=BitConverter.ToInt32(sizeBytes,0);
			embeddedResourceData=new byte[size];
			_read(gs,embeddedResourceData,0,size);
			embeddedResourceData=InBuilt.EncryptData(embeddedResourceData,key);
			
			// Replaces the empty dictionary created by the field initializer.
			Attributes=(Dictionary<string,object>)Serializer.DeSerializeObject(gs);
			
			// Only 255 means assemblies follow; any other trailer byte leaves referencedDLLs null.
			if(gs.ReadByte()==255)
			{
				referencedDLLs=(object[])Serializer.DeSerializeObject(gs);
			}
			
			gs.Close();
			gs.Dispose();
		}
		public void Save(string filename)
		{
			FileStream strmFile=new FileStream(filename,FileMode.Create,FileAccess.Write);
			Save(strmFile);
			strmFile.Close();
			strmFile.Dispose();
		}
		public void Save(Stream toStream)
		{
			GZipStream gs=new GZipStream(toStream,CompressionMode.Compress,true);
			byte[] uuid=Encoding.UTF8.GetBytes(GUID);
			WriteToStream(gs,BitConverter.GetBytes(uuid.Length));
			WriteToStream(gs,uuid);
			byte[] key=InBuilt.PasswordToKey(GUID);
			byte[] script=Encoding.UTF8.GetBytes(Script);
			// The length written is that of the unencrypted bytes and loading reads exactly that
			// many, so EncryptData must return as many bytes as it is given for the fields to line
			// up.
			WriteToStream(gs,BitConverter.GetBytes(script.Length));
			WriteToStream(gs,InBuilt.EncryptData(script,key));
			if(PreHTML!=null)
			{
				gs.WriteByte(1);
				byte[] html=Encoding.UTF8.GetBytes(PreHTML);
				WriteToStream(gs,BitConverter.GetBytes(html.Length));
				WriteToStream(gs,InBuilt.EncryptData(html,key));
			}
			else
			{
				gs.WriteByte(0);
			}
			WriteToStream(gs,BitConverter.GetBytes(embeddedResourceData.Length));
			WriteToStream(gs,InBuilt.EncryptData(embeddedResourceData,key));
			
			Serializer.SerializeObject(gs,Attributes);
			
			if(referencedDLLs!=null){
				gs.WriteByte(255);
				Serializer.SerializeObject(gs,referencedDLLs);
			}else{
				// The current second is always 0 to 59, so this trailer can never equal the 255
				// marker.
				gs.WriteByte((byte)DateTime.Now.Second);
			}
			
			// Closing the gzip stream writes out the remaining compressed data; the target stream
			// stays open.
			gs.Close();
			gs.Dispose();
		}
		void WriteToStream(Stream strm,byte[] data)
		{
			strm.Write(data,0,data.Length);
		}
		/// <summary>
		/// Clears every field, so the package cannot be saved again afterwards.
		/// </summary>
		public void Dispose()
		{
			Attributes.Clear();
			embeddedResourceData=null;
			referencedDLLs=null;
			GUID=null;
			Script=null;
			PreHTML=null;
		}
	}
}

using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Automation
{
	/// <summary>
	/// Writes one object per call to a stream, to be read back in the order written.
	/// </summary>
	public static class Serializer
	{
		public static void SerializeObject(Stream strm,object obj)
		{
			new BinaryFormatter().Serialize(strm,obj);
		}
		public static object DeSerializeObject(Stream strm)
		{
			return new BinaryFormatter().Deserialize(strm);
		}
	}
}

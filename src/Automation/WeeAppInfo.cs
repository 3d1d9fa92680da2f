/*
 * Holds an app's icon, name, service interval and event flag, saved as one serialized four-item
 * list in that fixed order. FromStream reads the list back by index; a short list or a wrong type
 * stops the assignments at that item without an error, leaving it and later fields at their
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Automation;
using Point=System.Drawing.Point;
using System.Drawing;
using System.Windows.Forms;

namespace Automation
{
	[Serializable]
	public struct WeeAppInfo
	{
		public System.Drawing.Icon AppIcon{get;set;}//32x32
		public string AppName{get;set;}
		public TimeSpan ServiceInterval{get;set;}
		public bool DoEvents{get;set;}
		public void Save(Stream strm)
		{
			List<object> data=new List<object>();
			data.Add(AppIcon);
			data.Add(AppName);
			data.Add(ServiceInterval);
			data.Add(DoEvents);
			Serializer.SerializeObject(strm,data);
			data=null;
		}
		public static WeeAppInfo FromStream(Stream strm)
		{
			WeeAppInfo info=new WeeAppInfo();
			List<object> data=(List<object>)Serializer.DeSerializeObject(strm);
			try
			{
				info.AppIcon=(Icon)data[0];
				info.AppName=(string)data[1];
				info.ServiceInterval=(TimeSpan)data[2];
				info.DoEvents=(bool)data[3];
			}
			catch
			{
				
			}
			return info;
		}
	}
}

/*
 * This is a helper class for writing variables to a valid XML data stream
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Drabevan.Reflection;

namespace Automation_Internals {
	/// <summary>
	/// Emits each variable as a tab-indented XML element, nesting its members and collection items
	/// below it.
	/// </summary>
	public static class VariablesToXML {
		private const char IndentChar = '\t';
		private const string Newline = "\r\n";
		
		private const string TagRoot = "Variables";
		private const string TagVariable = "Variable";
		private const string TagProperty = "Property";
		private const string TagField = "Field";
		private const string TagItems = "Items";
		private const string TagItem = "Item";
		private const string SystemPrefix = "SYS";
		private const string XmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
		/// <summary>
		/// The writer's close also closes this MemoryStream, but ToArray still works afterwards,
		/// and StreamWriter's default UTF-8 encoding matches the decoding here.
		/// </summary>
		public static string GetString(ReflectedCollection variables, bool ShowSystemVariables, bool ShowComplexObjects){
			MemoryStream ms = new MemoryStream();
			Write(variables, ms, ShowSystemVariables, ShowComplexObjects);
			byte[] result = ms.ToArray();
			ms.Close();
			ms.Dispose();
			return Encoding.UTF8.GetString(result);
		}
		/// <summary>
		/// Closing the writer also closes the caller's stream.
		/// </summary>
		public static void Write(ReflectedCollection variables, Stream stream, bool ShowSystemVariables, bool ShowComplexObjects){
			StreamWriter wtr = new StreamWriter(stream);
			int Depth = 1;
			wtr.WriteLine(XmlHeader);
			wtr.WriteLine ("<"+TagRoot+">");
			foreach (KeyValuePair<string, Reflected> kvp in variables) {
				_write(null, Depth, kvp, wtr, ShowSystemVariables, ShowComplexObjects);
			}
			wtr.WriteLine ("</"+TagRoot+">");
			wtr.Flush ();
			wtr.Close ();
		}
		
		/// <summary>
		/// Escapes &amp; first so later entities keep their ampersand: "a&lt;b" becomes
		/// "a&amp;lt;b", not "a&amp;amp;lt;b".
		/// </summary>
		private static string StringToXml(string str){
			return str.Replace("&","&amp;").Replace("<","&lt;").Replace(">", "&gt;");
		}
		/// <summary>
		/// True only for 33-character names that start with 'i' and contain no underscore.
		/// </summary>
		private static bool isResource(string name){
			return (name[0] == 'i') && (name.Length == 33) && !name.Contains("_");
		}
		/// <summary>
		/// Writes one entry, recursing into its members at indent+1 and its collection items at
		/// indent+2.
		/// </summary>
		private static void _write(ReflectedMember container, int indent, KeyValuePair<string, Reflected> kvp, StreamWriter wtr, bool ShowSystemVariables, bool ShowComplexObjects){
			// Names starting with SYS, names matched by isResource and "App" appear only when
			// ShowSystemVariables is set.
			if((!kvp.Key.StartsWith(SystemPrefix) && !isResource(kvp.Key) && kvp.Key != "App") || ShowSystemVariables){
				// Objects with properties, other than strings, are skipped unless
				// ShowComplexObjects is set.
				if(ShowComplexObjects || kvp.Value.WrappedType == typeof(string) || !kvp.Value.HasProperties()){
					string tabs = new string(IndentChar, indent);
					string kind = TagVariable;
					// Indent 1 without a container gives Variable, deeper entries without one are
					// Item, and members take Field or Property from the member holding them.
					if(container == null){
						if(indent > 1){
							kind = TagItem;
						}
					}else{
						kind = container.IsField ? TagField : TagProperty; 
					}
					
					// A null value gets a self-closing tag, with a Type attribute only when the
					// wrapped type is known.
					if(kvp.Value.WrappedObject == null){
						if(kvp.Value.WrappedType == null){
							wtr.WriteLine(tabs + "<"+ kind + " Name=\""+kvp.Key +"\" />");
						}else{
							wtr.WriteLine(tabs + "<"+kind+" Name=\""+kvp.Key +"\" Type=\"" + kvp.Value.WrappedType.FullName +"\" />");
						}
						return;
					}else{
						wtr.Write(tabs+"<"+kind+" Name=\""+kvp.Key +"\" Type=\"" + kvp.Value.WrappedType.FullName +"\">");
					}
					if(kvp.Value.WrappedType == typeof(Automation.Forms.CustomForm) 
					   || kvp.Value.WrappedType == typeof(Automation.Forms.CustomDialog) 
					   || kvp.Value.WrappedType == typeof(System.Windows.Forms.Form)){
						// Forms get a fixed note instead of their members.
						wtr.WriteLine(Newline + tabs + IndentChar + "This is a windows form, it would be impractical to dump all information about it" + Newline + tabs + "</" + kind + ">");
						return;
					}
					if(kvp.Value.HasProperties() && kvp.Value.WrappedType != typeof(string)){
						// The opening tag was written without a line end, so nested content starts
						// on the next line.
						wtr.Write(Newline);
						
						try{
							// Members go one indent deeper and items two, so the depth limit
							// counts indent levels rather than object tiers, and items can step
							// over 4.
							if(indent >= 4){
								wtr.WriteLine(tabs + IndentChar + "... Data hidden, only showing up to 3 tiers deep");
							}else{
								foreach(ReflectedMember rfm in kvp.Value.GetAll()){
									if(rfm.IsFieldOrProperty){
										
	 									try{
	 										// Members declared with the object's own type are
	 										// skipped, and failures while reading any member are
	 										// swallowed so the rest still print.
	 										if(rfm.PropertyType != kvp.Value.WrappedType){
												Reflected refObjProp = new Reflected(kvp.Value.GetValue(rfm.Name));
												 _write(rfm, indent+1,
 												        new KeyValuePair<string, Reflected>(rfm.Name, refObjProp),
 												        wtr,
 												        ShowSystemVariables,
 												        ShowComplexObjects);
												refObjProp.Dispose();
											}
										}catch{
										}
									}
								}
							}
						}catch{
						}
						// Items are named by their position from 0; if enumeration fails, an error
						// line follows the items already written, and the Items element is still
						// closed.
						if(indent < 4 && kvp.Value.GetIterableType() != null){
							wtr.WriteLine(tabs + IndentChar + "<"+TagItems+">");
							try{
								System.Collections.IEnumerator Collection = (System.Collections.IEnumerator)kvp.Value.Execute("GetEnumerator");
								int i = 0;
								while(Collection.MoveNext()){
									Reflected refCollObj = new Reflected(Collection.Current);
									_write(null, indent+2,
										       new KeyValuePair<string, Reflected>(i.ToString(), refCollObj),
										       wtr,
										       ShowSystemVariables,
										       ShowComplexObjects);
									i++;
								}
							}catch{
								wtr.WriteLine(tabs + IndentChar + IndentChar + "ERROR: Unable to enumerate collection");
							}
							wtr.WriteLine(tabs+IndentChar+"</"+TagItems+">");
						}
						wtr.WriteLine(tabs+"</"+kind+">");
					}else{
						// Leaf values are escaped ToString text; one containing a carriage return
						// goes on its own lines, with the closing tag on a new indented line,
						// while others close on the same line.
						string val = StringToXml(kvp.Value.WrappedObject.ToString());
						if(val.Contains("\r")){
							wtr.Write(Newline + val + Newline + tabs + "</"+kind+">\r\n");
						}else{
							wtr.Write(val + "</"+kind+">\r\n");
						}
					}
				}
			}
		}
	}
}

/*
 * Stores wrapped values by variable name in a dictionary, with an indexer that adds or replaces
 * and returns null for unknown names; enumeration yields name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Drabevan.Reflection {
	public class ReflectedCollection : IEnumerable<KeyValuePair<string,Reflected>> {
		public Reflected this[string varname]{
			get{
				if(vars.ContainsKey(varname)){
					return vars[varname];
				} else {
					return null;
				}
			}
			set{
				if(vars.ContainsKey(varname)){
					vars[varname] = value;
				} else {
					vars.Add(varname,value);
				}
			}
		}
		public bool ContainsKey(string varname){
			return vars.ContainsKey(varname);
		}
		public int Count{
			get{
				return vars.Count;
			}
		}
		/// <summary>
		/// Walks the keys in the dictionary's enumeration order to the given position, throwing
		/// IndexOutOfRangeException for a negative or too-large index.
		/// </summary>
		public string GetKey(int index){
			int i = 0;
			foreach(string name in vars.Keys){
				if(i == index){
					return name;
				}
				i++;
			}
			throw new IndexOutOfRangeException();
		}
		private Dictionary<string,Reflected> vars = new Dictionary<string, Reflected>();
		public IEnumerator<KeyValuePair<string,Reflected>> GetEnumerator (){
			return vars.GetEnumerator();
		}
		public void Clear(){
			vars.Clear();
		}
		public void RemoveKey(string varname){
			vars.Remove(varname);
		}

		/// <summary>
		/// Non-generic enumeration returns the same pair enumerator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator (){
			return this.GetEnumerator();
		}
	}
}

/*
 * Holds either an object or a bare type and passes member lookups, reads, writes and calls on to
 * Reflector. Whether an object is held decides between the static and instance variants. Building
 * from an object records its runtime type, so a null object leaves both properties null. Building
 * from a type leaves the object null, which sends every read, write and call down the static path.
 * Indexed reads always take the instance path, and Dispose only drops both references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Drabevan.Reflection {
	/// <summary>
	/// The interpreter's wrapper of one value: an instance, or a type whose static members are
	/// used when no instance is held.
	/// </summary>
	public class Reflected : IDisposable {
		public object WrappedObject { get; private set; }
		public Type WrappedType { get; private set; }

		public Reflected(object obj){
			WrappedObject = obj;
			WrappedType = obj == null ? null : obj.GetType();
		}
		public Reflected(Type type){
			WrappedType = type;
		}
		/// <summary>
		/// This is also true for a Reflected built from a null object, so such calls reach the
		/// static Reflector methods with a null type.
		/// </summary>
		private bool IsStatic {
			get { return WrappedObject == null; }
		}
		public bool HasMember(string name){
			return GetMember(name).Length > 0;
		}
		public ReflectedMember[] GetMember(string name){
			return Reflector.GetMember(WrappedType, name);
		}
		public ReflectedMember[] GetAll(){
			return Reflector.GetAll(WrappedType);
		}
		public object GetValue(string name){
			if(IsStatic){
				return Reflector.GetStaticValue(WrappedType, name);
			}
			return Reflector.GetValue(WrappedObject, name);
		}
		public void SetValue(string name, object value){
			if(IsStatic){
				Reflector.SetValue(WrappedType, name, value);
			}else{
				Reflector.SetValue(WrappedObject, name, value);
			}
		}
		public object Execute(string name, params object[] args){
			if(IsStatic){
				return Reflector.ExecuteStatic(WrappedType, name, args);
			}
			return Reflector.Execute(WrappedObject, name, args);
		}
		public object GetItem(string property, object[] index){
			return Reflector.GetItem(WrappedObject, property, index);
		}
		public bool HasProperties(){
			return WrappedType != null && WrappedType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Length > 0;
		}
		/// <summary>
		/// The element type of an enumerable type, or null when the type cannot be enumerated.
		/// </summary>
		public Type GetIterableType(){
			if(WrappedType == null){
				return null;
			}
			if(WrappedType.IsArray){
				return WrappedType.GetElementType();
			}
			// Takes the argument of the first IEnumerable<T> that GetInterfaces lists. A List<int>
			// gives int and a string gives char. For a type implementing IEnumerable<T> for
			// several T, that listing order decides.
			foreach(Type i in WrappedType.GetInterfaces()){
				if(i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)){
					return i.GetGenericArguments()[0];
				}
			}
			// Non-generic collections such as ArrayList fall back to object.
			return typeof(IEnumerable).IsAssignableFrom(WrappedType) ? typeof(object) : null;
		}
		public void Dispose(){
			WrappedObject = null;
			WrappedType = null;
		}
	}
}

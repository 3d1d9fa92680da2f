using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Drabevan.Reflection {
	/// <summary>
	/// Static class that provides a gateway to reflection. Built for flexibility.
	/// </summary>
	public static class Reflector {
		/// <summary>
		/// Used to store and look up all named methods and fields to ignore.
		/// </summary>
		private static string[] ignoredMethods = new string[] { "MemberwiseClone", 
			"Finalize", "GetType", "GetHashCode", "Equals" }; // Things we don't want the user to see. Ever.

		/// <summary>
		/// The Namespace that's searched for objects first when finding types. Defaults to the current/entry/executing assembly.
		/// </summary>
		public static string DefaultNamespaceToSearch = Assembly.GetEntryAssembly().FullName.Split(',')[0];
		/// <summary>
		/// These are additional assemblies search for types when not found in the DefaultNamespaceToSearch.
		/// </summary>
		public static List<string> AdditionalNamespacesToSearch = new List<string>();
		/// <summary>
		/// Used to keep track of explicitly loaded assemblies with ImportDLL, and are searched for last.
		/// </summary>
		private static List<Assembly> AdditionalLoadedAssemblies = new List<Assembly>();
		
		/// <summary>
		/// Parallel to AdditionalLoadedAssemblies: entry i holds the namespaces searched inside
		/// assembly i, so both lists must always be added to and removed from at the same index.
		/// </summary>
		private static List<List<string>> AdditionalLoadedNamespaces = new List<List<string>>();
		
		/// <summary>
		/// Loads the file and records the namespace against it; loading the same assembly again
		/// only appends the namespace, so a repeated namespace can appear twice in the list.
		/// </summary>
		public static void ImportDLL(string Namespace, string DLL){
			Assembly asm = Assembly.LoadFile(DLL);
			int lookup = -1;
			for(int i=0;i<AdditionalLoadedAssemblies.Count;i++){
				if(AdditionalLoadedAssemblies[i].FullName == asm.FullName){
					lookup = i;
				}
			}
			// Assemblies are matched by FullName here, not by reference, so two loads of one file
			// share one namespace list.
			if(lookup == -1){
				AdditionalLoadedAssemblies.Add(asm);
				AdditionalLoadedNamespaces.Add(new List<string>(new string[]{Namespace}));
			}else{
				AdditionalLoadedNamespaces[lookup].Add(Namespace);
			}
		}
		/// <summary>
		/// Registers the assembly and namespace of an existing type so that short names from that
		/// namespace resolve through FindObjectTypeFromDLLs.
		/// </summary>
		public static void ImportType(Type prototype){
			Assembly asm = prototype.Assembly;
			if(!AdditionalLoadedAssemblies.Contains(asm)){
				AdditionalLoadedAssemblies.Add(asm);
				AdditionalLoadedNamespaces.Add(new List<string>(new string[]{prototype.Namespace}));
			}else{
				int lookup = AdditionalLoadedAssemblies.IndexOf(asm);
				if(!AdditionalLoadedNamespaces[lookup].Contains(prototype.Namespace)){
					AdditionalLoadedNamespaces[lookup].Add(prototype.Namespace);
				}
			}
		}
		
		public static void ImportAssembly(Assembly asm, List<string> Namespaces){
			if(!AdditionalLoadedAssemblies.Contains(asm)){
				AdditionalLoadedAssemblies.Add(asm);
				// The caller's list is stored as it is, so later changes the caller makes to it
				// also change what is searched.
				AdditionalLoadedNamespaces.Add(Namespaces);
			}else{
				int target = AdditionalLoadedAssemblies.IndexOf(asm);
				foreach(string ns in Namespaces){
					if(!AdditionalLoadedNamespaces[target].Contains(ns)){
						AdditionalLoadedNamespaces[target].Add(ns);
					}
				}
			}
		}
		/// <summary>
		/// Namespaces are removed first and then the assembly, both at the same index, to keep the
		/// two parallel lists aligned.
		/// </summary>
		public static void DropAssembly(Assembly asm){
			if(AdditionalLoadedAssemblies.Contains(asm)){
				int lookup = AdditionalLoadedAssemblies.IndexOf(asm);
				AdditionalLoadedNamespaces.RemoveAt(lookup);
				AdditionalLoadedAssemblies.RemoveAt(lookup);
			}
		}
		
		/// <summary>
		/// Tries the bare name in each imported assembly first, then each registered namespace
		/// prefix; the first match wins, in import order.
		/// </summary>
		private static Type FindObjectTypeFromDLLs(string name){
			for(int i=0;i<AdditionalLoadedAssemblies.Count;i++){
				Type type = AdditionalLoadedAssemblies[i].GetType(name);
				if(type == null){
					for(int j=0;j<AdditionalLoadedNamespaces[i].Count;j++){
						type = AdditionalLoadedAssemblies[i].GetType(AdditionalLoadedNamespaces[i][j] + '.' + name);
						if(type != null){
							return type;
						}
					}
				}else{
					return type;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Imported assemblies come first, then the default assembly, then each additional name;
		/// Assembly.Load throws if any of those names cannot be loaded.
		/// </summary>
		public static Assembly[] GetAllAssemblies(){
			List<Assembly> asms = new List<Assembly>();
			if(AdditionalLoadedAssemblies.Count > 0){
				asms.AddRange(AdditionalLoadedAssemblies.ToArray());
			}
			asms.Add(Assembly.Load(DefaultNamespaceToSearch));
			foreach(string ns in AdditionalNamespacesToSearch){
				asms.Add(Assembly.Load(ns));
			}
			return asms.ToArray();
		}

		/// <summary>
		/// Converts a value to another compatible type.
		/// </summary>
		/// <param name="obj">Value to convert.</param>
		/// <param name="toType">Type to convert to.</param>
		/// <returns>Converted value.</returns>
		public static object Cast(object obj, Type toType)
		{
			if (toType == null)
				throw new InvalidCastException("Unable to resolve target type");			
			// A null value passes through unconverted, even for value types, so the caller gets
			// null back rather than an exception.
			if (obj == null || toType.IsAssignableFrom(obj.GetType())) {
				return obj;
			}
			try {
				return Convert.ChangeType(obj, toType);
			} catch {
				// Try parse cast
				try{
					// A string goes to the target type's own Parse.
					if (obj.GetType() == typeof(string)) {
						Reflected p = new Reflected (toType);
						if (p.HasMember ("Parse")) {
							return p.Execute ("Parse", new object[]{ obj });
						}
					}
					if (toType == typeof(string)) {
						return obj.ToString ();
					}
				}catch{
					throw;
				}
				// Handle specific case to convert a List to an Array, and vice versa
				try {
					Type objType = obj.GetType ();
					// Array-to-List conversion goes through the List constructor that takes the
					// array; it needs one generic argument per array rank, so only single-rank
					// arrays qualify.
					if (toType.IsGenericType && objType.IsArray && toType.Name.StartsWith ("List`")) {
						if (toType.GetGenericArguments ().Length == objType.GetArrayRank () && toType.DeclaringType == objType.DeclaringType) {
							return Instantiate (toType, new object[] { obj });
						} else {
							throw;
						}
					} else if (toType.IsArray && objType.IsGenericType && objType.Name.StartsWith ("List`")) {
						if (toType.GetArrayRank () == objType.GetGenericArguments ().Length && toType.DeclaringType == objType.DeclaringType) {
							// Only the List-to-array direction calls ToArray on the list itself.
							return new Reflected(obj).Execute("ToArray");
						} else {
							throw;
						}
					} else {
						throw;
					}
				} catch {
				}
				// Enums are created at their default value and then the runtime's value__ field is
				// overwritten with the raw number.
				if (toType.IsEnum) {
					object enumValue = Instantiate(toType);
					SetFieldValue (enumValue, "value__", obj);
					return enumValue;
				} else {
					throw;
				}
			}
		}


		public static object Instantiate(Type objectType) {
			return Activator.CreateInstance(objectType);
		}
		
		public static object Instantiate(Type objectType, object[] Params){
			return Activator.CreateInstance(objectType, Params);
		}

		/// <summary>
		/// Resolves a type by its name, ignoring case
		/// </summary>
		/// <param name="name">'Fully-qualified' type name</param>
		/// <returns>The resolved type, or null if not found</returns>
		public static Type GetObjectType(string name) {
			return Type.GetType (name, false, true);
		}
		/// <summary>
		/// The lookups run in a fixed order and the first hit wins: array syntax, generic syntax,
		/// an exact name, System., the default namespace, additional namespaces, shorthand
		/// keywords, fixed names, imported DLLs, then direct assembly loads. Lookups through
		/// Type.GetType ignore case.
		/// </summary>
		public static Type FindObjectType(string name){
			Type type = null;
			// The array test comes before the generic test so that "List<int>[]" is treated as an
			// array of a generic type.
			if(type == null && name.EndsWith("]")){
				type = FindObjectTypeArray(name);
			}
			if(type == null && name.EndsWith(">")){
				type = FindObjectTypeGenerics(name);
			}
			if(type == null){
				type = Type.GetType(name, false, true);
			}
			if(type == null){
				type = Type.GetType("System." + name, false, true);
			}
			if(type == null){
				type = Type.GetType(DefaultNamespaceToSearch + "." + name, false, true);
			}
			if(type == null){
				int i = 0;
				while(type == null && i < AdditionalNamespacesToSearch.Count){
					type = Type.GetType(AdditionalNamespacesToSearch[i++] + "." + name, false, true);
				}
			}
			if(type == null){
				type = FindObjectTypeShorthand(name);
			}
			if(type == null){
				type = FindObjectTypeFix(name);
			}
			if(type == null){
				type = FindObjectTypeFromDLLs(name);
			}
			if(type == null){
				type = FindObjectTypeElusive(name);
			}
			return type;
		}

		private static Type FindObjectTypeShorthand(string name){
			switch(name){
				case "int": return typeof(int);
				case "float" : return typeof(float);
				case "double" : return typeof(double);
				case "string" : return typeof(string);
				case "decimal" : return typeof(decimal);
				case "long" : return typeof(long);
				case "char" : return typeof(char);
				case "bool" : return typeof(bool);
				case "byte": return typeof(byte);
				case "object": return typeof(object);
				default: break;
			}
			return null;
		}
		
		private static Type FindObjectTypeFix(string name){
			if(name.Contains(".")){
				// Only the last dotted segment is matched, so "Foo.Color" still resolves to
				// System.Drawing.Color.
				name = name.Substring(name.LastIndexOf(".")+1);
			}
			switch(name){
				case "Color": return typeof(System.Drawing.Color);
				case "Point": return typeof(System.Drawing.Point);
				case "Rectangle": return typeof(System.Drawing.Rectangle);
				case "Size": return typeof(System.Drawing.Size);
				case "PointF": return typeof(System.Drawing.PointF);
				case "SizeF": return typeof(System.Drawing.SizeF);
				case "RectangleF": return typeof(System.Drawing.RectangleF);
				case "Bitmap": return typeof(System.Drawing.Bitmap);
				case "Image": return typeof(System.Drawing.Image);
				case "Icon": return typeof(System.Drawing.Icon);
				case "Graphics": return typeof(System.Drawing.Graphics);
				case "SolidBrush": return typeof(System.Drawing.SolidBrush);
				case "Pen": return typeof(System.Drawing.Pen);
				case "Form": return typeof(System.Windows.Forms.Form);
				case "MessageBox": return typeof(System.Windows.Forms.MessageBox);
				case "DialogResult": return typeof(System.Windows.Forms.DialogResult);
				case "MessageBoxButtons": return typeof(System.Windows.Forms.MessageBoxButtons);
				case "MessageBoxIcon": return typeof(System.Windows.Forms.MessageBoxIcon);
				case "MessageBoxOptions": return typeof(System.Windows.Forms.MessageBoxOptions);
				case "MessageBoxDefaultButton": return typeof(System.Windows.Forms.MessageBoxDefaultButton);
				case "ThreadPriority": return typeof(System.Threading.ThreadPriority);
				case "Keys": return typeof(System.Windows.Forms.Keys);
				case "MouseButtons": return typeof(System.Windows.Forms.MouseButtons);
				case "Label" : return typeof(System.Windows.Forms.Label);
				case "ConsoleColor" : return typeof(System.ConsoleColor);
				case "ConsoleKey" : return typeof(System.ConsoleKey);
				case "ConsoleSpecialKey": return typeof(System.ConsoleSpecialKey);
				case "SpecialFolder": return typeof(System.Environment.SpecialFolder);
				case "Uri": return typeof(System.Uri);
				// Open generic definitions are returned so that FindObjectTypeGenerics can close
				// them with MakeGenericType.
				case "List" : return typeof(List<>);
				case "Dictionary" : return typeof(Dictionary<,>);
				case "SortedList" : return typeof(SortedList<,>);
				case "Stack" : return typeof (Stack<>);
				case "HashSet" : return typeof(HashSet<>);
				case "LinkedList" : return typeof(LinkedList<>);
				case "Queue" : return typeof(Queue<>);
				default: break;
			}
			return null;
		}

		/// <summary>
		/// Splits the arguments at commas only at nesting depth 1, so
		/// "Dictionary&lt;string,List&lt;int&gt;&gt;" gives two arguments, string and
		/// List&lt;int&gt;. Each argument is resolved recursively, and scanning stops at the
		/// matching '&gt;'.
		/// </summary>
		private static Type FindObjectTypeGenerics(string name){
			int offset = name.IndexOf("<");
			if(offset > -1){
				string TypeName = name.Substring(0,offset);
				List<Type> typeArgs = new List<Type>();
				int argStart = offset;
				int depth = 0;
				for(int i = argStart; i < name.Length; i++){
					char c = name[i];
					switch(c){
						case '<' : 
							depth++;
							break;
						case '>' : 
							depth--;
							if(depth == 0){
								string arg = name.Substring(argStart+1,i-argStart-1);
								typeArgs.Add(FindObjectType(arg.Trim()));
								argStart = i;
								// Setting i past the end ends the loop once the outer closing '>'
								// has been found.
								i = name.Length;
							} else {
								break;
							}
							break;
						case ',' : 
							if(depth == 1){
								string arg = name.Substring(argStart+1,i-argStart-1);
								typeArgs.Add(FindObjectType(arg.Trim()));
								argStart = i;
							}
							break;
					}
				}
				Type baseType = FindObjectType(TypeName);
				// Throws NullReferenceException if the base name does not resolve.
				return baseType.MakeGenericType(typeArgs.ToArray());
			}
			return null;
		}
		
		private static Type FindObjectTypeArray(string name){
			if(name.EndsWith("]")){
				string ArrayBase = name.Substring(0, name.IndexOf('['));
				Type arrayed = FindObjectType(ArrayBase);
				if(arrayed != null){
					// Exactly "[]" after the base gives a vector type; anything longer is read one
					// bracket group at a time.
					if(name.Length == ArrayBase.Length + 2){
						return arrayed.MakeArrayType();
					} else {
						int rank = 1;
						// Each bracket group becomes one array dimension and commas count the
						// rank: "int[,][]" gives a two-dimensional array wrapped in a
						// one-dimensional array.
						for(int i = name.IndexOf('[')+1; i < name.Length;i++){
							if(name[i] == ','){
								rank++;
							} else if(name[i] == ']'){
								// A group without commas is a plain vector; MakeArrayType(1)
								// would give a different, multi-dimensional type of rank 1.
								arrayed = rank == 1 ? arrayed.MakeArrayType() : arrayed.MakeArrayType(rank);
								rank = 1;
							}
						}
						return arrayed;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// This is the last resort and loads assemblies by name. For "A.B.C" it loads assembly
		/// "A.B" and looks up "A.B.C" in it; load failures are swallowed.
		/// </summary>
		private static Type FindObjectTypeElusive(string name){
			Type found = null;
			try{
				found = Assembly.Load(DefaultNamespaceToSearch).GetType(DefaultNamespaceToSearch + "." + name);
			}catch{
			}
			if(found != null){
				return found;
			}
			if(name.Contains(".")){
				try{
					string asmName = name.Substring(0, name.LastIndexOf("."));
					found = Assembly.Load(asmName).GetType(name);
				}catch{
				}
				if(found != null){
					return found;
				}
			}else{
				foreach(string ns in AdditionalNamespacesToSearch){
					try{
						found = Assembly.Load(ns).GetType(name);
						if(found != null){
							return found;
						}
					}catch{
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Gets all externally visible members for a type
		/// </summary>
		/// <param name="ObjectType">Type of object to inspect</param>
		/// <returns>Reflected members in array</returns>
		public static ReflectedMember[] GetPublic(Type ObjectType) {
			List<ReflectedMember> memberInfos = new List<ReflectedMember>(); // Member list to be returned
			MethodInfo[] methodInfos = ObjectType.GetMethods (); // Get methods
			PropertyInfo[] propertyInfos = ObjectType.GetProperties (); // Get properties
			FieldInfo[] fieldInfos =
				ObjectType.GetFields (BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public); // Get fields

			foreach (PropertyInfo propertyInfo in propertyInfos) {
				memberInfos.Add(new ReflectedMember(propertyInfo));
			}
			foreach (FieldInfo fieldInfo in fieldInfos) {
				memberInfos.Add(new ReflectedMember(fieldInfo));
			}
			foreach (MethodInfo methodInfo in methodInfos) {
				// Property accessors are skipped because the properties themselves are already
				// listed above.
				if(Array.IndexOf(ignoredMethods, methodInfo.Name) == -1 /* Ignore those runtime methods! */
				   && !methodInfo.Name.StartsWith("get_") // Ignore these
				   && !methodInfo.Name.StartsWith("set_")){ // and these autogenerated methods
					memberInfos.Add(new ReflectedMember(methodInfo)); // Add the rest
				}
			}

			return memberInfos.ToArray(); // Return results
		}
		
		/// <summary>
		/// Gets all privately bound members for a type
		/// </summary>
		/// <param name="ObjectType">Type of object to inspect</param>
		/// <returns>Reflected members in array</returns>
		public static ReflectedMember[] GetPrivate(Type ObjectType) {
			List<ReflectedMember> memberInfos = new List<ReflectedMember>(); // Member list to be returned
			MethodInfo[] methodInfos = ObjectType.GetMethods (BindingFlags.Instance | BindingFlags.NonPublic); // Get methods
			FieldInfo[] fieldInfos = ObjectType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic); // Get Fields
			
			foreach (MethodInfo methodInfo in methodInfos) {
				if(Array.IndexOf(ignoredMethods, methodInfo.Name) == -1){ /* Ignore those runtime methods! */
					memberInfos.Add(new ReflectedMember(methodInfo)); // Add the rest
				}
			}
			foreach(FieldInfo fi in fieldInfos){
				// Compiler-made backing fields of auto-properties are skipped.
				if(!fi.Name.EndsWith("__BackingField")){
					memberInfos.Add(new ReflectedMember(fi));
				}
			}
			
			return memberInfos.ToArray(); // Return results
		} 
		
		/// <summary>
		/// Gets all constructors for a type
		/// </summary>
		/// <param name="ObjectType">Type of object to inspect</param>
		/// <returns>Reflected members in array</returns>
		public static ReflectedMember[] GetConstructors(Type ObjectType) {
			List<ReflectedMember> memberInfos = new List<ReflectedMember>();
			ConstructorInfo[] constructorInfos = ObjectType.GetConstructors();
			foreach (ConstructorInfo constructorInfo in constructorInfos) {
				memberInfos.Add(new ReflectedMember(constructorInfo));
			}
			return memberInfos.ToArray();
		}
		
		/// <summary>
		/// a combination of GetPublic and GetPrivate. Gets all public and private
		/// members
		///  
		/// </summary>
		/// <param name="ObjectType">Type of object to inspect</param>
		/// <returns>Reflected members in array</returns>
		public static ReflectedMember[] GetAll(Type ObjectType){
			List<ReflectedMember> members = new List<ReflectedMember>();
			members.AddRange(GetConstructors(ObjectType)); // Constructors
			members.AddRange(GetPublic(ObjectType)); // Public members
			members.AddRange(GetPrivate(ObjectType)); // Private members
			return members.ToArray();
		}
		
		/// <summary>
		/// Gets an array of members by their name. Usefull for overloaded methods.
		/// </summary>
		/// <param name="ObjectType">Type of object to inspect</param>
		/// <param name="member">Member name</param>
		/// <returns>Reflected members in array</returns>
		public static ReflectedMember[] GetMember(Type ObjectType, string member){
			// Any other member kind, such as an event or nested type, leaves a null slot in the
			// returned array.
			MemberInfo[] mi = ObjectType.GetMember(member);
			ReflectedMember[] rfm = new ReflectedMember[mi.Length];
			for(int i = 0; i< mi.Length; i++){
				if(mi[i].MemberType == MemberTypes.Method){
					rfm[i] = new ReflectedMember((MethodInfo)mi[i]);
				}else if(mi[i].MemberType == MemberTypes.Field){
					rfm[i] = new ReflectedMember((FieldInfo)mi[i]);
				}else if(mi[i].MemberType == MemberTypes.Property){
					rfm[i] = new ReflectedMember((PropertyInfo)mi[i]);
				}
			}
			return rfm;
		}
				
		/// <summary>
		/// Sets the value of an object property
		/// </summary>
		/// <param name="obj">Object containing property</param>
		/// <param name="property">Property to set</param>
		/// <param name="value">Value to change to</param>
		public static void SetPropertyValue(object obj, string property, object value){
			obj.GetType().GetProperty(property).SetValue(obj,value,null);
		}
		
		/// <summary>
		/// Returns the value for a property
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="property">Property to retrieve</param>
		/// <returns>The value of the property as an object</returns>
		public static object GetPropertyValue(object obj, string property){
			return obj.GetType().GetProperty(property).GetValue(obj,null);
		}
		
		public static object GetItem(object obj, string property, object[] index){
			// Finds the indexer overload from the runtime types of the index values; a null index
			// entry throws here.
			return obj.GetType().GetProperty(property, ParamTypes(index)).GetValue(obj, index);
		}
		
		private static Type[] ParamTypes(object[] Params){
			Type[] Types = new Type[Params.Length];
			for(int i = 0; i< Params.Length; i++){
				Types[i] = Params[i].GetType();
			}
			return Types;
		}
		/// <summary>
		/// Sets a value for a field on an object
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="field">Field to set</param>
		/// <param name="value">Value to set</param>
		public static void SetFieldValue(object obj, string field, object value){
			obj.GetType().GetField(field).SetValue(obj,value);
		}
		
		/// <summary>
		/// Returns the value of a field
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="field">Field to retrieve</param>
		/// <returns>The value stored in the field</returns>
		public static object GetFieldValue(object obj, string field){
			return obj.GetType().GetField(field).GetValue(obj);
		}
		
		/// <summary>
		/// Sets a value for a field or property on an object
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="fieldORproperty">Field or Property name</param>
		/// <param name="value">Value to set to</param>
		public static void SetValue(object obj, string fieldORproperty, object value){
			// A property is tried before a field. If the raw value is rejected with an
			// ArgumentException, it is converted with Cast to the member's type and set again.
			Type t = obj.GetType();
			PropertyInfo pi = t.GetProperty(fieldORproperty);
			try{
				if(pi != null){
					pi.SetValue(obj, value, null);
				}else{
					t.GetField(fieldORproperty).SetValue(obj, value);
				}
			}catch(ArgumentException){
				if(pi != null){
					pi.SetValue(obj, Cast(value, pi.PropertyType), null);
				}else{
					t.GetField(fieldORproperty).SetValue(obj, Cast(value, t.GetField(fieldORproperty).FieldType));
				}
			}
		}

		/// <summary>
		/// Sets the value of a static field or property on a type
		/// </summary>
		/// <param name="static_type">The static type on which the field is defined</param>
		/// <param name="fieldORproperty">The static field or property to set</param>
		/// <param name="value">Value to set to</param>
		public static void SetValue(Type static_type, string fieldORproperty, object value){
			Type t = static_type;
			PropertyInfo pi = t.GetProperty(fieldORproperty);
			try{
				if(pi != null){
					pi.SetValue(null, value, null);
				}else{
					t.GetField(fieldORproperty).SetValue(null, value);
				}
			}catch(ArgumentException){
				if(pi != null){
					pi.SetValue(null, Cast(value, pi.PropertyType), null);
				}else{
					t.GetField(fieldORproperty).SetValue(null, Cast(value, t.GetField(fieldORproperty).FieldType));
				}
			}
		}
		
		/// <summary>
		/// Retrieves the value of a field or property on an object
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="fieldORproperty">Field or property to retrieve</param>
		/// <returns>The value stored in the field or property</returns>
		public static object GetValue(object obj, string fieldORproperty){
			Type t = obj.GetType();
			PropertyInfo pi = null;
			try{
				pi = t.GetProperty(fieldORproperty);
			}catch(AmbiguousMatchException){
				// When the name is ambiguous, for example a property hidden by a derived class,
				// the one declared on the runtime type itself is taken.
				pi = t.GetProperty(fieldORproperty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			}
			if(pi != null){
				return pi.GetValue(obj, null);
			}else{
				FieldInfo fi = t.GetField(fieldORproperty);
				if(fi != null){
					return fi.GetValue(obj);
				} else {
					throw new KeyNotFoundException("Can't find field or property '"+fieldORproperty+"' for '"+t.ToString()+"'");
				}
			}
		}

		/// <summary>
		/// Returns the value of a static field or property on a type. If the static type is an enumeration, the field or property specified will 
		/// be interpreted as an enumeration value.
		/// </summary>
		/// <param name="t">Type containing the static field or property</param>
		/// <param name="fieldORproperty">The static field or property to retrieve</param>
		public static object GetStaticValue(Type t, string fieldORproperty){
			if (t.IsEnum) {
				return Enum.Parse(t, fieldORproperty);
			} else {
				PropertyInfo pi = t.GetProperty (fieldORproperty);
				if (pi != null) {
					return pi.GetValue (null, null);
				} else {
					FieldInfo fi = t.GetField (fieldORproperty);
					if (fi != null) {
						return fi.GetValue (null);
					} else {
						throw new KeyNotFoundException ("Can't find static field or property '" + fieldORproperty + "' for '" + t.ToString () + "'");
					}
				}
			}
		}
		
		/// <summary>
		/// Performs an operation between two objects, returning the result. Supports
		/// concatenation, addition, subtraction, multiplication, division, modulo and power.
		/// </summary>
		/// <param name="obj1">First object</param>
		/// <param name="obj2">Second object</param>
		/// <param name="op">Operator</param>
		/// <returns>Resultant object from the operation</returns>
		public static object UseOperator(object obj1, object obj2, char op){
			// '&' always concatenates; '+' also concatenates when either side is a string. A null
			// operand throws here.
			if(op == '&' || (op == '+' && (obj1 is string || obj2 is string))){
				return obj1.ToString() + obj2.ToString();
			}else {
				// 	Above test determines + vs & if one of the two parameters is a string.
				if(op == '+' && obj1.GetType().IsEnum){
					Type enumType = Enum.GetUnderlyingType(obj1.GetType());
					if(enumType == typeof(int)){
						return Cast((int)obj1 | (int)obj2, obj1.GetType());
					}else if(enumType == typeof(byte)){
						return Cast((byte)obj1 | (byte)obj2, obj1.GetType());
					}else if(enumType == typeof(long)){
						return Cast((long)obj1 | (long)obj2, obj1.GetType());
					} else {
						// Primitives have no op_BitwiseOr, so other underlying types combine as long.
						return Enum.ToObject(obj1.GetType(), Convert.ToInt64(obj1) | Convert.ToInt64(obj2));
					}
				}
				// The result is cast back to the left operand's type, so 7 / 2 with int operands
				// gives 3.5 and then Convert rounds it to 4, and 2.5 rounds to 2 under banker's
				// rounding.
				Type t = obj1.GetType ();
				// Both operands pass through their string form and are parsed in the current
				// culture.
				double val1 = double.Parse (obj1.ToString ());
				double val2 = double.Parse (obj2.ToString ());				
				switch (op) {
				case '+' :
					return Cast (val1 + val2, t);
				case '-' :
					return Cast (val1 - val2, t);
				case '/' :
					return Cast (val1 / val2, t);
				case '*' :
					return Cast (val1 * val2, t);
				case '%' :
					return Cast (val1 % val2, t);
				case '^' :
					return Cast (Math.Pow (val1, val2), t);
				default: throw new NotSupportedException ("Operator " + op + " is not supported");
				}
			}
		}
		
		/// <summary>
		/// Invokes a method from an object
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="method">Method to invoke</param>		
		/// <returns>The return value of the method</returns>
		public static object Execute(object obj, string method){
			return Execute(obj, method, null);
		}
		
		/// <summary>
		/// Invokes a method from an object
		/// </summary>
		/// <param name="obj">Source object</param>
		/// <param name="method">Method to invoke</param>
		/// <param name="parameters">Method parameters</param>
		/// <returns>The return value of the method</returns>
		public static object Execute(object obj,string method, object[] parameters){
			try{
				// Without parameter types GetMethod throws AmbiguousMatchException on any
				// overloaded name, which sends the call to the signature-matched lookup below.
				return obj.GetType().GetMethod(method).Invoke(obj, parameters);
			}catch(AmbiguousMatchException){
				Type[] types = new Type[parameters == null ? 0 : parameters.Length];
				for(int i = 0; i < types.Length; i++){
					if(parameters[i] == null){
						// A null argument has no type to match a signature by, so the runtime's
						// binder chooses the overload, as in ExecuteStatic.
						try{
							return obj.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, obj, parameters);
						}catch(TargetInvocationException tex){
							throw tex.InnerException;
						}
					}else{
						types[i] = parameters[i].GetType();
					}
				}
				MethodInfo m = obj.GetType().GetMethod(method, types);
				if(m != null){
					try{
						return m.Invoke(obj, parameters);
					}catch(TargetInvocationException tex){
						// Unwraps the invocation so the script sees the method's own exception;
						// rethrowing this way replaces that exception's stack trace.
						throw tex.InnerException;
					}
				} else {
					throw new MissingMemberException("Unable to find that method signature for '"+method+"' in object '"+obj.GetType()+"'");				
				}
			}catch(TargetInvocationException tex){
					throw tex.InnerException;
			}
		}
		
		/// <summary>
		/// Despite the type argument being passed as target, BindingFlags.InvokeMethod with no
		/// Static or Public flag is used as given.
		/// </summary>
		public static object ExecuteStatic(Type type, string method, object[] parameters){
			try{
				return type.InvokeMember(method, BindingFlags.InvokeMethod, null, type, parameters);
			}catch(TargetInvocationException tex){
				throw tex.InnerException;
			}
		}
	}
}

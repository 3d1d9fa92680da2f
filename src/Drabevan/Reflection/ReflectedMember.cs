/*
 * Wraps one reflected member (a method, property, constructor or field) and renders it as a
 * readable signature. Each constructor sets one of four info properties, and the Is* properties
 * test which one is non-null. The other properties dispatch on those tests to the matching info,
 * checking property, constructor, field and then method. LongName, which ToString returns, joins
 * AccessModifier, a type name, the member name and the parameter list.
 */
using System;
using System.Reflection;

namespace Drabevan.Reflection
{
    public class ReflectedMember
    {
        private MethodInfo mi;
        /// <summary>
        /// The public setters allow more than one info to be set; the dispatch order then decides
        /// which one is used.
        /// </summary>
        public MethodInfo mInfo
        {
            get
            {
                return mi;
            }
            set
            {
                mi=value;
            }
        }

        private PropertyInfo pi;
        public PropertyInfo pInfo
        {
            get
            {
                return pi;
            }
            set
            {
                pi = value;
            }
        }

        private ConstructorInfo ci;
        public ConstructorInfo cInfo
        {
            get
            {
                return ci;
            }
            set
            {
                ci = value;
            }
        }

        private FieldInfo fi;
        public FieldInfo fInfo
        {
            get
            {
                return fi;
            }
            set
            {
                fi = value;
            }
        }

        public bool IsProperty
        {
            get
            {
                return pInfo != null;
            }
        }

        public bool IsConstructor
        {
            get
            {
                return cInfo != null;
            }
        }

        public bool IsMethod
        {
            get
            {
                return mInfo != null;
            }
        }

        public bool IsField
        {
            get
            {
                return fInfo != null;
            }
        }

        public bool IsFieldOrProperty
        {
            get
            {
                return IsField || IsProperty;
            }
        }

        public string Name
        {
            get
            {
                if (IsProperty)
                    return pInfo.Name;

                if (IsConstructor)
                    return cInfo.Name;

                if (IsField)
                    return fInfo.Name;

                // Falls through to the method info, so it throws when none of the four is set.
                return mInfo.Name;
            }
        }

        /// <summary>
        /// Only meaningful for methods and constructors; for a field or property mInfo is null and
        /// this throws. A constructor reports its declaring type.
        /// </summary>
        public Type Returns
        {
            get
            {
                if (IsConstructor)
                    return cInfo.DeclaringType;

                return mInfo.ReturnType;
            }
        }

        /// <summary>
        /// Only for properties and fields; anything else reaches a null fInfo.
        /// </summary>
        public Type PropertyType
        {
            get
            {
                if (IsProperty)
                    return pInfo.PropertyType;

                return fInfo.FieldType;
            }
        }

        public bool IsPublic
        {
            get
            {
                // Properties and constructors report public whatever their real accessibility, and
                // the next two properties report them as never static or private.
                if (IsProperty || IsConstructor)
                    return true;

                if (IsField)
                    return fInfo.IsPublic;

                return mInfo.IsPublic;
            }
        }

        public bool IsStatic
        {
            get
            {
                if (IsProperty || IsConstructor)
                    return false;

                if (IsField)
                    return fInfo.IsStatic;

                return mInfo.IsStatic;
            }
        }

        public bool IsPrivate
        {
            get
            {
                if (IsProperty || IsConstructor)
                    return false;

                if (IsField)
                    return fInfo.IsPrivate;

                return mInfo.IsPrivate;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Fields always report false, even readonly ones.
                return IsProperty && !pInfo.CanWrite;
            }
        }

        public ParameterInfo[] Parameters
        {
            get
            {
                if(IsConstructor)
                    return cInfo.GetParameters();

                // For a property these are its index parameters, empty unless it is an indexer; a
                // field gets an empty array from the check below.
                if (IsProperty)
                    return pInfo.GetIndexParameters();

                if (mInfo == null)
                    return new ParameterInfo[0];

                return mInfo.GetParameters();
            }
        }
        public ReflectedMember( MethodInfo mi   )
        {
            this.mInfo = mi;
        }

        public ReflectedMember(PropertyInfo pi)
        {
            this.pInfo = pi;
        }

        public ReflectedMember(ConstructorInfo ci)
        {
            this.cInfo = ci;
        }

        public ReflectedMember(FieldInfo fi)
        {
            this.fInfo = fi;
        }

        /// <summary>
        /// A public static method gives "Public Static" and a public property without a setter
        /// gives "Public ReadOnly Property". An internal method gives "" because neither Public nor
        /// Private applies. Trim drops the trailing space.
        /// </summary>
        public string AccessModifier
        {
            get
            {
                if (IsConstructor)
                    return "Constructor";

                return
                    (//Access Level 
                        (IsPublic ? "Public " : IsPrivate ? "Private " : "") + //Access Level
                        (IsStatic ? "Static " : "") +	//Is Static
                        (IsProperty && IsReadOnly ? "ReadOnly " : "") +	//Is Readonly
                        (IsProperty ? "Property " : "")
                    ).Trim();
            }
        }

        /// <summary>
        /// (ref int x, out string s) gives "ref Int32&amp; x, out String&amp; s", because by-ref
        /// parameter types carry "&amp;" in their Name. The last ", " is cut off, and no parameters
        /// give "".
        /// </summary>
        private string ParamToString(ParameterInfo[] pinfo)
        {
            string p = "";

            foreach (var pi in pinfo)
            {
                // A by-ref parameter that is not out is written with "ref ".
                p += (pi.IsOut ? "out " : "") +
                    (pi.ParameterType.IsByRef && !pi.IsOut ? "ref " : "") +
                    pi.ParameterType.Name + " " + pi.Name + ", ";
            }

            if (p.Length > 0)
                p = p.Substring(0, p.Length - 2);

            return p;
        }

        /// <summary>
        /// Gives, for example, "Public Property Int32 Count", "Constructor(Int32 capacity)" or
        /// "Public Static Void Main(String[] args)".
        /// </summary>
        public string LongName
        {
            get
            {
                if (IsFieldOrProperty)
                    return AccessModifier + " " + PropertyType.Name + " " + Name;

                if (IsConstructor)
                    return AccessModifier + "(" + ParamToString(cInfo.GetParameters()) + ")";

                return AccessModifier + " " + Returns.Name + " " + Name + "(" + ParamToString(mInfo.GetParameters()) + ")";
            }
        }

        /// <summary>
        /// Holds data owned by the caller; nothing here reads it.
        /// </summary>
        public object Tag;

        public override string ToString()
        {
            return LongName;
        }
    }
}

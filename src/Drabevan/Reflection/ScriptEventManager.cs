/*
 * Stores named script events, each a parameter list with lines of script, and runs them through an
 * Interpretor. Load reads a text form in which a line "#Name=Type a,Type b" starts an event and
 * the lines after it are its script; Save writes the same form back. RaiseEvent writes the
 * arguments into the Interpretor's variables by parameter name, replacing any variable of that
 * name. It then interprets the lines one at a time under one execution id and stops early once the
 * static IsExiting flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Drabevan.Reflection
{
    public class ScriptEventManager
    {
        /// <summary>
        /// Public, so callers can change it directly; Add and Load(ScriptEvent) throw
        /// ArgumentException on a duplicate name.
        /// </summary>
        public Dictionary<string, ScriptEvent> Events = new Dictionary<string, ScriptEvent>();

        public Interpretor Interpretor { get; set; }

        public ScriptEventManager(Interpretor i)
        {
            this.Interpretor = i;
        }

        public void Add(ScriptEvent ev)
        {
            Events.Add(ev.Name, ev);
        }

        /// <summary>
        /// An unknown name throws MissingMethodException, whereas IsEventScripted returns false for
        /// it.
        /// </summary>
        public ScriptEvent GetEvent(string name)
        {
            if (Events.ContainsKey(name))
            {
                return Events[name];
            }
            else
                throw new MissingMethodException("No SubRouine named \"" + name + "\" exists");
        }

        /// <summary>
        /// The order is the dictionary's enumeration order.
        /// </summary>
        public ScriptEvent[] GetEvents()
        {
            List<ScriptEvent> eventlist = new List<ScriptEvent>();

            foreach (ScriptEvent ev in Events.Values)
            {
                eventlist.Add(ev);
            }

            return eventlist.ToArray();
        }

        public ScriptEvent[] GetUnscriptedEvents()
        {
            List<ScriptEvent> eventlist = new List<ScriptEvent>();

            foreach (ScriptEvent ev in this.Events.Values)
            {
                if (!ev.HasScript)
                    eventlist.Add(ev);
            }

            return eventlist.ToArray();
        }

        public ScriptEvent[] GetScriptedEvents()
        {
            List<ScriptEvent> eventlist = new List<ScriptEvent>();

            foreach (ScriptEvent ev in this.Events.Values)
            {
                if (ev.HasScript)
                    eventlist.Add(ev);
            }

            return eventlist.ToArray();
        }

        public bool IsEventScripted(string name)
        {
            if (Events.ContainsKey(name))
                return GetEvent(name).HasScript;
            else
                return false;
        }

        public void RaiseEvent(string name)
        {
            RaiseEvent(name, new object[0]);
        }

        public void RaiseEvent(string name, object param1)
        {
            RaiseEvent(name, new object[] { param1 });
        }

        public void RaiseEvent(string name, object param1, object param2)
        {
            RaiseEvent(name, new object[] {param1, param2});
        }

        /// <summary>
        /// Static, so every manager shares one flag; RaiseEvent clears it before running and checks
        /// it after each line.
        /// </summary>
        public static bool IsExiting = false;

        public void RaiseEvent(string name, object param1, object param2, object param3)
        {
            RaiseEvent(name, new object[] {param1, param2, param3});
        }

        /// <summary>
        /// An unknown name returns silently unless ThrowErrorOnNoEventFound is set, and as an
        /// auto-property that starts false. An event without script does nothing.
        /// </summary>
        public void RaiseEvent(string name, object[] args)
        {
            if (!Events.ContainsKey(name))
            {
                if (ThrowErrorOnNoEventFound)
                    throw new NullReferenceException("No Event by the name '" + name + "' exists!");
                else
                    return;
            }
            
            try
            {
                ScriptEvent ev = GetEvent(name);

                if (ev.HasScript)
                {
                    if (args == null)
                        args = new object[0];

                    // In strong mode each argument is first cast to its declared type. More
                    // arguments than ParamNames throw IndexOutOfRangeException, and a parameter
                    // without an argument keeps whatever value its variable already had.
                    if (ev.StronglyTyped)
                    {
                        for (int a = 0; a < args.Length; a++)
                        {
                            Interpretor.Variables[ev.ParamNames[a]] =
                                new Reflected(Drabevan.Reflection.Reflector.Cast(args[a], ev.ParamTypes[a]));
                        }
                    }
                    else
                    {
                        for (int a = 0; a < args.Length; a++)
                        {
                            Interpretor.Variables[ev.ParamNames[a]] = new Reflected(args[a]);
                        }
                    }

                    IsExiting = false;
                    // Ids cycle through 9000–9999: when exec_id is 9999 the counter reaches 10000
                    // and resets to 9000. The counter belongs to each manager, so two managers can
                    // hand out the same id.
                    int exec_id = NextExec++;
                    if (NextExec > 9999)
                        NextExec = 9000;

                    IsExiting = false;
                    foreach (string s in ev.Script)
                    {
                        Interpretor.Interpret(s, exec_id);
                        if (IsExiting)
                            break;
                    }
                    // Not reached if Interpret throws, since the exception propagates.
                    Interpretor.ExecutionFinished(exec_id);
                }
            }
            catch
            {
                throw;
            }
        }

        private int NextExec = 9000;

        public bool ThrowErrorOnNoEventFound { get; set; }

        /// <summary>
        /// As a value type, a default instance has a null Name; IsNull reports that, and Load uses
        /// it to mean no event is open yet.
        /// </summary>
        public struct ScriptEvent
        {
            public bool IsNull
            {
                get
                {
                    return Name == null;
                }
            }

            public string Name { get; set; }
            public string[] ParamNames { get; set; }
            public Type[] ParamTypes{ get; set; }
            public string[] Script { get; set; }

            public bool HasScript
            {
                get
                {
                    return Script != null && Script.Length > 0;
                }
            }

            public bool StronglyTyped { get; set; }

            public ScriptEvent(string name, string[] paramNames, Type[] paramTypes, bool stronglyTyped, string[] script)
                : this()
            {
                this.Name = name;
                this.ParamNames = paramNames;
                this.ParamTypes = paramTypes;
                this.StronglyTyped = stronglyTyped;
                this.Script = script;

                // Events built by Load bypass this check, but Load adds names and types in pairs,
                // so their lengths still match.
                if (ParamTypes.Length != ParamNames.Length)
                    throw new DataMisalignedException("Uneven number of Param Names vs Types");
            }
        }

        /// <summary>
        /// Each event becomes "#Name=" followed by "TypeToString(type) name" items joined by commas
        /// with no spaces, then its lines; an event without parameters writes "#Name=". The writer
        /// is closed at the end, which also closes the caller's stream.
        /// </summary>
        public void Save(StreamWriter swr)
        {
            foreach (ScriptEvent se in Events.Values)
            {
                string parms = "";
                for (int a = 0; a < se.ParamNames.Length; a++)
                {
                    parms+=Interpretor.TypeToString(se.ParamTypes[a]) + " " + se.ParamNames[a] + ",";
                }
                if (parms.Length > 0)
                    parms = parms.Substring(0, parms.Length - 1);
                swr.WriteLine("#" + se.Name + "=" + parms);
                // An unscripted event may hold no script at all, and writes its header alone.
                foreach (string str in se.Script ?? new string[0])
                {
                    swr.WriteLine(str);
                }
            }

            swr.Close();
        }

        public void Load(string script, bool compress)
        {
            // Lets a string go through the stream overload.
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            StreamReader sr = new StreamReader(ms);

            sw.Write(script);
            sw.Flush();
            // Rewinds so the reader starts at the text just written; without this the reader would
            // see no data.
            sr.BaseStream.Position = 0;

            Load(sr, compress);

            sw.Dispose();
            sr.Dispose();
        }

        /// <summary>
        /// With compress, lines are trimmed and empty or "//" lines are dropped; without it, a "#"
        /// after leading whitespace is read as script. Every loaded event is StronglyTyped, and the
        /// reader is closed when done.
        /// </summary>
        public void Load(StreamReader rdr, bool compress)
        {
            ScriptEvent cur_event = new ScriptEvent();
            List<string> cur_script = new List<string>();

            while (!rdr.EndOfStream)
            {
                string line = rdr.ReadLine();

                if (compress)
                    line = line.Trim();

                if (line.StartsWith("#"))
                {
                    if (!cur_event.IsNull)
                    {
                        cur_event.Script = cur_script.ToArray();
                        cur_script.Clear();
                        this.Add(cur_event);
                    }

                    // Lines before the first header belong to no event.
                    cur_script.Clear();
                    cur_event = new ScriptEvent();
                    cur_event.StronglyTyped = true;
                    List<string> names = new List<string>();
                    List<Type> types = new List<Type>();

                    // The header needs an "="; "#Name" with no "=" makes headerParts[1] throw.
                    string[] headerParts = line.Split(new char[] { '=' });
                    string[] paramList = headerParts[1].Split(new char[] { ',' });
                    cur_event.Name = headerParts[0].Substring(1);
                    foreach (string p in paramList)
                    {
                        // Items are split on single spaces, so "int x, int y" reads the second
                        // item as type "" and name "int". Items with fewer than two parts, such as
                        // the empty one from "#Name=", are skipped.
                        string[] parts = p.Split(new char[] { ' ' });
                        if (parts.Length > 1)
                        {
                            Type t = this.Interpretor.FindObjectType(parts[0]);
                            types.Add(t);
                            names.Add(parts[1]);
                        }
                    }
                    cur_event.ParamNames = names.ToArray();
                    cur_event.ParamTypes = types.ToArray();
                }
                else if (!compress || (line.Length != 0 && !line.StartsWith("//")))
                {
                    cur_script.Add(line);
                }
            }

            rdr.Close();

            // The last event has no header after it, so it is added here.
            if (!cur_event.IsNull)
            {
                cur_event.Script = cur_script.ToArray();
                cur_script.Clear();
                Add(cur_event);
            }
        }

        /// <summary>
        /// Same as Add, including the throw on a duplicate name.
        /// </summary>
        public void Load(ScriptEvent sub)
        {
            Events.Add(sub.Name, sub);
        }

        /// <summary>
        /// Forwards to the Interpretor's own flag, which is separate from the static IsExiting that
        /// RaiseEvent checks.
        /// </summary>
        public bool isExiting
        {
            get
            {
                return Interpretor.IsExiting;
            }
            set
            {
                Interpretor.IsExiting = value;
            }
        }
    }
}

/*
 * Interprets a small scripting language one line at a time, evaluating its statements against .NET
 * objects through reflection. A caller feeds each line to Interpret together with an execution
 * reference. For each reference, SelectState keeps an ExecutionState holding a line counter, every
 * line seen so far and a stack of open code blocks. Variables, the ban list and the continuation
 * buffer are shared by all references of one instance. Each line is dispatched to a statement
 * handler; expressions pass through InterpretValue and InterpretObject, and conditions through
 * InterpretIf and InterpretIfComparison. Loops run their first pass as lines arrive and later
 * passes by replaying stored body lines at the closing brace, so lines must arrive in script order
 * under one reference, and ExecutionFinished resets that reference afterwards.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Drabevan.Reflection
{
    /// <summary>
    /// Keeps its configuration, variables and per-reference execution states on the instance.
    /// Several scripts can run under different execution references of one instance, and they then
    /// share Variables, the ban list and the line-continuation buffer.
    /// </summary>
    public class Interpretor
    {
        /// <summary>
        /// Checked only by the using/import statement; the public Import method adds namespaces
        /// without consulting it.
        /// </summary>
        public bool AllowImports = true;
        /// <summary>
        /// When false, an exec statement throws AccessViolationException instead of running its
        /// text.
        /// </summary>
        public bool AllowExec = true;
        /// <summary>
        /// When true, Interpret pumps the Windows Forms message queue before each non-empty line,
        /// so a UI thread running a long script keeps processing messages.
        /// </summary>
        public bool DoEvents = false;
        /// <summary>
        /// Holds every script variable. Blocks open no scope, so a loop variable or a repeat
        /// counter remains after its loop ends until it is deleted.
        /// </summary>
        public ReflectedCollection Variables = new ReflectedCollection();
        /// <summary>
        /// Script assignments and declarations throw for these names through ThrowIfProtected,
        /// while DeleteVariable and the * and wildcard deletions pass over them without error;
        /// SetVariable with protect adds a name once.
        /// </summary>
        public List<string> ProtectedVariables = new List<string>();
        /// <summary>
        /// Entries are matched by IsBanned against imported namespaces, resolved types and the
        /// runtime type of anything a member returns.
        /// </summary>
        public List<string> BannedNamespacesAndClasses = new List<string>();
        /// <summary>
        /// Binary operators for InterpretValue, compound assignment such as x += 2 in
        /// Interpret_Setter, and leading operators in InterpretObject; their precedence comes from
        /// Binding.
        /// </summary>
        private char[] Operators = new char[] { '+', '-', '/', '*', '&', '%', '^' };
        /// <summary>
        /// Tried in array order at each position, and the first match wins. ISNOT, ISLIKE and
        /// NOTLIKE must therefore stay ahead of IS and NOT, and &gt;= and &lt;= ahead of &gt; and
        /// &lt;; otherwise a ISNOT b would split at IS and leave a broken right-hand side.
        /// </summary>
        private string[] Comparisons = new string[] { "ISNOT", "ISLIKE", "IS", "NOTLIKE", "NOT", "==", "!=", ">=", "<=", ">", "<", "~=", "!~", "LIKE", "UNLIKE", "MATCHES", "!MATCHES" };
        /// <summary>
        /// Tried in array order, so ANDALSO and ORELSE are found before AND and OR can claim their
        /// first letters. InterpretIfLinker treats ALSO like AND and ELSE like OR.
        /// </summary>
        private string[] Linkers = new string[] { "ANDALSO", "ORELSE", "AND", "OR", "ELSE", "ALSO", "&&", "||" };
        /// <summary>
        /// Collects lines ending in " _" until a line without that ending arrives. There is one
        /// buffer for the whole instance, not one per execution reference.
        /// </summary>
        private string MultiLineScript = "";

        /// <summary>
        /// A struct, so each handler receives its own copy; changes a handler makes are seen
        /// neither by Interpret nor by other handlers.
        /// </summary>
        public struct ScriptExecutedEventArgs
        {
            public string Script { get; set; }
            public int LineNumber { get; set; }
            public bool Successful { get; set; }
            public Exception Error { get; set; }
            public int ExecutionReference { get; set; }

            /// <summary>
            /// Starts as a success. Interpret sets Successful to false and fills Error only when an
            /// exception leaves the line with no enclosing try block to take it.
            /// </summary>
            public ScriptExecutedEventArgs(string script, int linenum, int exec)
                : this()
            {
                Script = script;
                LineNumber = linenum;
                ExecutionReference = exec;
                Successful = true;
                Error = null;              
            }
        }

        /// <summary>
        /// Checked together with ScriptEventManager.IsExiting after every replayed line of a while,
        /// for, repeat or foreach pass, ending the replay. This class never resets it.
        /// </summary>
        public bool IsExiting { get; set; }
        public delegate void ScriptExecutedEventHandler(object sender, ScriptExecutedEventArgs e);
        /// <summary>
        /// The explicit add and remove accessors use MethodImplOptions.Synchronized, which locks
        /// the instance, so subscriptions made from different threads do not overwrite each other.
        /// </summary>
        private ScriptExecutedEventHandler scriptExecutedHandlers;
        public event ScriptExecutedEventHandler ScriptExecutedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { scriptExecutedHandlers += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { scriptExecutedHandlers -= value; }
        }

        /// <summary>
        /// A class, unlike ScriptExecutedEventArgs, so a Cancel set by any handler is visible to
        /// Interpret. Interpret then drops the line without running it and without raising
        /// ScriptExecutedEvent.
        /// </summary>
        public class ScriptPreExecuteEventArgs
        {
            public bool Cancel { get; set; }
            public string Script { get; set; }
            public int ExecutionReference { get; set; }

            public ScriptPreExecuteEventArgs(string script, int reference)
            {
                Script = script;
                ExecutionReference = reference;
            }
        }

        public delegate void ScriptPreExecuteEventHandler(object sender, ScriptPreExecuteEventArgs e);
        private ScriptPreExecuteEventHandler preExecuteHandlers;
        public event ScriptPreExecuteEventHandler ScriptPreExecuteEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { preExecuteHandlers += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { preExecuteHandlers -= value; }
        }

        /// <summary>
        /// Result of FindArrayPart: the text before the final index bracket and the raw,
        /// unevaluated index expressions in left-to-right order.
        /// </summary>
        public struct FindArrayPartResults
        {
            public string scriptLeft;
            public string[] ArrayDimensions;
        }

        /// <summary>
        /// One ExecutionState per execution reference, created on first use by SelectState and
        /// never removed; ExecutionFinished only clears it.
        /// </summary>
        private Dictionary<int, ExecutionState> ExecutionStates = new Dictionary<int, ExecutionState>();

        /// <summary>
        /// Setup a new script interpretter
        /// </summary>
        public Interpretor()
        {
            // Default bans, applied to import statements, FindObjectType and member results. This
            // class's own namespace is among them, which is why FindObjectType answers the name
            // Script before consulting the list.
            BannedNamespacesAndClasses.Add("Drabevan.Reflection");
            BannedNamespacesAndClasses.Add("System.Reflection");
            BannedNamespacesAndClasses.Add("System.Threading");
            BannedNamespacesAndClasses.Add("System.Security");
            BannedNamespacesAndClasses.Add("System.IO");
        }

        /// <summary>
        /// A name is banned if it equals an entry or continues it with . or ::. For example,
        /// System.IO bans System.IO.File and System.IO::File but not System.IOX, and the comparison
        /// is case-sensitive.
        /// </summary>
        public bool IsBanned(string ClassOrNamespace)
        {
            foreach (string ns in BannedNamespacesAndClasses)
            {
                if (ns == ClassOrNamespace) { return true; }
                if (ClassOrNamespace.StartsWith(ns + ".")) { return true; }//use of namespace, therefore it's not permitted
                if (ClassOrNamespace.StartsWith(ns + "::")) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Throws when a script would overwrite a protected system variable.
        /// </summary>
        private void ThrowIfProtected(string varname)
        {
            // Unlike DeleteVariable, which ignores protected names, assignment and declaration
            // refuse them with AccessViolationException, which CatchException can hand to an
            // enclosing try block.
            if (ProtectedVariables.Contains(varname))
            {
                throw new AccessViolationException(varname + " is a protected system variable and cannot be overwritten");
            }
        }

        /// <summary>
        /// Hands back what a member returned, unless it is of a banned class, or is a type that is;
        /// so the ban also holds for what is reached through members, such as GetType().Assembly.
        /// </summary>
        private object Permitted(object value)
        {
            // A Type value is checked under its own name, so a returned type object for a banned
            // class is refused as well as an instance of one; null passes through unchanged.
            Type t = value as Type ?? (value == null ? null : value.GetType());
            if (t != null && IsBanned(t.ToString())) { throw new AccessViolationException("The class of type '" + t.ToString() + "' is not permitted for use within scripts!"); }
            return value;
        }

        /// <summary>
        /// Select the correct state for the owner of the receieved line of script
        /// </summary>
        private Reflected SelectState(int reference, string scriptline)
        {
            ExecutionState State;
            if (ExecutionStates.ContainsKey(reference))
            {
                State = ExecutionStates[reference];
            }
            else
            {
                State = new ExecutionState();
                ExecutionStates.Add(reference, State);
            }
          
            //if this line is not yet added to the state's line list, add it
            if (State.LineNumber > State.ScriptLines.Count) { State.ScriptLines.Add(scriptline); }

            //increase the line number
            State.LineNumber++;
          
            //if the tail of this line starts with . and a with block is being executed then add the script to the end of the previous assignment in the with context
            CodeBlock currentblock = State.CurrentBlock;
            if (currentblock != null)
            {
                // Nested blocks copy _With from their parent in NewCodeBlock, so dot lines inside
                // an if within a with block still resolve to the with object.
                if ((currentblock.BlockType == CodeBlockType._with || currentblock._With != null))
                {
                    if (scriptline.Trim().StartsWith("."))
                    {
                        return currentblock._With;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clear the resources assigned to the specified execution reference
        /// </summary>
        public void ExecutionFinished(int ExecutionReference)
        {
            if (ExecutionStates.ContainsKey(ExecutionReference))
            {
                ExecutionStates[ExecutionReference].Clear();
            }
        }

        private bool SkipThisLine(int reference, string scriptLine)
        {
            // Assumes SelectState has already created this reference's state. A line starting with
            // } is never skipped, so the block stack can still be popped and else branches
            // toggled.
            ExecutionState state = ExecutionStates[reference];
            if (state.CurrentBlock != null)
            {
                if (state.CurrentBlock.Skipped && scriptLine[0] != '}')
                {
                    // An opener inside a skipped block is not pushed as a block, so it is counted
                    // instead. The matching lone } later decrements BlocksSkipped and is otherwise
                    // ignored.
                    if (scriptLine.EndsWith("{"))
                    {
                        state.BlocksSkipped++;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handle the situation where an exception has occured somewhere in the code.
        /// </summary>
        /// <returns>If no exception has been caught anywhere by a try { } catch{} 
        /// then false is returned, otherwise true denotes that code has
        /// already attempted to handle the exception and execution can continue
        /// within an explicit exception handler.</returns>
        private bool CatchException(int reference, Exception ex)
        {
            // Walks the open blocks from innermost outward, marking each one skipped so the rest
            // of its body is passed over. The first try block met stores the exception for a later
            // } catch(name) and stops the walk; blocks inside it are marked Crashed. With no try
            // open, every block ends skipped and crashed, and false sends the exception on to the
            // caller.
            bool Caught = false;
            for (int i = ExecutionStates[reference].ExecutingBlocks.Count - 1; i > -1; i--)
            {
                CodeBlock cb = ExecutionStates[reference].ExecutingBlocks[i];
                cb.Skipped = true;

                if (cb.BlockType == CodeBlockType._try)
                {
                    cb._Exception = ex;
                    Caught = true;
                    break;
                }
                else
                {
                    cb.Crashed = true;
                }
            }

            return Caught;
        }

        /// <summary>
        /// Execute a single line of script
        /// </summary>
        public void Interpret(string scriptLine,int ExecutionReference)
        {
            //select a reflected from the correct state
            Reflected context = SelectState(ExecutionReference, scriptLine);

            // SelectState runs before this check, so blank and comment lines still advance the
            // line counter and take a slot in ScriptLines. This keeps ScriptLines[n - 1] equal to
            // line n, which loop replay relies on.
            if (scriptLine == null || scriptLine.Length == 0) { return; }
            if (DoEvents) { Application.DoEvents(); }
  
            scriptLine = scriptLine.Trim();
            if (scriptLine.Length == 0 || scriptLine.StartsWith("//")) { return; }//blank or comment we don't care.
            if (scriptLine.Contains(";"))
            {
                //trim the semi-colon off the end of the script line if nothing resembling a conditional is on the line, as interpreters
                //written for lesser languages may expect us to bow down to their needs and require semi-colons in their code.
                if (scriptLine[scriptLine.Length - 1] != '}')
                {
                    // A line containing a semicolon and not ending in } is cut at its first
                    // semicolon outside double quotes. For example, Foo("a;b"); x = 1 becomes
                    // Foo("a;b"), and the text after that semicolon is dropped rather than run.
                    scriptLine = TrimScript(scriptLine);
                }
            }
            // The skip check comes after trimming and before both events, so lines in a skipped
            // block raise neither ScriptPreExecuteEvent nor ScriptExecutedEvent.
            if (SkipThisLine(ExecutionReference, scriptLine)) { return; }

            // SelectState has already advanced the counter, so LineNumber - 1 is this line's own
            // number.
            ScriptExecutedEventArgs sea = new ScriptExecutedEventArgs(scriptLine, ExecutionStates[ExecutionReference].LineNumber - 1,ExecutionReference);
            if (preExecuteHandlers != null)
            {
                ScriptPreExecuteEventArgs spe = new ScriptPreExecuteEventArgs(scriptLine, ExecutionReference);
                preExecuteHandlers(this, spe);
                // A cancelled line returns before the try, so no ScriptExecutedEvent is raised for
                // it.
                if (spe.Cancel) { return;  }
            }

            if (scriptLine.EndsWith(" _"))
            {
                MultiLineScript += scriptLine.Substring(0, scriptLine.Length - 1);
                return;
            }
            else
            {
                if (MultiLineScript.Length > 0)
                {
                    scriptLine = MultiLineScript + scriptLine;
                    MultiLineScript = "";
                }
            }

            try
            {
                string lcaseScript = scriptLine.ToLower();
                // Keywords are matched on a lower-cased copy, while the handlers receive the
                // original line, so names keep their case.
                if (lcaseScript.StartsWith("using ") || lcaseScript.StartsWith("import "))
                {
                    //import namespace (and optional dll)
                    Interpret_Import(scriptLine);
                }
                else if (lcaseScript.StartsWith("delete "))
                {
                    // Everything after "delete " is the target: a single name, a comma list, a
                    // pattern containing *, or * alone.
                    string varname = scriptLine.Substring(7);
                    // delete * keeps protected names and every name starting with SYS_.
                    if (varname == "*") { DeleteAllVariables("SYS_"); }
                    else
                    {
                        if (varname.Contains("*"))
                        {
                            // i advances only when the key at i is kept, relying on the following
                            // key taking over slot i after a removal. For keys a1, b, a2 and
                            // pattern a*, a1 is removed at slot 0, b is kept there, and a2 is then
                            // removed at slot 1.
                            int i = 0;
                            while (i < Variables.Count)
                            {
                                string key = Variables.GetKey(i);
                                if (wildcard(key, varname) && !ProtectedVariables.Contains(key)) { DeleteVariable(key); }
                                else { i++; }
                            }
                        }
                        else if (varname.Contains(","))
                        {
                            // Spaces are stripped before splitting, so delete a, b, c removes a, b
                            // and c; protected names in the list are passed over.
                            string[] varnames = varname.Replace(" ", "").Split(new char[] { ',' });
                            foreach (string v in varnames)
                            {
                                DeleteVariable(v);
                            }
                        }
                        else
                        {
                            DeleteVariable(varname);
                        }
                    }
                    GC.Collect(); //make sure the .net framework gets rid of any detritus
                }
                else if (lcaseScript.StartsWith("set ") || lcaseScript.StartsWith("get "))
                {
                    // set and get work on variable names computed at run time; see
                    // Interpret_Setter_Dynamic for both forms.
                    Interpret_Setter_Dynamic(scriptLine, ref context);
                }
                else if (lcaseScript.StartsWith("exec "))
                {
                    // The evaluated text runs as further script under a shifted execution
                    // reference.
                    if (AllowExec) { Interpret_Exec(scriptLine, ExecutionReference); }
                    else { throw new AccessViolationException("The EXEC command has been disabled in this application, dynamic code execution is not permitted"); }
                }
                else if (lcaseScript == "break" || lcaseScript.StartsWith("break "))
                {
                    Interpret_Break(scriptLine, ExecutionReference); //break short circuits the execution of the currently executing code, skipping to the end
                }
                else if (scriptLine[0] == '}' || scriptLine[scriptLine.Length - 1] == '}')
                {
                    // Any line starting or ending with } is block control: a closing brace, } else
                    // {, } elseif(...) {, } catch {, or a one-line if(...) { ... }.
                    Interpret_Conditional(scriptLine, ExecutionReference); //bit of funky logic required to keep track of what's skipped or not.
                    return; //we want to short circuit the finally block to avoid recording bogus conditional script in our sea object, 
                    //so we accept any stray GC load here.
                }
                else
                {
                    //resolve what's left of the line.. could be a variable declaration, setter, or method call.
                    int lpIdx = scriptLine.IndexOf("(");
                    // The first ( and the first = decide the kind of statement. In x = Foo(1) the
                    // = comes first, so the line is an assignment; in Foo(a == 1) the ( comes
                    // first, so it is a call; a ( with no = at all is also a call.
                    int eqIdx = scriptLine.IndexOf("=");
                    if ((lpIdx > -1 && (eqIdx == -1 || eqIdx > lpIdx)) || (scriptLine.StartsWith("try") && scriptLine.EndsWith("{")))
                    {
                        //method call
                        if (scriptLine.EndsWith(")")) { Interpret_MethodCall(scriptLine, ref context); }
                        else
                        {
                            // A line containing ( and ending in { opens a block, such as if(x ==
                            // 1) {, while(...) { or try {. A line that ends in neither ) nor {
                            // does nothing here.
                            if (scriptLine.EndsWith("{"))
                            {
                                //in this context we are running into the first part of an if statement.
                                Interpret_Conditional(scriptLine, ExecutionReference);
                            }
                        }
                    }
                    else if (eqIdx > -1)
                    {
                        //setter
                        Interpret_Setter(scriptLine, ref context);
                    }
                    else
                    {
                        //this indicates that we are probably dealing with a variable declaration
                        string[] scriptWords = scriptLine.Split(new char[] { ' ' });
                        // Exactly two words, as in int count, declare a variable. Any other word
                        // count calls the first word without brackets: GC.Collect runs as
                        // GC.Collect(), and x++ becomes x++(), which Interpret_MethodCall turns
                        // into an increment.
                        if (scriptWords.Length == 2)
                        {
                            //declaration
                            Interpret_VarDec(scriptWords);
                        }
                        else
                        {
                            //this is a special case method that can be called without brackets when it has no parameters, for example GC.Collect
                            Interpret_MethodCall(scriptWords[0] + "()", ref context);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // When an open try block takes the exception, it is swallowed here, and the line
                // is still reported as successful because sea is left unchanged.
                if (!CatchException(ExecutionReference, ex))//has an exception handler already been supplied to allow this error?
                {
                    sea.Error = ex;
                    sea.Successful = false;

                    // The tag is added only once. An error inside an exec text or a replayed loop
                    // line therefore keeps the innermost line's number and text while it passes
                    // out through the outer Interpret calls; ExceptionToString prints it.
                    if (!ex.Data.Contains("script"))
                    {
                        ex.Data.Add("script", "LINE#" + (ExecutionStates[ExecutionReference].LineNumber - 1).ToString() + " " + scriptLine);
                    }

                    // throw; rethrows the same exception object, keeping its stack trace and the
                    // tag just added.
                    throw;
                }
            }
            finally
            {
                // Raised for every line that reaches the try, including block-control lines that
                // return from inside it and lines whose exception is rethrown. Continuation lines
                // ending in " _" return before the try and raise nothing.
                if (scriptExecutedHandlers != null) { scriptExecutedHandlers(this, sea); } //record this script execution event if the event was requested by the script's owner
            }
        }

        public void DeleteAllVariables()
        {
            // Removes every unprotected variable; no name prefix is spared.
            DeleteAllVariables(null);
        }

        /// <summary>
        /// Uses the same in-place index walk as the wildcard delete: i advances only past names
        /// that are kept, either because they start with the given prefix or because they are
        /// protected.
        /// </summary>
        public void DeleteAllVariables(string ExceptThosePrefixedWith)
        {
            int i = 0;
            while (Variables.Count > i)
            {
                var varname = Variables.GetKey(i);
                if (ExceptThosePrefixedWith != null)
                {
                    if (varname.StartsWith(ExceptThosePrefixedWith))
                    {
                        i++;//move past system variables or variables that shouldn't be deleted
                        continue;
                    }
                }

                if (ProtectedVariables.Contains(varname)) { i++; }
                else { DeleteVariable(varname); }
            }
        }

        /// <summary>
        /// Protected names are ignored without error. Otherwise a non-null value is closed, cleared
        /// and disposed where it supports that, before the key is removed, so objects such as
        /// streams are released on delete.
        /// </summary>
        private void DeleteVariable(string varname)
        {
            if (ProtectedVariables.Contains(varname))
            {
                return;
            }

            if (Variables[varname] != null)
            {
                CloseAndDispose(Variables[varname]);
            }
            Variables[varname] = null;
            Variables.RemoveKey(varname);
        }

        /// <summary>
        /// Close and Dispose variables that exist in some form that requires it.
        /// </summary>
        private void CloseAndDispose(Reflected refl)
        {
            // Close and Clear share one try, so a failing Close also skips Clear; Dispose has its
            // own try and still runs. All errors are swallowed, so deletion always carries on.
            try
            {
                if (refl.HasMember("Close"))
                {
                    Reflector.Execute(refl.WrappedObject, "Close");
                }
                if (refl.HasMember("Clear"))
                {
                    Reflector.Execute(refl.WrappedObject, "Clear");
                }
            }
            catch { }

            if (typeof(IDisposable).IsAssignableFrom(refl.WrappedType))
            {
                try
                {
                    ((IDisposable)refl.WrappedObject).Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Remove the semi-colon at the end of the script if it's not within quotes etc..
        /// </summary>
        private string TrimScript(string scriptLine)
        {
            // A trailing semicolon is simply cut off. Otherwise the first semicolon outside double
            // quotes ends the statement, and everything after it is discarded.
            if (scriptLine[scriptLine.Length - 1] == ';')
            {
                return scriptLine.Substring(0, scriptLine.Length - 1);
            }
            else
            {
                bool inquotes = false;
                for (int i = 0; i < scriptLine.Length; i++)
                {
                    if (scriptLine[i] == '"')
                    {
                        inquotes = !inquotes;
                        continue;
                    }

                    if (!inquotes)
                    {
                        if (scriptLine[i] == ';')
                        {
                            return scriptLine.Substring(0, i);
                        }
                    }
                }

                return scriptLine;
            }
        }
        private void Interpret_Import(string scriptLine)
        {
            // import and using lines share this path. The bare form import Some.Namespace only
            // widens the type search, while import Some.Namespace lib.dll also loads a DLL from
            // under the current directory.
            if (!AllowImports) { throw new AccessViolationException("The import of additional namespaces and dll's is not permitted in the current configuration!"); }

            //import namespace (dependent on if there's an optional fileref);
            scriptLine = scriptLine.Replace("::", ".");//support namespace separator for .net framework 1.1
            // spaceIdx ends the keyword and fileIdx ends the namespace; a third word, if present,
            // is the file path, so the namespace cannot contain spaces.
            int spaceIdx = scriptLine.IndexOf(" ");
            int fileIdx = scriptLine.IndexOf(" ", spaceIdx + 1);
            if (fileIdx == -1)
            {
                string w = scriptLine.Substring(spaceIdx + 1);
                if (IsBanned(w)) { throw new AccessViolationException("The namespace '" + w + "' is not permitted for use within script!"); }

                // Added once, so importing the same namespace twice leaves a single entry.
                if (!Reflector.AdditionalNamespacesToSearch.Contains(w))
                {
                    Reflector.AdditionalNamespacesToSearch.Add(w);
                }
            }
            else
            {
                string n = scriptLine.Substring(spaceIdx + 1, fileIdx - spaceIdx - 1);
                // baseDir always ends in a separator, so a sibling folder whose name merely starts
                // with the current folder's name fails the prefix test. Path.GetFullPath resolves
                // .. segments before the test, so a path such as ..\x.dll is refused.
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string f = Path.GetFullPath(baseDir + scriptLine.Substring(fileIdx + 1));
                if (!f.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new AccessViolationException("Unable to import DLL. The file '" + scriptLine.Substring(fileIdx + 1) + "' must be located within the current directory");
                }
                if (!File.Exists(f))
                {
                    throw new FileNotFoundException("Unable to import DLL. File not found: " + f);
                }
                // The ban check runs after the file checks, so a missing file is reported before a
                // banned namespace.
                if (IsBanned(n)) { throw new AccessViolationException("The namespace '" + n + "' is not permitted for use within script!"); }
                Reflector.ImportDLL(n, f);
            }
        }

        /// <summary>
        /// Handles a type name with no value, as in int count: the variable is set to a Reflected
        /// built from the resolved type. var, dim and new with no known type return quietly,
        /// leaving typeless declarations with a value to Interpret_Setter.
        /// </summary>
        private void Interpret_VarDec(string[] scriptLine)
        {
            //cast a whole new variable, the name here needs to not exist.
            Type vt = FindObjectType(scriptLine[0]);
            if (vt == null)
            {
                if (scriptLine[0].ToLower() == "var" || scriptLine[0].ToLower() == "dim" || scriptLine[0].ToLower() == "new")
                {
                    return; //this is a case of var qwer and we handle it in the setter interpretation routine
                }
                throw new KeyNotFoundException("Could not find object of type '" + scriptLine[0] + "'");
            }
            ThrowIfProtected(scriptLine[1]);
            Variables[scriptLine[1]] = new Reflected(vt);
        }

        /// <summary>
        /// Assigns one value. The text before the first = is the target, which may carry a type
        /// word, a compound operator, nested members or an index. The text after it is evaluated
        /// first, so an evaluation error leaves the target unchanged.
        /// </summary>
        private void Interpret_Setter(string scriptLine, ref Reflected context)
        {
            int eqIdx = scriptLine.IndexOf("=");
            string s1 = scriptLine.Substring(0, eqIdx).Trim();
            string sDraft = scriptLine.Substring(eqIdx + 1, scriptLine.Length - eqIdx - 1).Trim();
            char Operator = '=';

            #region trim operator off the end of s1
            // A compound operator must stand apart from the name, as in x += 2. There s1 is "x +",
            // with a space before its last character, so Operator becomes + and s1 becomes x.
            if (s1.Length > 2)
            {
                if (s1[s1.Length - 2] == ' ')
                {
                    if (Array.IndexOf(Operators, s1[s1.Length - 1]) > -1)
                    {
                        Operator = s1[s1.Length - 1];
                        s1 = s1.Substring(0, s1.Length - 1).Trim();
                    }
                }
            }
            #endregion

            object val = null;
            // Inside a with block, a right side such as .Text is read from the with object;
            // everything else goes through InterpretValue.
            if (context != null && sDraft.StartsWith(".")) { val = InterpretObject(ref context, sDraft); }
            else { val = InterpretValue(sDraft); }

            string[] s2;

            //Handle data type associations (that also assign variables) where applicable.
            if (s1.Contains(" "))
            {
                // A space left in the target means a declaration with a value. var x = 5 stores
                // the value as it is, while int x = 5 converts it through Reflector.Cast to the
                // found type and throws if the type name is unknown.
                s2 = s1.Split(new char[] { ' ' });

                ThrowIfProtected(s2[1]);

                if (s2[0].ToLower() == "var" || s2[0].ToLower() == "dim" || s2[0].ToLower() == "new")
                {
                    Variables[s2[1]] = new Reflected(val);
                    return;
                }
                else
                {
                    Type ot = FindObjectType(s2[0], true); //if we can't find this type, let it die with an exception.
                    Variables[s2[1]] = new Reflected(Reflector.Cast(val, ot));
                    return;
                }
            }

            // Protection is checked on the whole target text, such as obj.Name, before any member
            // is walked.
            ThrowIfProtected(s1);

            string[] ArrayDimensions = null;
            //handle array index setting
            if (s1.EndsWith("]"))
            {
                // arr[2] = 5 becomes target arr with the index list ["2"]; the item is written
                // after the member walk below.
                FindArrayPartResults fa = FindArrayPart(s1);
                s1 = fa.scriptLeft;
                ArrayDimensions = fa.ArrayDimensions;
            }

            //Handle nested properties and fields
            Reflected refl = null;
            // The first part names a variable, an indexed expression, or a type whose static
            // member is set. A target .Text inside a with block splits into an empty first part
            // and Text, so the with object is the one written.
            string[] parts = s1.Split(new char[] { '.' });
            if (context != null)
            {
                refl = context;
            }
            else
            {
                if (Variables.ContainsKey(parts[0]))
                {
                    refl = Variables[parts[0]];
                }
                else if (parts[0].EndsWith("]")) { refl = new Reflected(InterpretObject(ref refl, parts[0])); }
                else
                {
                    refl = new Reflected(FindObjectType(parts[0]));
                }
            }

            // Walks every middle part: for a.b.c = 1 the loop reads b from a and leaves c to be
            // set. Plain members reached this way pass through Permitted.
            for (int i = 1; i < parts.Length - 1; i++)
            {
                //get the nested objects, an indexed one through the interpreter as the first part
                refl = new Reflected(parts[i].EndsWith("]") ? InterpretObject(ref refl, parts[i]) : Permitted(refl.GetValue(parts[i])));
            }

            // With an index, refl is the object holding the items, and the index list selects the
            // slot.
            if (ArrayDimensions != null)
            {
                Interpret_Setter_ArrayItem(refl, ArrayDimensions, Operator, val);
                return;
            }

            if (Operator == '=')
            {
                if (parts.Length == 1) { Variables[parts[0]] = new Reflected(val); } //just a straight forward set variable = value
                else
                {
                    //A nested variable is being set.
                    refl.SetValue(parts[parts.Length - 1], val);
                }
            }
            else
            {
                if (parts.Length == 1)
                {
                    // A compound operator on a plain variable reads its current value, combines it
                    // through Reflector.UseOperator and stores a new Reflected, so the variable
                    // must already exist.
                    Variables[parts[0]] = new Reflected(Reflector.UseOperator(Variables[parts[0]].WrappedObject, val, Operator));
                }
                else
                {
                    refl.SetValue(parts[parts.Length - 1], Reflector.UseOperator(refl.GetValue(parts[parts.Length - 1]), val, Operator));
                }
            }
        }

        /// <summary>
        /// SET n = 3, where n holds "total", sets the variable total to 3, because both sides are
        /// evaluated. GET dest = n copies the variable whose name n holds into dest.
        /// </summary>
        private void Interpret_Setter_Dynamic(string scriptLine, ref Reflected context)
        {
            int eqIdx = scriptLine.IndexOf('=');
            string main_argument = scriptLine.Split(new char[] { ' ' })[0].ToUpper();
            string usage = "dynamic set argument must be in the following format\r\n\r\nSET \"variable_name_as_code\" = \"variable value\"";
            if (main_argument == "GET") { usage = "dynamic get argument must be in the following format\r\n\r\nGET variable_destination = \"variable_name_as_code\""; }

            if (eqIdx > -1)
            {
                // Both keywords with their following space take four characters, so the target
                // text runs from index 4 up to the =.
                string varname = scriptLine.Substring(4, eqIdx - 4).Trim();
                string obj = scriptLine.Substring(eqIdx + 1).Trim();
                if (varname.Length > 0)
                {
                    if (main_argument == "SET")
                    {
                        string varname_str = InterpretValue(varname).ToString();
                        object val = InterpretValue(obj);
                        ThrowIfProtected(varname_str);

                        // A computed name with an index or member path is not a plain variable
                        // name. The assignment is therefore rebuilt as text and run through
                        // Interpret under a fixed execution reference of its own, and the original
                        // right-hand text is evaluated again rather than reusing val.
                        if (varname_str.Contains("[") || varname_str.Contains("."))
                        {
                            Interpret(varname_str + " = " + obj, 9933);
                        }
                        else {
                            SetVariable(varname_str, val);
                        }
                    }
                    else if (main_argument == "GET")
                    {
                        // The right side is evaluated to a variable name whose value is copied;
                        // the destination text is used literally.
                        string varval = InterpretValue(obj).ToString();
                        ThrowIfProtected(varname);
                        SetVariable(varname, GetVariable(varval));
                    }
                }
                else { throw new FormatException(usage); }
            }
            else { throw new FormatException(usage); }
        }

        /// <summary>
        /// Evaluates the argument to a string and runs it line by line. Newlines are normalised
        /// first: "a = 1\r\nb = 2" becomes "a = 1\r\rb = 2", then "a = 1\rb = 2", then the lines a
        /// = 1 and b = 2.
        /// </summary>
        private void Interpret_Exec(string scriptLine, int ExecutionReference)
        {
            string s = InterpretValue(scriptLine.Substring(scriptLine.IndexOf(' ') + 1)).ToString();
            string[] sLines = s.Replace("\n", "\r").Replace("\r\r", "\r").Split(new char[] { '\r' });
            // The nested lines get an ExecutionState separate from the caller's, so their line
            // numbers and open blocks do not disturb the caller's.
            int NewReference = ExecutionReference + 11; //just knock the reference up a bit to allow for break; calling and starts of blocks
            foreach (string line in sLines)
            {
                Interpret(line, NewReference);
            }

            ExecutionFinished(NewReference);
        }

        /// <summary>
        /// break compares these names as text, so break while looks for "_while" among them.
        /// _unknown marks a block whose opener threw.
        /// </summary>
        private enum CodeBlockType : byte
        {
            _if,
            _for,
            _foreach,
            _while,
            _with,
            _try,
            _catch,
            _unknown
        }

        /// <summary>
        /// Per-reference run state: the stack of open blocks, the stored lines used for replay, the
        /// line counter, and how many closing braces must be ignored.
        /// </summary>
        class ExecutionState
        {
            /// <summary>
            /// Counts block openers met inside a skipped block or removed by break, whose lone }
            /// lines must be ignored; handling a real closing brace resets it to zero.
            /// </summary>
            public int BlocksSkipped = 0;
            public List<CodeBlock> ExecutingBlocks = new List<CodeBlock>();
            public List<string> ScriptLines = new List<string>();
            /// <summary>
            /// The number the next line will receive; it starts at 1 and is rewound by loop replay.
            /// </summary>
            public int LineNumber = 1;

            public CodeBlock CurrentBlock
            {
                get
                {
                    if (ExecutingBlocks.Count > 0)
                    {
                        return ExecutingBlocks[ExecutingBlocks.Count - 1];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Drops the with objects held by the open blocks before emptying the stack, so no with
            /// object remains referenced.
            /// </summary>
            public void Clear()
            {
                LineNumber = 1;
                BlocksSkipped = 0;
                ScriptLines.Clear();
                foreach (CodeBlock cb in ExecutingBlocks)
                {
                    cb._With = null;
                }
                ExecutingBlocks.Clear();
            }
        }

        /// <summary>
        /// One open block on an ExecutionState's stack, holding its kind, its loop or condition
        /// data and whether its lines are being skipped.
        /// </summary>
        class CodeBlock
        {
            public CodeBlockType BlockType { get; set; }
            /// <summary>
            /// For if and while this is the condition text, which while re-evaluates at its closing
            /// brace; for for, repeat and foreach it holds the loop variable's name instead.
            /// </summary>
            public string Condition { get; set; }
            public int LineNumber { get; set; }
            /// <summary>
            /// True while the block's lines are passed over: after a false condition, a finished
            /// branch, a break or an exception.
            /// </summary>
            public bool Skipped { get; set; }
            /// <summary>
            /// Set by CatchException on blocks inside the one that took an exception, or on all
            /// open blocks when none did. A crashed block ignores its else, elseif and catch lines.
            /// </summary>
            public bool Crashed { get; set; }
            public Reflected _With { get; set; }
            /// <summary>
            /// Holds the end value for for and repeat blocks, and the enumerator for foreach
            /// blocks.
            /// </summary>
            public Reflected _Enumerator { get; set; }
            public Exception _Exception { get; set; }
            /// <summary>
            /// Set once a branch has run or a break has hit the block, so that later } else { and }
            /// elseif lines keep it skipped.
            /// </summary>
            public bool NoElse { get; set; }
        }

        /// <summary>
        /// break leaves the innermost unskipped loop, and break 2 leaves the two innermost. break
        /// followed by a block type, such as if, while or try, leaves the innermost such block,
        /// with repeat standing for for. break * or break all leaves the outermost block. The
        /// chosen block is marked skipped with no else, and every block above it is removed, with
        /// their count added to BlocksSkipped so their closing braces are ignored.
        /// </summary>
        private void Interpret_Break(string scriptLine, int ExecutionReference)
        {
            ExecutionState state = ExecutionStates[ExecutionReference];
            if (state.ExecutingBlocks.Count == 0) { throw new InvalidOperationException("Invalid break command. Break must be inside a looping block"); }
            
            int LoopsToBreak = -1;
            string BlockTypename = "";

            bool AllBlocks = false;
            string[] parts = scriptLine.Split(new char[] { ' ' });

            if (parts.Length > 1 && parts[parts.Length - 1].Length > 0)
            {
                string param = parts[parts.Length - 1].ToLower();
                int depthn = -1;
                // A non-numeric parameter leaves depthn at 0 after TryParse, so it is read as a
                // block type name.
                int.TryParse(param, out depthn);
                if (depthn > 0)
                {
                    LoopsToBreak = depthn;
                }
                else
                {
                    string[] types = Enum.GetNames(typeof(CodeBlockType));
                    if (param == "repeat") { param = "for"; }
                    if (Array.IndexOf(types, "_" + param) > -1)
                    {
                        BlockTypename = "_" + param;
                    }
                    else if (param == "*" || param == "all") { AllBlocks = true; }
                    else throw new Exception("Invalid break command. There is no such code block type called \"" + param + "\""); 
                }
            }
            else { LoopsToBreak = 1; }

            int toEvaluate = LoopsToBreak;
            int ix = state.ExecutingBlocks.Count - 1;
            int brokenIdx = -1;

            if (AllBlocks)
            {
                CodeBlock curr = state.ExecutingBlocks[0];
                curr.Skipped = true;
                curr.NoElse = true;
                brokenIdx = 0;
            }
            else
            {
                // Trace with blocks [for, if] and a plain break: ix 1 is an if, not a loop, and is
                // passed over; ix 0 is the for, so it is marked and brokenIdx becomes 0. Blocks
                // already skipped are not counted.
                while (ix > -1 && (toEvaluate > 0 || BlockTypename.Length > 0))
                {
                    CodeBlock c = state.ExecutingBlocks[ix];
                    if (!(c.Skipped))
                    {
                        if (BlockTypename.Length > 0 && c.BlockType.ToString() == BlockTypename)
                        {
                            c.Skipped = true;
                            c.NoElse = true;
                            toEvaluate--;
                            BlockTypename = "";
                            brokenIdx = ix;
                        }
                        else if (toEvaluate > 0 && IsLoopBlock(c.BlockType))
                        {
                            c.Skipped = true;
                            c.NoElse = true;
                            toEvaluate--;
                            BlockTypename = "";
                            brokenIdx = ix;
                        }
                    }
                    ix--;
                }
            }

            // Continuing the trace, the if above index 0 is removed and BlocksSkipped rises by 1.
            // The if's own } is then ignored, and the for's } closes the loop.
            if (brokenIdx != -1 && (brokenIdx + 1) < state.ExecutingBlocks.Count)
            {
                state.BlocksSkipped += state.ExecutingBlocks.Count - (brokenIdx + 1);
                state.ExecutingBlocks.RemoveRange(brokenIdx + 1, state.ExecutingBlocks.Count - (brokenIdx + 1));
            }

            // These errors are raised after the stack has already been changed.
            if (BlockTypename.Length > 0) { throw new Exception("Invalid break command. Execution is not currently inside a \"" + BlockTypename + "\" block"); }
            if (toEvaluate > 0) { throw new Exception("Invalid break command. Execution is not " + LoopsToBreak + " loops deep."); }
        }

        /// <summary>
        /// Only for, foreach and while count as loops for a numeric break; repeat blocks are stored
        /// as for, so they count too.
        /// </summary>
        private bool IsLoopBlock(CodeBlockType cbt)
        {
            return cbt == CodeBlockType._for || cbt == CodeBlockType._foreach || cbt == CodeBlockType._while;
        }

        /// <summary>
        /// args holds the value first and the evaluated indices after it, matching
        /// Array.SetValue(value, indices). For arr[2] += 3, the current arr.GetValue(2) is combined
        /// with 3 and stored back.
        /// </summary>
        private void Interpret_Setter_ArrayItem(Reflected target, string[] array, char op, object val)
        {
            List<object> args = new List<object>();
            args.Add(val);
            for (int i = 0; i < array.Length; i++)
            {
                args.Add(InterpretValue(array[i]));
            }

            // Arrays are recognised by having a SetValue member. Anything else is written through
            // its set_Item indexer, which takes the indices first and the value last, so the value
            // is moved to the end.
            bool isArray = target.HasMember("SetValue");
            if (op != '=')
            {
                object[] index = args.GetRange(1, args.Count - 1).ToArray();
                args[0] = Reflector.UseOperator(isArray ? target.Execute("GetValue", index) : target.GetItem("Item", index), val, op);
            }
            if (isArray) { target.Execute("SetValue", args.ToArray()); }
            else { args.Add(args[0]); args.RemoveAt(0); target.Execute("set_Item", args.ToArray()); } //lists and dictionaries set through their indexer
        }

        /// <summary>
        /// Runs a call chain such as a.b.Run(1).Next(). The dotted parts before the first ( are
        /// walked to the object, the method is executed with its parsed arguments, and any text
        /// after the matching ) is run again against the result; its leading dot makes that result
        /// the target.
        /// </summary>
        private void Interpret_MethodCall(string scriptLine, ref Reflected context)
        {
            Reflected v1;

            string[] parts = scriptLine.Substring(0, scriptLine.IndexOf("(")).Split(new char[] { '.' });
            // x++ and x-- arrive as x++() and x--(), so the suffix is removed to find the variable
            // name.
            parts[0] = parts[0].Replace("++", "").Replace("--", "");

            // The target is chosen in this order: the context object for a leading dot, then a
            // variable, then an indexed expression, then a type whose static method is called.
            if (context != null && scriptLine.StartsWith(".")) { v1 = context; }
            else if (Variables.ContainsKey(parts[0])) {  v1 = Variables[parts[0]]; }
            else if (parts[0].Contains("[")) { v1 = new Reflected(InterpretArrayItem(ref context, parts[0],"")); }
            else { v1 = new Reflected(FindObjectType(parts[0])); }

            //follow the object chain
            int i;
            for (i = 1; i < parts.Length - 1; i++)
            {
                //get the nested objects
                v1 = new Reflected(Permitted(v1.GetValue(parts[i])));
            }

            if (scriptLine.EndsWith("++()"))
            {
                if (Variables.ContainsKey(parts[0]))
                {
                    // The value is parsed as a double, stepped, and cast back through
                    // Reflector.Cast to the variable's own type, so an int 4 goes through 5.0 to
                    // the int type. On a name that is not a variable, the line falls through to an
                    // ordinary method call.
                    Variables[parts[0]] = new Reflected(Reflector.Cast(double.Parse(v1.WrappedObject.ToString()) + 1, v1.WrappedType));
                    return;
                }
            }
            else if (scriptLine.EndsWith("--()"))
            {
                if (Variables.ContainsKey(parts[0]))
                {
                    Variables[parts[0]] = new Reflected(Reflector.Cast(double.Parse(v1.WrappedObject.ToString()) - 1, v1.WrappedType));
                    return;
                }
            }

            int firstParens = scriptLine.IndexOf("(");
            // FindEndBrace pairs the first ( with its own ), so for Foo(Bar(1)).Baz() the argument
            // text is Bar(1) and the remaining text is .Baz().
            int lastParens = FindEndBrace(scriptLine, firstParens);
            object[] pr = InterpretParams(scriptLine.Substring(firstParens + 1, lastParens - firstParens - 1));
            Reflected next = new Reflected(Permitted(v1.Execute(parts[parts.Length - 1], pr)));
            //continue the rest
            if (scriptLine.Length > lastParens + 1)
            {
                Interpret_MethodCall(scriptLine.Substring(lastParens + 1), ref next);
            }
        }
       /// <summary>
       /// Handles block-control lines. Openers push a CodeBlock; } else {, } elseif(...) { and }
       /// catch lines flip the current block; a lone } closes it after running any further loop
       /// passes. If handling fails, an always-skipped _unknown block is pushed before rethrowing,
       /// so the failed opener's body and closing brace still have a block to skip and pop.
       /// </summary>
       private void Interpret_Conditional(string scriptLine,int ExecutionReference)
        {
            ExecutionState state = ExecutionStates[ExecutionReference];
            try
            {
                if (scriptLine.StartsWith("}"))
                {
                    if (scriptLine.Length > 1)
                    {
                        // A block left crashed by CatchException ignores else, elseif and catch
                        // lines, so none of its branches run.
                        if (state.CurrentBlock.Crashed) { return; }

                        // Spaces are removed before matching, so } catch {, }catch(ex) { and }
                        // catch (ex) { are all accepted.
                        if (scriptLine.Replace(" ", "").StartsWith("}catch"))
                        {
                            // A catch flips the try's Skipped flag: a try that threw, and is
                            // therefore skipped, runs the catch body, while a try that finished
                            // normally skips it. BlocksSkipped must be zero, so that the line
                            // belongs to the current block rather than to a nested block that is
                            // already skipped.
                            if (state.BlocksSkipped == 0)
                            {                              
                                state.CurrentBlock.Skipped = !(state.CurrentBlock.Skipped);
                                state.CurrentBlock.BlockType = CodeBlockType._catch;
                              
                                //optional exception variable capture
                                if (scriptLine.Contains("("))
                                {
                                    // catch(ex) stores the try's exception in variable ex, or null
                                    // when the try finished normally.
                                    string varname = scriptLine.Substring(scriptLine.IndexOf('(') + 1);
                                    varname = varname.Substring(0, varname.IndexOf(')'));
                                    this.SetVariable(varname, state.CurrentBlock._Exception);
                                }
                            }
                        }
                        else if (scriptLine.Replace(" ", "").StartsWith("}elseif("))
                        {
                            //else is being assessed and executed.
                            if (state.BlocksSkipped == 0)
                            {         
                                if (state.CurrentBlock.BlockType != CodeBlockType._if)
                                {
                                    throw new FormatException("You cannot add an } elseif { clause to that type of code block, you can only use else after an if statement!");
                                }
                                // Because spaces are removed, } else if(x) { also matches. An
                                // elseif is tested only while the if and the earlier elseifs have
                                // all stayed skipped; once one branch runs, NoElse closes the
                                // rest.
                                if (state.CurrentBlock.Skipped && !state.CurrentBlock.NoElse)
                                {
                                    // For } elseif(x > 2) {, the condition is the text between if(
                                    // and the last ), here x > 2.
                                    int startpos = scriptLine.IndexOf("if(") + 3;
                                    string condition = scriptLine.Substring(startpos, scriptLine.LastIndexOf(")") - startpos);
                                    state.CurrentBlock.Skipped = !(InterpretIf(condition));
                                    if (!state.CurrentBlock.Skipped) { state.CurrentBlock.NoElse = true; } //we don't want any subsequent else blocks to be executed.
                                }
                                else
                                {
                                    state.CurrentBlock.Skipped = true;
                                    state.CurrentBlock.NoElse = true;
                                }
                            }
                        }
                        else if (scriptLine.Replace(" ", "").StartsWith("}else{"))
                        {
                            //This is the case where an else has been encountered for a conditional statement
                            if (state.BlocksSkipped == 0)
                            {
                                if (state.CurrentBlock.BlockType != CodeBlockType._if)
                                {
                                    throw new FormatException("You cannot add an } else { clause to that type of code block, you can only use else after an if statement!");
                                }

                                //Toggle whether or not the if block is being skipped or not.
                                if (state.CurrentBlock.NoElse) { state.CurrentBlock.Skipped = true; }
                                else { 
                                    // Without NoElse, the else runs exactly when the if was
                                    // skipped; with NoElse, set by an earlier branch or a break,
                                    // it stays skipped.
                                    state.CurrentBlock.Skipped = !(state.CurrentBlock.Skipped); 
                                }
                            }
                        }
                        else
                        {
                            throw new NotSupportedException("Code blocks must be layed out in the following format only\r\n\r\nif(x == 1) {\r\ncode goes here blah blah\r\n} else {\r\nmore code blah\r\n}\r\n\r\nno other format style will be accepted.");
                        }
                        return;
                    }
                    else //just a closing bracket, no else clause
                    {
                        if (state.BlocksSkipped > 0)
                        {
                            //this block must not execute due to its parent having been skipped, so we drop out as if we were not here.
                            state.BlocksSkipped--;
                            return;
                        }

                        int myLineNo = state.LineNumber;
                        int blockLineNo = state.CurrentBlock.LineNumber + 1; //can have code on the same line, too.
                        CodeBlock closing = state.CurrentBlock;

                        #region while
                        if (state.CurrentBlock.BlockType == CodeBlockType._while)
                        {
                            //While loop, we need to re-execute the condition statement after each execution
                            CodeBlock doCondition = state.CurrentBlock;
                            // The first pass already ran as the lines arrived; here the condition
                            // is re-tested before each further pass, and a break inside the body
                            // sets doCondition.Skipped to stop.
                            while (this.InterpretIf(doCondition.Condition))
                            {
                                state.LineNumber = blockLineNo - 1;
                                for (int i = state.LineNumber; i < myLineNo - 1; i++)
                                {
                                    // Replayed lines go through Interpret, so nested blocks,
                                    // errors and events behave as on the first pass, and
                                    // SelectState advances LineNumber without storing the lines
                                    // again.
                                    Interpret(state.ScriptLines[i - 1], ExecutionReference);
                                    if (ScriptEventManager.IsExiting || this.IsExiting || doCondition.Skipped)
                                    {
                                        break;
                                    }
                                }
                                state.LineNumber = myLineNo;//current reset back to } line

                                if (ScriptEventManager.IsExiting || this.IsExiting || doCondition.Skipped)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion

                        #region for loop
                        if (state.CurrentBlock.BlockType == CodeBlockType._for)
                        {
                            // to is the end value held in _Enumerator, and from is the loop
                            // variable's current value, so a body that changes the variable
                            // changes the passes that remain.
                            int to = Int32.Parse(state.CurrentBlock._Enumerator.WrappedObject.ToString());
                            int from = Int32.Parse(Variables[state.CurrentBlock.Condition].WrappedObject.ToString());

                            //For loop, being executed using for x = 1 to 5 syntax,  nb C# is 0th-based, but we use 1st based counting.
                            CodeBlock forLoop = state.CurrentBlock;
                            // Steps one unit toward the end value in either direction, and both
                            // ends are included. For int a = 3 to 5, the first pass ran with 3,
                            // then passes run here with 4 and 5; 5 to 3 runs 4 and then 3 here. A
                            // repeat(3) block starts its counter at 1 and gets passes 2 and 3
                            // here.
                            while ((from != to))
                            {
                                if (from < to) { from++; }
                                else if (from > to) { from--; }
                                // The counter is stored cast to the type it was declared with,
                                // before the body is replayed.
                                Variables[forLoop.Condition] = new Reflected(Reflector.Cast(from, Variables[forLoop.Condition].WrappedType));
                                state.LineNumber = blockLineNo - 1;
                                for(int i = state.LineNumber; i < myLineNo - 1; i++)
                                {
                                    Interpret(state.ScriptLines[i - 1], ExecutionReference);
                                    if (ScriptEventManager.IsExiting || this.IsExiting || forLoop.Skipped)
                                    {
                                        break;
                                    }
                                }
                                state.LineNumber = myLineNo;//current reset back to } line
                                                              
                                if (ScriptEventManager.IsExiting || this.IsExiting || forLoop.Skipped)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion

                        #region foreach loop
                        if (state.CurrentBlock.BlockType == CodeBlockType._foreach)
                        {
                            CodeBlock forEach = state.CurrentBlock;
                            // Enumeration continues from where the opener left it: the opener took
                            // the first item, and each further MoveNext yields the next one.
                            while ((bool)forEach._Enumerator.Execute("MoveNext"))
                            {
                                //iterate while there's more items..
                                Variables[forEach.Condition] = new Reflected(forEach._Enumerator.GetValue("Current"));
                                //rewind the script into the loop and execute it

                                state.LineNumber = blockLineNo - 1;
                                for(int i = state.LineNumber; i < myLineNo - 1; i++)
                                {
                                    Interpret(state.ScriptLines[i - 1], ExecutionReference);
                                    if (ScriptEventManager.IsExiting || this.IsExiting || forEach.Skipped)
                                    {
                                        break;
                                    }
                                }
                                state.LineNumber = myLineNo;//current reset back to } line

                                if (ScriptEventManager.IsExiting || this.IsExiting || forEach.Skipped)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion

                        //a break inside a repeated pass may already have removed this block, and the braces it left to skip were never reached
                        int closingIdx = state.ExecutingBlocks.IndexOf(closing);
                        if (closingIdx > -1) { state.ExecutingBlocks.RemoveRange(closingIdx, state.ExecutingBlocks.Count - closingIdx); }
                        // BlocksSkipped returns to zero once the block closes, dropping any count
                        // still owed to inner braces.
                        state.BlocksSkipped = 0;
                    }
                }
                else
                {
                    // For an opener, the block type is the text before the first (, lower-cased,
                    // and the condition runs to the last ), so if(x == 1) { gives "if" and "x ==
                    // 1".
                    int i = scriptLine.IndexOf("(");
                    int j = scriptLine.LastIndexOf(")");
                    string blockType;
                    string condition;
                    if (i > -1 && j > -1)
                    {
                        blockType = scriptLine.Substring(0, i).ToLower();
                        condition = scriptLine.Substring(i + 1, j - i - 1);
                    }
                    else
                    {
                        // Without brackets the block type is the first word, as in try {, or the
                        // text before { in try{; this form is not lower-cased.
                        i = scriptLine.IndexOf(' ');
                        if (i == -1) { i = scriptLine.IndexOf('{'); }
                        blockType = scriptLine.Substring(0, i);
                        condition = "";
                    }

                    // with(obj) { makes later dot lines use obj, which is a variable of that name
                    // or otherwise the type, so that static members can be reached.
                    if (blockType == "with")
                    {
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._with;
                        cb._With = Variables[condition];
                        if (cb._With == null) { cb._With = new Reflected(FindObjectType(condition)); }
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "if")
                    {
                        int braceStartPos = scriptLine.IndexOf("{");
                        int braceEndPos = scriptLine.IndexOf("}");
                        // A one-line if(x == 1) { y = 2 } runs its inner statement directly when
                        // the condition holds and pushes no block.
                        if (braceEndPos > -1 && braceEndPos > braceStartPos)
                        {
                            // The condition is cut at the last ) before {, since the body may
                            // contain brackets of its own.
                            j = scriptLine.LastIndexOf(')', braceStartPos, braceStartPos);
                            condition = scriptLine.Substring(i + 1, j - i - 1);
                            string sub = scriptLine.Substring(braceStartPos + 1, braceEndPos - braceStartPos - 1);
                            if (InterpretIf(condition))
                            {
                                // LineNumber is stepped back so the nested Interpret call's
                                // SelectState does not advance the count a second time for the
                                // same line.
                                ExecutionStates[ExecutionReference].LineNumber--;
                                Interpret(sub, ExecutionReference);
                            }
                        }
                        else
                        {
                            CodeBlock cb = NewCodeBlock(ExecutionReference);
                            cb.BlockType = CodeBlockType._if;
                            cb.Condition = condition;
                            cb.Skipped = !InterpretIf(condition);
                            state.ExecutingBlocks.Add(cb);
                        }
                    }

                    else if (blockType == "exists")
                    {
                        // exists("total") { runs its body only when a variable named by the
                        // evaluated condition exists. It is stored as an if block, so } else {
                        // works after it.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._if;
                        cb.Condition = condition;
                        cb.Skipped = !(Variables.ContainsKey(InterpretValue(condition).ToString()));
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "repeat")
                    {
                        // repeat(3) { keeps its count in a hidden counter named by nesting depth,
                        // such as _REPEATER00 for the outermost block, and its closing brace runs
                        // it like a for loop from 1 to the count.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._for;
                        cb._Enumerator = new Reflected(InterpretValue(condition));
                        cb.Condition = "_REPEATER" + state.ExecutingBlocks.Count.ToString("00");
                        // The count is parsed from the text of the evaluated value, so repeat
                        // accepts an int variable or a numeric string.
                        int times = Int32.Parse(cb._Enumerator.WrappedObject.ToString());
                        cb.Skipped = times < 1; //no pass at all, and the counter already stands at its end
                        // For a count of 0 or below, Math.Min makes the counter start at the count
                        // itself, so start and end are equal and the closing brace runs no pass:
                        // repeat(0) gives counter 0 and end 0.
                        Variables[cb.Condition] = new Reflected(Math.Min(1, times));
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "for")
                    {
                        // For for(int a = 3 to 5) {, the words before = give type int and variable
                        // a, the text between = and " to " gives 3, and the text after " to "
                        // gives 5. The type word is resolved with FindObjectType and throws if it
                        // names no type.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._for;
                        int to = condition.IndexOf("=");
                        int from = condition.IndexOf(" to ", to);
                        string[] sc = new string[6];
                        string[] sp = condition.Replace("=", " = ").Replace("  ", " ").Split(new char[] { ' ' });
                        sc[0] = sp[0]; //type, e.g. var or int
                        sc[1] = sp[1]; //iterating variable name
                        sc[3] = condition.Substring(to + 1, from - to - 1).Trim(); //starting value, e.g.  for a = 3 to 5, we want to grab the 3
                        sc[5] = condition.Substring(from + 4).Trim(); //ending value,  for a = 3 to 5, we want to grab the 5.

                        // The end value is evaluated once, here, and the start value is cast to
                        // the declared type before the first pass.
                        cb._Enumerator = new Reflected(InterpretValue(sc[5]));
                        cb.Condition = sc[1];
                        Variables[cb.Condition] = new Reflected(Reflector.Cast(InterpretValue(sc[3]), FindObjectType(sc[0], true)));
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "foreach")
                    {
                        // For foreach(var item in list) {, the second word is the variable and the
                        // fourth is the collection expression, so the collection must be a single
                        // word without spaces. The first item is assigned here, and an empty
                        // collection skips the body.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._foreach;
                        string[] sc = condition.Split(new char[] { ' ' });
                        cb.Condition = sc[1];
                        cb._Enumerator = new Reflected(Reflector.Execute(InterpretValue(sc[3]), "GetEnumerator"));
                        if ((bool)cb._Enumerator.Execute("MoveNext"))
                        {
                            Variables[cb.Condition] = new Reflected(cb._Enumerator.GetValue("Current"));
                        }
                        else
                        {
                            cb.Skipped = true;//short circuit, we are never going to enter this code block as there isn't a single iteration to use
                        }
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "while")
                    {
                        // A while whose condition is false is skipped from the start; its closing
                        // brace then re-tests the condition, finds it still false and runs no
                        // pass.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._while;
                        cb.Skipped = !(InterpretIf(condition));
                        cb.Condition = condition;
                        state.ExecutingBlocks.Add(cb);
                    }
                    else if (blockType == "try")
                    {
                        // try { runs its body normally; CatchException marks it skipped if a line
                        // inside throws.
                        CodeBlock cb = NewCodeBlock(ExecutionReference);
                        cb.BlockType = CodeBlockType._try;
                        cb.Skipped = false;
                        state.ExecutingBlocks.Add(cb);
                    }
                }
            }
            catch
            {
                CodeBlock cb = NewCodeBlock(ExecutionReference);
                cb.BlockType = CodeBlockType._unknown;
                cb.Skipped = true;
                state.ExecutingBlocks.Add(cb);
                throw;
            }
        }

        /// <summary>
        /// The new block inherits the enclosing block's with object and records the line counter,
        /// which SelectState has already advanced past the opener's line.
        /// </summary>
        private CodeBlock NewCodeBlock(int ExecutionReference)
        {
            CodeBlock cb = new CodeBlock();
            if (ExecutionStates[ExecutionReference].CurrentBlock != null)
            {
                cb._With = ExecutionStates[ExecutionReference].CurrentBlock._With;
            }
            cb.LineNumber = ExecutionStates[ExecutionReference].LineNumber;
            return cb;
        }

        /// <summary>
        /// Turns an expression into a value. Keywords come first, then a split at the loosest
        /// top-level operator with both sides evaluated recursively, then string, char, bracketed,
        /// colour and number literals, and finally InterpretObject for names, members and
        /// constructors. Null or empty text gives null.
        /// </summary>
        public object InterpretValue(string scriptSegment)
        {
            if (scriptSegment == null || scriptSegment.Length == 0) { return null; }
            string lscriptSegment = scriptSegment.ToLower();

            if (scriptSegment == "\"\"") { return ""; }
            if (lscriptSegment == "vbnewline" || lscriptSegment == "newline") { return "\r\n"; }
            if (lscriptSegment == "nothing" || lscriptSegment == "null" || lscriptSegment == "nil") { return null; }
            // Boolean words are matched without regard to case, and yes/on and no/off count as
            // true and false.
            if (lscriptSegment == "true" || lscriptSegment == "yes" || lscriptSegment == "on") { return true; }
            if (lscriptSegment == "false" || lscriptSegment == "no" || lscriptSegment == "off") { return false; }

            #region operator
            // Scans for operators outside quotes and brackets, so a + in "a+b" or in Max(1+2, 3)
            // is not a split point. An operator right after another, as the - in 3 * -2, is a
            // sign, and a leading - is never a split point because i must be above 0.
            bool inQuotes = false;
            int parenstack = 0;
            int split = -1;
            for (int i = 0; i < scriptSegment.Length; i++)
            {
                if (scriptSegment[i] == '"') { if (i == 0 || scriptSegment[i - 1] != '\\') { inQuotes = !inQuotes; } }
                if (!inQuotes) { if (scriptSegment[i] == '(' || scriptSegment[i] == '[') { parenstack++; } if (scriptSegment[i] == ')' || scriptSegment[i] == ']') { parenstack--; } }
                //an operator straight after another one is a sign, as in 3 * -2
                if (!inQuotes && parenstack == 0 && Array.IndexOf(Operators, scriptSegment[i]) > -1 && i > 0 && Array.IndexOf(Operators, scriptSegment.Substring(0, i).TrimEnd().LastOrDefault()) == -1)
                {
                    //split at the loosest binding operator, the rightmost of equals but the leftmost ^
                    if (split == -1 || Binding(scriptSegment[i]) < Binding(scriptSegment[split]) || (Binding(scriptSegment[i]) == Binding(scriptSegment[split]) && scriptSegment[i] != '^')) { split = i; }
                }
            }
            // Both halves go through InterpretValue again. 1 + 2 * 3 splits at + into 1 and 2 * 3;
            // 2 - 3 - 4 splits at the last - into 2 - 3 and 4, giving (2 - 3) - 4; 2 ^ 3 ^ 2
            // splits at the first ^ and groups to the right. Reflector.UseOperator does the
            // arithmetic.
            if (split > -1)
            {
                return Reflector.UseOperator(InterpretValue(scriptSegment.Substring(0, split).Trim()), InterpretValue(scriptSegment.Substring(split + 1).Trim()), scriptSegment[split]);
            }
            #endregion

            int i2;
            if (scriptSegment.StartsWith("\""))
            {
                //string
                if (scriptSegment == "\"\\\\\"") { return "\\"; } //the quoted literal string "\\", illegal by itself and needs to be handled
                // The closing quote is the first one not preceded by a single backslash; a quote
                // preceded by two backslashes ends the string, because the backslash itself was
                // escaped.
                i2 = scriptSegment.IndexOf('"', 1);
                while (i2 > 0 && scriptSegment[i2 - 1] == '\\' && (i2 - 2 <= 0 || scriptSegment[i2 - 2] != '\\'))
                {
                    i2 = scriptSegment.IndexOf('"', i2 + 1);
                }
                string s1 = scriptSegment.Substring(0, i2 + 1);
                // Text after the closing quote, minus the one character right after it, is a
                // member chain on the string: for "abc".Length, s2 is Length, which is evaluated
                // against "abc".
                string s2 = ""; if (i2 + 2 < scriptSegment.Length) { s2 = scriptSegment.Substring(i2 + 2); }
                // Escapes are decoded through placeholders so that an escaped backslash is not
                // read again as the start of another escape: script text a\\n gives a backslash
                // followed by n, not a newline.
                string ret = s1.Substring(1, s1.Length - 2).Replace("\\\\\\\"", "<<$SLASH$QUOTE$>>").Replace("\\\\", "<<$SLASH$>>").Replace("\\\"", "\"").Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t").Replace("<<$SLASH$>>", "\\").Replace("<<$SLASH$QUOTE$>>","\\\"");

                if (s2.Length > 0) { Reflected rr = new Reflected(ret); return InterpretObject(ref rr, s2); }
                else { return ret; }
            }
            else if (scriptSegment.StartsWith("'"))
            {
                //char
                return scriptSegment[1];
            }
            else if (scriptSegment.StartsWith("("))
            {
                //cast
                int endbrace = FindEndBrace(scriptSegment, 0);
                // A leading ( groups: the inner text is evaluated on its own, and any text after
                // the matching ), as in (a + b).ToString(), is applied to that value.
                object inner = InterpretValue(scriptSegment.Substring(1, endbrace - 1));
                if (endbrace < scriptSegment.Length - 1)
                {
                    Reflected r = new Reflected(inner);
                    return InterpretObject(ref r, scriptSegment.Substring(endbrace + 1));
                }
                return inner;
            }
            else if (scriptSegment.StartsWith("#") && scriptSegment.Length == 7)
            {
                //colour
                ColorConverter cc = new ColorConverter();
                // Exactly seven characters starting with #, such as # followed by six hex digits,
                // are read by ColorConverter as a colour.
                return (Color)cc.ConvertFromString(scriptSegment);
            }

            //numeric

            var chr0 = scriptSegment[0];
            // Text starting with a digit or - is read as a number or fails as one; it never
            // reaches variable lookup.
            if (Char.IsDigit(chr0) || chr0 == '-')
            {
                #region number
                try
                {
                    try
                    {
                        //a literal's decimal point is a point whatever the culture
                        if (lscriptSegment.EndsWith("f"))
                        {
                            // Suffixes decide the type: 2.5f gives a Single and 2.5d a Double;
                            // other text with a point gives a Double, and text without one gives
                            // an Int32.
                            return Single.Parse(scriptSegment.Substring(0, scriptSegment.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (lscriptSegment.EndsWith("d"))
                        {
                            return Double.Parse(scriptSegment.Substring(0, scriptSegment.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            if (scriptSegment.Contains(".")) { return Double.Parse(scriptSegment, System.Globalization.CultureInfo.InvariantCulture); }
                            else { return Int32.Parse(scriptSegment); }
                        }
                    }
                    catch
                    {
                        // An Int32 overflow or an exponent falls back to Double, so 3000000000 and
                        // 1e5 are both read as doubles.
                        return Double.Parse(scriptSegment, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception ex) { throw new FormatException("Unable to interpet numeric value of " + scriptSegment, ex); }
                #endregion
            }

            //just an object we need to get the type of
            Reflected re = null;
            return InterpretObject(ref re, scriptSegment);
        }

        /// <summary>
        /// How tightly an operator binds: &amp; loosest, then + and -, then * / and %, then ^.
        /// </summary>
        private static int Binding(char op)
        {
            // For example, in a & b + c the & binds loosest, so InterpretValue splits there first.
            return op == '&' ? 0 : op == '+' || op == '-' ? 1 : op == '^' ? 3 : 2;
        }

        /// <summary>
        /// Resolves a name chain one link at a time, recursing on the rest of the text and
        /// replacing context with the object reached, so a caller's context ends up as the last
        /// object. Without a context, the first link is a variable or a type; with one, each link
        /// is a field, property, method or index on that object.
        /// </summary>
        public object InterpretObject(ref Reflected context, string scriptSegment)
        {
            // With a context, a leading dot only marks the next chain link and is dropped.
            if (context != null && scriptSegment.StartsWith(".")) { scriptSegment = scriptSegment.Substring(1); }

            bool isClassCreate = false;
            // new before a type name asks for a new instance; the word is removed here and
            // remembered in isClassCreate.
            if (scriptSegment.StartsWith("new "))
            {
                isClassCreate = true;
                scriptSegment = scriptSegment.Substring(4);
            }

            if (context != null)
            {
                scriptSegment = scriptSegment.Trim();
                // A link starting with an operator combines the object reached so far with the
                // evaluated rest of the text.
                if (Array.IndexOf(Operators, scriptSegment[0]) > -1)
                {
                    //prefixed with an operator, handle the operation straight away.
                    return Reflector.UseOperator(context.WrappedObject, InterpretValue(scriptSegment.Substring(1).Trim()), scriptSegment[0]);
                }
            }

            //check for the relevant name and whether there's a bracket directly after the name
            int LPidx = scriptSegment.IndexOf("(");
            // endchar records what follows the first link: ( for a call or constructor, . for a
            // further member, or nothing for a bare name.
            char endchar = '\0';
            string tryToInterpret = scriptSegment;
            if (LPidx > -1) { tryToInterpret = scriptSegment.Substring(0, LPidx); endchar = '('; } //beginning to look like a method..?

            //array index indicator
            int lsqbrkt = scriptSegment.IndexOf('[');
            int rsqbrkt = scriptSegment.IndexOf(']');
            // A segment ending in ] is read as a whole as one indexed item, such as list[2] or
            // a.b[i].
            if ((lsqbrkt > -1 && scriptSegment.EndsWith("]"))) { return InterpretArrayItem(ref context, scriptSegment, scriptSegment); }

            int dotIdx = scriptSegment.IndexOf(".");
            if (tryToInterpret.Contains("."))
            {
                // The first link stops at the first dot only when that dot comes before any ( and
                // lies outside the first [ ] pair. In a.b(1) the first link is a; in Foo(x.y) it
                // stays Foo.
                if (dotIdx < LPidx || LPidx == -1) //if there's nothing till after the brackets that could be a secondary script itself..
                {
                    if (lsqbrkt == -1 || lsqbrkt > dotIdx || rsqbrkt < dotIdx)
                    {
                        tryToInterpret = scriptSegment.Substring(0, dotIdx);
                        endchar = '.';
                    }
                }
            }

            if (context != null)
            {
                //nested interpretation
                if (context.HasMember(tryToInterpret))
                {
                    //retrieve member
                    ReflectedMember[] r = context.GetMember(tryToInterpret);
                    // Only the first member found under the name is inspected, so with overloads,
                    // that member's kind decides the branch.
                    ReflectedMember rr = r[0];
                    if (rr.IsFieldOrProperty)
                    {
                        context = new Reflected(Permitted(context.GetValue(tryToInterpret)));
                        // More text after the name and its dot continues the chain on the value,
                        // as in Text.Length.
                        if (scriptSegment.Length > tryToInterpret.Length + 1) //we may have more to chain
                        {
                            return InterpretObject(ref context, scriptSegment.Substring(tryToInterpret.Length + 1));
                        }
                        else
                        {
                            return context.WrappedObject;
                        }

                    }
                    else if (rr.IsMethod)
                    {
                        int firstParens = scriptSegment.IndexOf("(");
                        int lastParens = FindEndBrace(scriptSegment, firstParens);
                        // For Script.If, the first argument is parsed as a comparison, so
                        // Script.If(x > 2, "big", "small") works. All three arguments are
                        // evaluated before If picks one.
                        object mret = Permitted(context.Execute(tryToInterpret, InterpretParams(scriptSegment.Substring(firstParens + 1, lastParens - firstParens - 1), rr.Name == "If" && context.WrappedType.Name == "Script")));
                        if (lastParens < scriptSegment.Length - 1)
                        {
                            Reflected mcont = new Reflected(mret);
                            return InterpretObject(ref mcont, scriptSegment.Substring(lastParens + 1));
                        }
                        else
                        {
                            return mret;
                        }
                    }
                    else
                    {
                        throw new NotSupportedException("Cannot utilise member '" + tryToInterpret + "' of object type '" + context.WrappedType.ToString() + "' as I don't understand what it is, I only interpret Properties,Fields and Methods in this context");
                    }
                }
                else if (tryToInterpret.EndsWith("]"))
                {
                    //try indexing the array on the var
                    return InterpretArrayItem(ref context, tryToInterpret, scriptSegment);
                }
                else
                {
                    throw new KeyNotFoundException("No such member '." + tryToInterpret + "' exists for type '" + context.WrappedType.ToString() + "'");
                }
            }
            else
            {
                // Outside new, a first link ending in ] is read as an indexed item, and the rest
                // of the text is chained onto that item.
                if (!isClassCreate) { if (tryToInterpret.EndsWith("]")) { return InterpretArrayItem(ref context, tryToInterpret, scriptSegment); } }

                if (Variables.ContainsKey(tryToInterpret)) //can jump straight to an existing variable name
                {
                    context = Variables[tryToInterpret];
                    // A variable followed by a dot continues on its value, and a bare variable
                    // name returns the value; a variable followed directly by ( is reported as a
                    // syntax error.
                    if (tryToInterpret.Length + 1 < scriptSegment.Length && endchar == '.')
                    {
                        return InterpretObject(ref context, scriptSegment.Substring(tryToInterpret.Length + 1));
                    }
                    else if (endchar == '\0')
                    {
                        return context.WrappedObject;
                    }
                    else
                    {
                        throw new NotSupportedException("Syntax Error with script segment: " + scriptSegment);
                    }
                }
                else
                {
                    //variable doesn't exist, try to find an object of this type name (i.e. static CALLS possible)
                    Type ot = FindObjectType(tryToInterpret);
                    if (ot != null)
                    {
                        // If the type can be found, new Type(args) calls the matching constructor
                        // and continues on any text after the ), as in new
                        // StringBuilder("a").Append("b"). new Type and new Type() use the
                        // parameterless constructor.
                        if (isClassCreate)
                        {
                            if (endchar == '(' && scriptSegment.IndexOf(")") > scriptSegment.IndexOf("(") + 1)
                            {
                                //Create instance of an object (we're on the 2nd part of a multi-part script, so we deal in context and not variables)
                                int firstParens = scriptSegment.IndexOf("(") + 1;
                                int lastParens = FindEndBrace(scriptSegment, firstParens - 1);
                                context = new Reflected(Reflector.Instantiate(ot, InterpretParams(scriptSegment.Substring(firstParens, lastParens - firstParens))));

                                //there's still more to interpret
                                if (scriptSegment.Length > lastParens + 1)
                                {
                                    return InterpretObject(ref context, scriptSegment.Substring(lastParens + 1));
                                }
                                else
                                {
                                    return context.WrappedObject;
                                }
                            }
                            else
                            {
                                //we are instantiating an object with an empty constructor
                                context = new Reflected(Reflector.Instantiate(ot));

                                // After new is stripped from new Form().Show(), the name plus
                                // three characters skips "().", leaving Show() to run on the new
                                // instance.
                                if (scriptSegment.Length > tryToInterpret.Length + 3) //space new space objecttypename 123
                                {
                                    return InterpretObject(ref context, scriptSegment.Substring(tryToInterpret.Length + 3));
                                }
                                else { return context.WrappedObject; }
                            }
                        }
                        else
                        {
                            // A type name alone loads the type so that the next link can reach a
                            // static member, as in Math.Max(1, 2); a bare type with nothing after
                            // it is an error.
                            context = new Reflected(ot);//load the class type, so that we can access its static members on the next iteration
                            if (scriptSegment.Length > tryToInterpret.Length + 1)
                            {
                                return InterpretObject(ref context, scriptSegment.Substring(tryToInterpret.Length + 1));
                            }
                            else
                            {
                                throw new MissingMemberException("Cannot use static class type of '" + ot.ToString() + "' as a value, you must make use of one of its members");
                            }
                        }
                    }
                    else
                    {
                        throw new KeyNotFoundException("Unable to locate a variable or object type for '" + tryToInterpret + "'!");
                    }
                }
            }
        }

        /// <summary>
        /// Interprets and returns the value of an array item invocation (offender[blah]) from a given context.
        /// </summary>        
        private object InterpretArrayItem(ref Reflected context,  string scriptSegment, string nextScriptSegment)
        {
            // Reads one indexed item. The text before the last index bracket is resolved against
            // context, the indices are evaluated, and the item is read with GetValue when the
            // object has that member, as arrays do, or through the Item indexer otherwise.
            try
            {
                FindArrayPartResults arrayPart = FindArrayPart(scriptSegment);
                Reflected _context = new Reflected(InterpretObject(ref context, arrayPart.scriptLeft));

                object[] parms = new object[arrayPart.ArrayDimensions.Length];
                for (int i = 0; i < parms.Length; i++)
                {
                    parms[i] = InterpretValue(arrayPart.ArrayDimensions[i]);
                }
                object result = null;
                if (_context.HasMember("GetValue"))
                {
                    result = _context.Execute("GetValue", parms);//works on arrays
                }
                else
                {
                    result = _context.GetItem("Item", parms);
                }

                // For list[0].Name, scriptSegment is list[0] and nextScriptSegment is the whole
                // text, so Name is read on the item after skipping the dot.
                if (nextScriptSegment.Length > scriptSegment.Length + 1) //continue chaining for objects which option to mutate their internal state from an array index() invocation  
                {
                    string statements = nextScriptSegment.Substring(scriptSegment.Length + 1);
                    Reflected _nextContext = new Reflected(result);
                    return InterpretObject(ref _nextContext, statements);
                }
                else
                { 
                    return result; 
                }
            }
            catch (Exception ex)
            {
                // Out-of-range errors carried as inner exceptions are reported as
                // IndexOutOfRangeException with the script text; every other failure becomes a
                // FormatException that does not carry the original exception.
                if (ex.InnerException != null)
                {
                    if (ex.InnerException.GetType() == typeof(System.IndexOutOfRangeException) || ex.InnerException.GetType() == typeof(System.ArgumentOutOfRangeException))
                    {
                        throw new IndexOutOfRangeException(ex.InnerException.Message + "\r\nScript: " + scriptSegment);
                    }
                }
                throw new FormatException("Unable to interpret the array indexor '" + scriptSegment + "'");
            }
        }

        private object[] InterpretParams(string scriptSegment)
        {
            return InterpretParams(scriptSegment, false);
        }

        /// <summary>
        /// Splits an argument list at commas outside quotes and round brackets and evaluates each
        /// piece, so 1, Max(2, 3), "a,b" yields three values and an empty list yields no arguments.
        /// With IIf set, the first piece is evaluated as a comparison.
        /// </summary>
        private object[] InterpretParams(string scriptSegment,bool IIf)
        {
            List<object> ret = new List<object>();
            int startidx = 0;
            bool inquotes = false;
            int cbrace = 0;

            for (int i = 0; i < scriptSegment.Length; i++)
            {
                if (!inquotes) { if (scriptSegment[i] == '(') { cbrace++; } }
                if (!inquotes) { if (scriptSegment[i] == ')') { cbrace--; } }

                // The last character closes the final piece, so a single argument with no comma is
                // added here.
                if (i == scriptSegment.Length - 1)
                {
                    ret.Add(InterpretValue(scriptSegment.Substring(startidx).Trim()));
                }
                else
                {
                    if (scriptSegment[i] == ',' && !inquotes && cbrace == 0)
                    {
                        if (IIf && ret.Count == 0)
                        { 
                            ret.Add(InterpretIfComparison(scriptSegment.Substring(startidx, i - startidx).Trim())); 
                        }
                        else
                        {
                            ret.Add(InterpretValue(scriptSegment.Substring(startidx, i - startidx).Trim()));
                        }
                        startidx = i + 1;
                    }
                    else
                    {
                        if (scriptSegment[i] == '"')
                        {
                            // A quote toggles the quoted state unless it is preceded by one
                            // backslash; a quote at index 0 or 1 always toggles.
                            if (i > 1)
                            {
                                if (scriptSegment[i - 1] != '\\' || (i > 2 && scriptSegment[i - 2] == '\\')) { inquotes = !inquotes; }
                            }
                            else
                            {
                                inquotes = !inquotes;
                            }
                        }
                    }
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Interprets an if statements truthfulness
        /// </summary>
        public bool InterpretIf(string scriptSegment)
        {
            // Evaluates a condition from left to right. Comparisons between linkers go to
            // InterpretIfComparison and are combined with the result so far without precedence, so
            // a OR b AND c means (a OR b) AND c. Bracketed groups are evaluated recursively. Every
            // comparison is evaluated even after the outcome is settled, and empty text gives
            // false.
            string scriptUSeg = scriptSegment.ToUpper();
            int startidx = 0;
            bool result = false;
            bool inquotes = false;

            string LastLink = "";

            for (int i = 0; i < scriptSegment.Length; i++)
            {
                if (i == scriptSegment.Length - 1)
                {
                    if (startidx != i)
                    {
                        string lastComp = scriptSegment.Substring(startidx).Trim();
                        if (lastComp.Length > 0)
                        {
                            bool res = InterpretIfComparison(lastComp);
                            if (LastLink.Length > 0)
                            {
                                result = InterpretIfLinker(result, res, LastLink);
                            }
                            else
                            {
                                result = res;
                            }
                        }
                    }
                    return result;
                }
                else if (scriptSegment[i] == '"')
                {
                    if (i == 0 || scriptSegment[i - 1] != '\\') { inquotes = !inquotes; }
                }

                if (!inquotes)
                {
                    //check for Linkers
                    for (int k = 0; k < Linkers.Length; k++)
                    {
                        // A linker must leave at least one character after it and must follow a
                        // space, and a word linker must not run on into a letter, digit or
                        // underscore. So x == 1 AND y == 2 splits, but a==1&&b==2, with no space
                        // before &&, does not.
                        if (scriptUSeg.Length - i > Linkers[k].Length)
                        {
                            //a word linker is one only where the word ends, so "original" holds no OR
                            if (scriptUSeg.Substring(i, Linkers[k].Length) == Linkers[k] && i > 0 && (!char.IsLetter(Linkers[k][0]) || !(char.IsLetterOrDigit(scriptUSeg[i + Linkers[k].Length]) || scriptUSeg[i + Linkers[k].Length] == '_')))
                            {
                                if (scriptUSeg[i - 1] == ' ')
                                {
                                    string curr = scriptSegment.Substring(startidx, i - startidx).Trim();
                                    if (curr.Length > 0)
                                    {
                                        bool res = InterpretIfComparison(curr.Trim());
                                        if (LastLink.Length > 0)
                                        {
                                            result = InterpretIfLinker(result, res, LastLink);
                                        }
                                        else
                                        {
                                            result = res;
                                        }
                                    }
                                    // i moves past the linker and startidx marks the start of the
                                    // next comparison; the loop's own increment then skips one
                                    // more character, normally a space.
                                    LastLink = scriptUSeg.Substring(i, Linkers[k].Length);
                                    i += Linkers[k].Length;
                                    startidx = i;
                                    break;
                                }
                            }
                        }
                    }

                    //Check for bracketed sub-if-statement..
                    if (scriptSegment[i] == '(')
                    {
                        // A ( at the start or after a space opens a group; a ( straight after a
                        // name, as in Max(1, 2) > 1, belongs to a call and is left to the
                        // comparison.
                        if (i == 0 || scriptSegment[i - 1] == ' ') //make sure braces don't come immediately after variables for now..
                        {
                            //Scan for matching end bracket..
                            int pstack = 1;  //we want to ignore = where the bracket is immediately after another bracket
                            bool inq = false;
                            for (int z = i + 1; z < scriptSegment.Length; z++)
                            {
                                if (scriptSegment[z] == '"')
                                {
                                    if (z == 0 || scriptSegment[z - 1] != '\\') { inq = !inq; }
                                }
                                if (!inq)
                                {
                                    if (scriptSegment[z] == '(') { pstack++; }
                                    if (scriptSegment[z] == ')') { pstack--; }

                                    if (pstack == 0)
                                    {
                                        // A bracket followed by a dot, as in (x == 2).ToString(),
                                        // is a value rather than a group, so the scan stops and
                                        // the text is left unchanged.
                                        if (z + 1 < scriptSegment.Length)
                                        {
                                            //if after this statement is a dot then this bracket was produced by a call of a method, e.g. (x==2).toString() <= very unlikely, but possible! in which case.. skip.
                                            if (scriptSegment[z + 1] == '.')
                                            {
                                                break;
                                            }
                                        }
                                        string substmt = scriptSegment.Substring(i + 1, z - i - 1);
                                        //make recursive call
                                        bool res = InterpretIf(substmt.Trim());
                                        if (LastLink.Trim().Length > 0)
                                        {
                                            result = InterpretIfLinker(result, res, LastLink);
                                        }
                                        else
                                        {
                                            result = res;
                                        }
                                        // i jumps to just before the closing ) and startidx moves
                                        // past it, so the group is not evaluated again as part of
                                        // a comparison.
                                        i += substmt.Length;
                                        startidx = z + 1;
                                        break;
                                    }
                                }
                            }
                            if (pstack > 0) { throw new InvalidOperationException("Missing closing bracket ')' in conditional statement"); }
                        }
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Both results have already been computed. The AND-type linkers (&amp;&amp;, AND, ANDALSO,
        /// ALSO) need both to be true, and every other linker (||, OR, ORELSE, ELSE) needs either
        /// one.
        /// </summary>
        private bool InterpretIfLinker(bool current, bool next, string op)
        {
            if (op == "&&" || op == "AND" || op == "ANDALSO" || op == "ALSO")
            {
                if (current) { return next; }
                else { return false; }
            }
            else //or, orelse, else
            {
                if (!(current)) { return next; }
                else { return true; }
            }
        }

        /// <summary>
        /// Finds the first comparison word or symbol that is preceded by a space and lies outside
        /// quotes, evaluates both sides with InterpretValue and compares them. If no comparison is
        /// found, the whole text is evaluated and must be a bool. Empty text counts as true.
        /// </summary>
        private bool InterpretIfComparison(string scriptSegment)
        {
            if (string.IsNullOrEmpty(scriptSegment)) { return true; }
            string scriptUSeg = scriptSegment.ToUpper();

            bool inquotes = false;
            for (int i = 0; i < scriptSegment.Length; i++)
            {
                if (scriptSegment[i] == '"') { inquotes = !inquotes; }
                if (!inquotes)
                {
                    if (i > 1)
                    {
                        if (scriptUSeg[i - 1] == ' ')
                        {
                            //i is at a comparator or operator
                            for (int g = 0; g < Comparisons.Length; g++)
                            {
                                // The token must leave at least one character after it, and the
                                // right side starts one character past the token, so x == 5 gives
                                // the sides x and 5.
                                if (scriptUSeg.Length - i > Comparisons[g].Length)
                                {
                                    if ((scriptUSeg.Substring(i, Comparisons[g].Length) == Comparisons[g]))
                                    {
                                        //match gained, interpret left and right..

                                        string lhs = scriptSegment.Substring(0, i).Trim();
                                        string rhs = scriptSegment.Substring(i + Comparisons[g].Length + 1).Trim();
                                        object left = InterpretValue(lhs);
                                        object right = InterpretValue(rhs);
                                        string comp = Comparisons[g];

                                        // Numbers of different types are compared as doubles, so 2
                                        // == 2.0 is true; other values use Equals, so the string
                                        // "2" does not equal 2.
                                        if (comp == "==" || comp == "IS")
                                        {
                                            if (left == null || right == null) { return left == right; }
                                            else
                                            {
                                                if (ObjectIsNumber(left) && ObjectIsNumber(right))
                                                {
                                                    return double.Parse(left.ToString()) == double.Parse(right.ToString());
                                                }
                                                else { return left.Equals(right); }//slower but more accurate
                                            }
                                        }
                                        else if (comp == "!=" || comp == "NOT" || comp == "ISNOT")
                                        {
                                            if (left == null || right == null) { return left != right; }
                                            else if (ObjectIsNumber(left) && ObjectIsNumber(right))
                                            {
                                                return double.Parse(left.ToString()) != double.Parse(right.ToString());
                                            }
                                            else
                                            {
                                                return !left.Equals(right);
                                            }
                                        }
                                        else if (comp == "~=" || comp == "LIKE" || comp == "ISLIKE")
                                        {
                                            // LIKE is loose. Null matches string.Empty, compared
                                            // by reference. Numbers are compared after Math.Round,
                                            // which rounds halves to even, so 2.4 LIKE 2 and 2.5
                                            // LIKE 2 are both true. Other values compare as
                                            // lower-cased text.
                                            if (left == null || right == null)
                                            {
                                                if ((left == (object)string.Empty && right == null) || (left == null && right == (object)string.Empty)) { return true; }
                                                return left == right;
                                            }
                                            else
                                            {
                                                if (ObjectIsNumber(left) && ObjectIsNumber(right))
                                                {
                                                    return Math.Round(double.Parse(left.ToString())) == Math.Round(double.Parse(right.ToString()));
                                                }
                                                else { 
                                                    return left.ToString().ToLower() == right.ToString().ToLower(); }
                                            }
                                        }
                                        else if (comp == "!~" || comp == "UNLIKE" || comp == "NOTLIKE")
                                        {
                                            if (left == null || right == null)
                                            {
                                                if ((left == (object)string.Empty && right == null) || (left == null && right == (object)string.Empty)) { return false; }
                                                return left != right;
                                            }
                                            else
                                            {
                                                if (left is int || left is float || left is double || left is byte || left is long || left is decimal)
                                                {
                                                    if (right is int || right is float || right is double || right is byte || right is long || right is decimal)
                                                    {
                                                        return !(Math.Round(double.Parse(left.ToString())) == Math.Round(double.Parse(right.ToString())));
                                                    }
                                                }
                                                return !(left.ToString().ToLower() == right.ToString().ToLower());
                                            }
                                        }
                               
                                        else if (comp == "MATCHES" || comp =="!MATCHES")
                                        {
                                            // MATCHES treats null as empty text and takes the *
                                            // pattern from whichever side has one, the right side
                                            // first. "report.txt" MATCHES "*.txt" is true; without
                                            // any * the two sides are compared without case.
                                            // !MATCHES negates the result.
                                            if (left == null) { left = ""; }
                                            if (right == null) { right = ""; }

                                            string l = left.ToString();
                                            string r = right.ToString();
                                            bool IsIt = false;
                                            //support the first one having a wild card to resolve the name
                                            if (r.Contains("*"))
                                            {
                                                IsIt = wildcard(l, r);
                                            }
                                            else if (l.Contains("*"))
                                            {
                                                IsIt = wildcard(r, l);
                                            }
                                            else
                                            {
                                                IsIt = (l.ToLower() == r.ToLower());
                                            }

                                            if (comp.StartsWith("!")) { IsIt = !IsIt; }
                                            return IsIt;
                                        }
                                        else if (comp == ">" || comp == "<" || comp == ">=" || comp == "<=")
                                        {
                                            //objects need to implement iComparable or better yet.. >, <, >= and <= operators.
                                            if (left.GetType() == typeof(Int32) || left.GetType() == typeof(Int64) || left.GetType() == typeof(Double) || left.GetType() == typeof(Single) || left.GetType() == typeof(decimal) || left.GetType() == typeof(byte))
                                            {
                                                // Relational comparisons between built-in numeric
                                                // types go through double; anything else calls the
                                                // left type's op_GreaterThan and related operator
                                                // methods by reflection.
                                                if (right.GetType() == typeof(Int32) || right.GetType() == typeof(Int64) || right.GetType() == typeof(Double) || right.GetType() == typeof(Single) || right.GetType() == typeof(decimal) || right.GetType() == typeof(byte))
                                                {
                                                    double lv = double.Parse(left.ToString());
                                                    double rv = double.Parse(right.ToString());
                                                    if (comp == ">") { return lv > rv; }
                                                    else if (comp == "<") { return lv < rv; }
                                                    else if (comp == ">=") { return lv >= rv; }
                                                    else if (comp == "<=") { return lv <= rv; }
                                                }
                                            }

                                            //custom > less than implementation variables, have implemented operatator... might not get compiled down to generic msil?
                                            if (comp == ">") { return (bool)(new Reflected(left.GetType()).Execute("op_GreaterThan", left, right)); }
                                            else if (comp == "<") { return (bool)(new Reflected(left.GetType()).Execute("op_LessThan", left, right)); }
                                            else if (comp == ">=") { return (bool)(new Reflected(left.GetType()).Execute("op_GreaterThanOrEqual", left, right)); }
                                            else if (comp == "<=") { return (bool)(new Reflected(left.GetType()).Execute("op_LessThanOrEqual", left, right)); }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //last resort in case we are just dealing with a boolean object..

            object o = InterpretValue(scriptSegment);
            // The last resort: the whole text must evaluate to a bool, as a flag variable or
            // x.IsEmpty does; any other value raises InvalidCastException.
            if (o is bool) { return (bool)o; }
            else { throw new InvalidCastException("An if statement must be evaluatable to a boolean value, but a '" + o.GetType().ToString() + "' was found instead, which cannot be interpretted as a conditional"); }
        }

        private static bool ObjectIsNumber(object val)
        {
            // The types that the == and LIKE comparisons treat as numbers.
            return (val is int || val is float || val is double || val is byte || val is long || val is decimal || val is Int16);
        }

        /// <summary>
        /// Matches * patterns without regard to case. The first piece must be a prefix, the last
        /// piece a suffix, and all pieces must appear in order. For text SYS_Temp1 and pattern
        /// sys_*1, the pieces sys_ and 1 are prefix and suffix, so the match holds; * alone matches
        /// anything, including empty text.
        /// </summary>
        public static bool wildcard(string text, string pattern)
        {
            if (pattern == "*") { return true; }

            string inp = text.ToLower();

            string[] parts = pattern.ToLower().Split(new char[] { '*' });

            if (parts[0].Length > 0)
            {
                if (!inp.StartsWith(parts[0])) { return false; }
            }
            if (parts[parts.Length - 1].Length > 0)
            {
                if (!inp.EndsWith(parts[parts.Length - 1])) { return false; }
            }

            // Each piece is searched for from where the previous piece ended, which keeps the
            // pieces in order.
            int idx = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                {
                    idx = inp.IndexOf(parts[i], idx);
                    if (idx == -1) { return false; }
                    idx += parts[i].Length;
                }
            }

            return true;
        }

        public Type FindObjectType(string name)
        {
            return FindObjectType(name, false);
        }

        /// <summary>
        /// Locates a class type with the specified name;  It first searches imported libraries, then system namespaces loaded in the current app domain.
        /// </summary>
        /// <param name="name">e.g. WinForm or System::Windows::Form</param>
        public Type FindObjectType(string name, bool ThrowException)
        {
            // Script resolves to the nested helper class directly. Its namespace is on the default
            // ban list, so sending it through the check below would refuse it.
            if (name == "Script")
            {
                return typeof(Script);
            }
            // :: separators are rewritten to dots before the lookup, so
            // System::Text::StringBuilder and System.Text.StringBuilder name the same type.
            Type t = Reflector.FindObjectType(name.Replace("::", "."));
            if (t != null)
            {
                // The ban is checked against the resolved full name, so a short name found through
                // an imported namespace is still refused when its type is banned.
                if (IsBanned(t.ToString())) { throw new AccessViolationException("The class of type '" + t.ToString() + "' is not permitted for use within scripts!"); }
            }

            if (t == null)
            {
                // Without ThrowException, a missing type gives null, which callers use to fall
                // back to other readings of a name.
                if (ThrowException) { throw new System.TypeLoadException("Unable to resolve Type \"" + name + "\""); }
            }

            return t;
        }

        public static string TypeToString(Type t)
        {
            return TypeToString(t, false);
        }

        /// <summary>
        /// Renders a type as script-style text: C# keywords for common primitives, int[,] for a
        /// two-dimensional int array, and Dictionary&lt;string,int&gt; for a generic. With
        /// IncludeNamespace, non-generic types are written with :: separators, as in
        /// System::Text::StringBuilder; a generic keeps its short name while its arguments are
        /// written in full, and array elements always use the short form.
        /// </summary>
        public static string TypeToString(Type t, bool IncludeNamespace)
        {
            if (t == null) { return "null"; }

            //special c-like qualifier names
            if (t == typeof(string)) { return "string"; }
            if (t == typeof(int)) { return "int"; }
            if (t == typeof(char)) { return "char"; }
            if (t == typeof(long)) { return "long"; }
            if (t == typeof(double)) { return "double"; }
            if (t == typeof(float)) { return "float"; }
            if (t == typeof(decimal)) { return "decimal"; }
            if (t == typeof(bool)) { return "bool"; }
            if (t == typeof(byte)) { return "byte"; }
            if (t == typeof(object)) { return "object"; }

            string bn = t.Name;
            if (IncludeNamespace && !t.IsGenericType && t.AssemblyQualifiedName != null)
            {
                bn = t.AssemblyQualifiedName.Replace(".", "::");
                if (bn.Contains(",")) { bn = bn.Substring(0, bn.IndexOf(",")); }
            }
            if (t.IsArray)
            {
                bn = Interpretor.TypeToString(t.GetElementType()) + "[";
                for (int i = 1; i < t.GetArrayRank(); i++)
                {
                    bn += ",";
                }
                bn += "]";
            }

            if (t.IsGenericType)
            {
                bn = bn.Split(new char[] { '`' })[0];
                bn += "<";
                foreach (Type tt in t.GetGenericArguments())
                {
                    bn += Interpretor.TypeToString(tt, IncludeNamespace) + ",";
                }
                bn = bn.Substring(0, bn.Length - 1) + ">";
            }

            return bn;
        }

        /// <summary>
        /// Sets up a new variable.  No type logic or casting is handled here.
        /// </summary>
        public void SetVariable(string varname, object varvalue)
        {
            // Stores the value without checking ProtectedVariables; the script statements that
            // assign check that themselves.
            Variables[varname] = new Reflected(varvalue);
        }

        /// <summary>
        /// Sets up a new variable.  No type logic or casting is handled here.
        /// </summary>
        public void SetVariable(string varname, object varvalue, bool protect)
        {
            // With protect, later script assignments to the name throw and deletions pass over it.
            // The value is stored even if the name was already protected.
            Variables[varname] = new Reflected(varvalue);
            if (protect)
            {
                if (!(ProtectedVariables.Contains(varname)))
                {
                    ProtectedVariables.Add(varname);
                }
            }
        }

        /// <summary>
        /// Return the value of the specified variable name.
        /// </summary>
        public object GetVariable(string varname)
        {
            return Variables[varname].WrappedObject;
        }

        public void Import(string _namespace)
        {
            // Adds without the AllowImports, ban-list and duplicate checks that the import
            // statement applies.
            Reflector.AdditionalNamespacesToSearch.Add(_namespace);
        }

        /// <summary>
        /// Returns the index of the ) matching the ( at startBrace, counting nested brackets
        /// outside double quotes: in Foo(Bar(1)) with startBrace 3 it returns 10. When there is no
        /// match, it returns startBrace + 1.
        /// </summary>
        public int FindEndBrace(string scriptSegment, int startBrace)
        {
            int endBrace = startBrace + 1;
            bool inquotes = false;
            int cbrace = 0;
            for (int i = endBrace; i < scriptSegment.Length; i++)
            {
                string ch = scriptSegment.Substring(i - 1, 2);

                //check not a literal quote mark..
                if (ch.Substring(1, 1) == "\"")
                {
                    // A quote toggles the quoted state unless it follows a single backslash; after
                    // two backslashes it toggles, because the backslash itself was escaped.
                    if (ch != "\\\"" || ((i - 1) > 0 && scriptSegment.Substring(i - 2, 3) == "\\\\\""))
                    {
                        inquotes = !inquotes; continue;
                    }
                }
                if (!inquotes)
                {
                    if (ch.Substring(1, 1) == "(")
                    {
                        cbrace++;
                    }
                    else if (!inquotes && ch.Substring(1, 1) == ")")
                    {
                        cbrace--;
                        if (cbrace == -1)
                        {
                            //this is the matching endbrace
                            endBrace = i;
                            break;
                        }
                    }
                }
            }
            return endBrace;
        }

        /// <summary>
        /// Starts from the end of a script chunk and works backwards to find an array index as could be denoted by for example 
        /// Header[code] or RandomNumberArray[code++, code2--]. Scanning backwards avoids the issue of resolving any chaining lying on the right, we don't want that.
        /// </summary>
        public FindArrayPartResults FindArrayPart(string scriptSegment)
        {
            // Scans backwards from the character before the final ], splitting the index list at
            // commas outside round brackets until the opening [ is reached. grid[i,j] gives the
            // left part grid and the indices i and j, while m[Max(1,2)] gives the single index
            // Max(1,2).
            bool inQuotes = false;
            int ParenthesisStack = 0;
            int endIdx = scriptSegment.Length - 2;
            string scriptSegmentLeft = "";
            List<string> ArrayElements = new List<string>();
            for (int i = endIdx; i > -1; i--)
            {
                char c = scriptSegment[i];

                if (c == '"')
                {
                    if (i == 0 || scriptSegment[i - 1] != '\\')
                    {
                        inQuotes = !inQuotes;
                        continue;
                    }
                }

                if (c == ')') { ParenthesisStack++; continue; }
                if (c == '(') { ParenthesisStack--; continue; }

                if (ParenthesisStack == 0)
                {
                    if (c == '[')
                    {
                        //begin chunk
                        ArrayElements.Insert(0, scriptSegment.Substring(i + 1, endIdx - i));
                        scriptSegmentLeft = scriptSegment.Substring(0, i);
                        break;
                    }
                    else if (c == ',')
                    {
                        ArrayElements.Insert(0, scriptSegment.Substring(i + 1, endIdx - i));
                        endIdx = i - 1;
                    }
                }

            }
            return new FindArrayPartResults() { scriptLeft = scriptSegmentLeft.Trim(), ArrayDimensions = ArrayElements.ToArray() };
        }

        /// <summary>
        /// Result of ValidateVariableName: whether the name is acceptable and, when it is not, the
        /// reason.
        /// </summary>
        public struct VariableValidation
        {
            public bool OK;
            public string Reason;

            public VariableValidation(bool ok, string reason)
            {
                this.OK = ok;
                this.Reason = reason;
            }
        }

        /// <summary>
        /// Stops at the first invalid name and returns its reason; an empty array counts as valid.
        /// </summary>
        public VariableValidation ValidateVariableName(string[] variables)
        {
            foreach (string v in variables)
            {
                VariableValidation vv = ValidateVariableName(v);
                if (!vv.OK) { return vv; }
            }
            return new VariableValidation(true, "");
        }

        /// <summary>
        /// A valid name is non-empty, starts with a letter or an underscore, and holds only
        /// letters, digits and underscores. It must also name no type that FindObjectType can find
        /// and must not be one of the listed keywords, which match case-sensitively, so New passes.
        /// A banned type name throws from FindObjectType instead of returning a reason.
        /// </summary>
        public VariableValidation ValidateVariableName(string variable)
        {
            if (variable == null || variable.Length == 0)
            {
                return new VariableValidation(false, "Blank Variable name is invalid, variables must have a name!");
            }

            if (char.IsDigit(variable[0]))
            {
                return new VariableValidation(false, "Variable name \"" + variable + "\" is invalid, variables cannot begin with a number");
            }

            foreach (char chr in variable)
            {
                if (chr != '_' && !Char.IsLetterOrDigit(chr))
                {
                    return new VariableValidation(false, "Character \"" + chr + "\" is invalid, variables must contain only letters, numbers, and the underscore symbol");
                }
            }

            //also validate that this isn't conflicting with the name of an object type that can be resolved, otherwise they may fail to use a namespace
            Type t = FindObjectType(variable);
            if (t != null)
            {
                return new VariableValidation(false, "Variable name \"" + variable + "\" cannot be used because it conflicts with a known object type (this name is already used)");
            }

            var re = new string[] { "new", "dim", "var", "delete", "if", "else", "using", "with", "and", "or", "not", "is", "isnot", "orelse", "like", "unlike" };
            if (Array.IndexOf(re, variable) > -1)
            {
                return new VariableValidation(false, "Variable name \"" + variable + "\" is invalid because that is a keyword used by the interpretter");
            }

            return new VariableValidation(true, "");
        }

        /// <summary>
        /// Helpers that scripts can call, such as Script.Sleep(500), Script.If(...) and
        /// Script.Exit(); FindObjectType hands this class out for the name Script.
        /// </summary>
        public static class Script
        {
            public static void Sleep()
            {
                // Without an argument, the pause is one second.
                System.Threading.Thread.Sleep(1000);
            }

            public static void Sleep(int msec)
            {
                System.Threading.Thread.Sleep(msec);
            }

            public static void DoEvents()
            {
                Application.DoEvents();
            }

            public static void Exit()
            {
                // Sets the shared ScriptEventManager flag that loop replay checks, so running
                // loops stop after their current line. Interpret itself does not check the flag,
                // so lines outside a loop replay still run.
                ScriptEventManager.IsExiting = true;
            }

            /// <summary>
            /// Both results have already been evaluated when If is called; it only picks one of
            /// them.
            /// </summary>
            public static object If(bool Condition, object TrueResult, object FalseResult)
            {
                if (Condition) { return TrueResult; }
                return FalseResult;
            }

            public static object Cast(string ToType, object obj)
            {
                // Resolves the type name, with :: allowed, and converts through Reflector.Cast, as
                // in Script.Cast("System.Int32", x).
                Type totype = Reflector.FindObjectType(ToType.Replace("::", "."));
                return Reflector.Cast(obj, totype);
            }
        }
        public static string ExceptionToString(Exception ex)
        {
            // Joins the message, the LINE# tag added by Interpret, the stack trace and the first
            // inner exception, separated by blank lines.
            return ex.Message + "\r\n\r\n" + (ex.Data.Contains("script") ? ex.Data["script"] + "\r\n\r\n" : "") + ex.StackTrace + (ex.InnerException != null ? "\r\n\r\n" + ex.InnerException.Message + "\r\n\r\n" + ex.InnerException.StackTrace : "");
        }
    }
}

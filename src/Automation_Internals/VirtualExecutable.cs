/*
 * Loads a script, its embedded resources, app settings and referenced assemblies into a fresh
 * interpreter wrapped by a ScriptEventManager, and then runs the script's "main" event. The script
 * comes either from a Package object or from a block appended to the end of an executable file.
 * Each instance that finishes Init sets itself as the static Instance and takes an entry in a
 * static pool under an increasing ID. It is also exposed to scripts as the protected App variable
 * through VirtualAppProxy. RunSub raises a named event in the shared interpreter or in a throwaway
 * isolated one, ReturnSub and GetReturnValue pass named results back per thread, and Dispose
 * clears variables and events and removes the pool entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Automation;
using System.Net.Mail;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Net.Security;
using Drabevan.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.DirectoryServices;

namespace Automation_Internals
{
    [Serializable]
    public class VirtualExecutable : IDisposable
    {
        /// <summary>
        /// Maps InstanceID to its instance; it is read and written only inside lock(poolLock), in
        /// GetInstance, Register and Dispose.
        /// </summary>
        private static Dictionary<int,VirtualExecutable> InstancePool = new Dictionary<int,VirtualExecutable>();
        private static readonly object poolLock = new object();
        /// <summary>
        /// Read and incremented under poolLock in Register, so IDs start at 0 and each registration
        /// takes the next value; removal in Dispose does not hand an ID back.
        /// </summary>
        private static int NextInstanceID = 0;
        static public int ServiceRuns { get; set; }
        /// <summary>
        /// Holds the most recently registered instance, or the instance built by the debug
        /// constructor; GetInstance falls back to it.
        /// </summary>
        static public VirtualExecutable Instance { get; set; }

        public int InstanceID { get; set; }

        /// <summary>
        /// For example, GetInstance(7) returns pool entry 7 if it exists, otherwise whatever
        /// Instance holds, which is null if no instance has been constructed yet.
        /// </summary>
        public static VirtualExecutable GetInstance(int ID) {
            lock (poolLock)
            {
                if (InstancePool.ContainsKey(ID))
                    return InstancePool[ID];
                else
                    return Instance;
            }
        }

        public bool IsService { get; set; }
        public bool CatchExceptionsToEvent { get; set; }
        public delegate void ScriptExceptionDelegate(object sender, Exception exception);
        public event ScriptExceptionDelegate ScriptExceptionThrown = null;

        private Interpretor WeeScript;
        private ScriptEventManager Script;
        private List<Interpretor> IsolatedInterpreters = new List<Interpretor>();
        private EmbeddedResource[] resources = null;
        public WeeAppInfo AppInfo = new WeeAppInfo();
        private List<string> ReturnParamNames = new List<string>();
        private List<object> ReturnParamValues = new List<object>();
        private object subLock = new object();

        /// <summary>
        /// Reads only the main ScriptEventManager's flag but writes to it and to every isolated
        /// interpreter currently running, so a stop request also reaches subs started by RunSub
        /// with Isolated set; an error on one interpreter is swallowed so the loop goes on to the
        /// rest.
        /// </summary>
        public bool IsExiting {
            get { return Script.isExiting; }
            set {
                Script.isExiting = value;
                foreach (Interpretor inter in IsolatedInterpreters)
                {
                    try{
                        inter.IsExiting = value;
                    }catch{}
                }
            }
        }

        #region constructor overloads
        public VirtualExecutable(string[] args)
        {
            Init(args, false, null);
        }

        public VirtualExecutable(string[] args, bool DoEvents)
        {
            // AppInfo here is still the default object from the field initializer, because Init
            // has not yet read the script's own settings.
            Init(args, DoEvents && AppInfo.DoEvents, null);
        }

        public VirtualExecutable(string[] args, bool DoEvents, string ExternalExe, out Interpretor Executor)
        {
            Init(args, DoEvents && AppInfo.DoEvents, ExternalExe);
            // Hands back the interpreter Init created; since this Init path shows a message box
            // instead of throwing, it can still be null if Init failed before creating it.
            Executor = this.WeeScript;
        }

        public VirtualExecutable(Package package, string workingFolder, bool EventPump)
        {
            Init(package, workingFolder, EventPump);
        }
        
        public VirtualExecutable(Package package, string workingFolder)
        {
            Init(package, workingFolder, false);
        }

        public VirtualExecutable(Package package)
        {
            Init(package, null, false);
        }

        /// <summary>
        /// Leaves the interpreter and script unset; LoadPackage must run before Execute, RunSub or
        /// IsExiting are used.
        /// </summary>
        public VirtualExecutable()
        {
        }

        // this contructor is to be used by the scripteditor, while debugging only
        public VirtualExecutable(Interpretor SpecialDebugOnlyModeDoNotUse, string script)
        {
            // Uses the caller's interpreter as given, with no standard imports, bans or Register
            // call, so this instance becomes Instance but gets no pool entry and no App variable.
            this.WeeScript = SpecialDebugOnlyModeDoNotUse;
            this.Script = new ScriptEventManager(this.WeeScript);
            this.Script.Load(script, false);
            VirtualExecutable.Instance = this;
        }
        #endregion

        public void LoadPackage(Package package, string workingFolder, bool EventPump)
        {
            Init(package, workingFolder, EventPump);
        }

        private void Init(Package package, string workingFolder, bool EventPump)
        {
            try
            {
                // SetCurrentDirectory is process-wide, so relative paths in every running script
                // resolve against this folder; null keeps the current directory.
                if (workingFolder != null)
                    Directory.SetCurrentDirectory(workingFolder);
                _create_Interpretor();
                Script = new ScriptEventManager(WeeScript);
                Script.Load(package.Script, true);
                AppInfo = package.AppInfo;
                try
                {
                    // Failures while importing the package's referenced assemblies are ignored, so
                    // the package still loads without them.
                    LoadReferencedDLLs(package.referencedDLLs);
                }
                catch { }
                // Each resource read from the package bytes is instantiated into a script variable
                // named after the resource; RunSub later copies these variables into isolated
                // interpreters.
                MemoryStream ms = new MemoryStream(package.embeddedResourceData);
                resources = EmbeddedResource.FromExecutable(ms);
                ms.Close();
                ms.Dispose();
                foreach (EmbeddedResource r in resources)
                    Script.Interpretor.SetVariable(r.ResourceName, r.Instantiate());
                GC.Collect();
                Script.ThrowErrorOnNoEventFound = true;

                // The event pump runs if either the caller or the package's own settings ask for
                // it.
                WeeScript.DoEvents = EventPump || AppInfo.DoEvents;
                Register();
            }
            catch (Exception err)
            {
                // Any failure in the steps above is rewrapped as one exception carrying the
                // original exception's full text.
                throw new Exception("Not a Valid WeeScript Package\r\n\r\n" + err.ToString());
            }
        }


        /// <summary>
        /// Reads the script appended to exepath, which defaults to the running executable. Unlike
        /// the package path, failures are shown in a message box and the method returns normally,
        /// so the constructor does not throw.
        /// </summary>
        private void Init(string[] args, bool EventPump, string exepath)
        {
                try
                {
                    if (exepath == null)
                        exepath = Application.ExecutablePath;

                    // The working directory becomes the host application's folder, even when
                    // exepath names a different file.
                    Directory.SetCurrentDirectory(Application.StartupPath);
                    _create_Interpretor();
                    WeeScript.SetVariable("args", args, true);
                    Script    = new ScriptEventManager(WeeScript);
                    ReadScript(exepath, Script, out AppInfo);
                    Script.ThrowErrorOnNoEventFound = true;

                    WeeScript.DoEvents = EventPump || AppInfo.DoEvents;
                    Register();
                }
                catch (Exception err)
                {
                    MessageBox.Show("Not a Valid WeeScript Virtual Executable\r\n\r\n" + err.ToString());
                }
        }

        /// <summary>
        /// Needs WeeScript to exist already; it sets the static Instance, takes the next pool ID
        /// under the lock, and publishes this instance to scripts as the protected App variable.
        /// </summary>
        private void Register()
        {
            VirtualExecutable.Instance = this;
            lock (poolLock) { 
                this.InstanceID = NextInstanceID++;
                InstancePool.Add(this.InstanceID, this);
            }
            WeeScript.SetVariable("App", new VirtualAppProxy(this), true);
        }

        /// <summary>
        /// The main interpreter allows imports, bans Automation_Internals and removes System.IO
        /// from the banned list before the standard imports are done.
        /// </summary>
        private void _create_Interpretor() {
            WeeScript = new Interpretor();
            WeeScript.AllowImports = true;
            WeeScript.BannedNamespacesAndClasses.Add("Automation_Internals");

            WeeScript.BannedNamespacesAndClasses.Remove("System.IO");
            DoStandardImports();
        }


        /// <summary>
        /// Imports a fixed set of types through the static Reflector; it runs each time
        /// _create_Interpretor builds a main interpreter, while RunSub's isolated interpreters do
        /// not call it.
        /// </summary>
        public static void DoStandardImports() {
            Reflector.ImportType(typeof(InBuilt));
            Reflector.ImportType(typeof(ProcessStartInfo));
            Reflector.ImportType(typeof(InputBox));
            Reflector.ImportType(typeof(Automation.Controls.FileBox));
            Reflector.ImportType(typeof(Automation.Forms.ProgressForm));
            Reflector.ImportType(typeof(Automation.WebServer.WebConnection));
            Reflector.ImportType(typeof(MailMessage));
            Reflector.ImportType(typeof(WebRequest));
            Reflector.ImportType(typeof(File));
            Reflector.ImportType(typeof(System.Data.DataTable));
            Reflector.ImportType(typeof(System.Data.SqlClient.SqlConnection));
            Reflector.ImportType(typeof(System.Windows.Forms.FolderBrowserDialog));
            Reflector.ImportType(typeof(System.Drawing.Graphics));
            Reflector.ImportType(typeof(System.Collections.Specialized.NameValueCollection));

        }
        public void Execute()
        {
            try
            {
                // Setting the console title can throw when the process has no console, as in a
                // windowed host, so that failure is ignored.
                Console.Title = AppInfo.AppName;
            }
            catch { }
            try
            {
                Script.RaiseEvent("main");
            }
            catch(Exception err)
            {
                // When CatchExceptionsToEvent is set and a handler is attached, the error goes to
                // ScriptExceptionThrown and Execute carries on; otherwise it is rethrown with its
                // stack intact and the thread termination below is skipped.
                if (this.CatchExceptionsToEvent && this.ScriptExceptionThrown != null)
                {
                    this.ScriptExceptionThrown(this, err);
                }
                else
                {
                    throw;
                }
            }
            // Only non-service runs end leftover WeeThread threads after main returns; a service
            // instance leaves them to the caller.
            if (!IsService)
                WeeThread.TerminateAll(); // terminate any hanging threads
        }

        /// <summary>
        /// Runs Execute on a new foreground thread and returns it so the caller can Join; an
        /// exception that Execute rethrows goes unhandled on that thread.
        /// </summary>
        public Thread ExecuteAsync()
        {
            Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(Execute));
            thread.Start();											// call execute function
            return thread;
        }

        public delegate void RunSubDelegate(string Sub, object[] param, bool Isolated);
        /// <summary>
        /// Non-isolated calls raise the event in the shared interpreter, so they see and change its
        /// variables. Isolated calls build a fresh interpreter whose ban list is cleared to just
        /// Automation_Internals, give it the App proxy and the resource variables, load only that
        /// sub's code from Script.Events, and run it there.
        /// </summary>
        public void RunSub(string Sub, object[] param, bool Isolated)
        {
            if (!Isolated)
            {
                Script.RaiseEvent(Sub, param);
                return;
            }
            else
            {
                //create clean interpreter instance
                Interpretor TempScriptExecutor = new Interpretor();
                TempScriptExecutor.AllowImports = true;
                TempScriptExecutor.BannedNamespacesAndClasses.Clear();
                TempScriptExecutor.BannedNamespacesAndClasses.Add("Automation_Internals");
                TempScriptExecutor.SetVariable("App", new VirtualAppProxy(this), true);
                ScriptEventManager TempScript = new ScriptEventManager(TempScriptExecutor);
                TempScript.ThrowErrorOnNoEventFound = true;
                if (resources != null)
                {
                    foreach (EmbeddedResource r in resources)
                        TempScriptExecutor.SetVariable(r.ResourceName, WeeScript.GetVariable(r.ResourceName));
                }

                // Listed while it runs so that setting IsExiting can reach it, and removed in
                // finally even when the sub throws.
                IsolatedInterpreters.Add(TempScriptExecutor);
                try
                {
                    TempScript.Load(Script.Events[Sub]);
                    TempScript.RaiseEvent(Sub, param);
                }
                finally { IsolatedInterpreters.Remove(TempScriptExecutor); }
            }
        }

        /// <summary>
        /// Values are appended in pairs, so names and values stay index-aligned. Duplicate names
        /// are kept. Each name is kept under the thread that returns it, the one running the sub.
        /// </summary>
        public void ReturnSub(System.Collections.Generic.List<string> ParamNames, System.Collections.Generic.List<object> ParamValues) {
            lock (subLock) {
                // For example, a name "total" returned on managed thread 5 is stored as "5:total",
                // and GetReturnValue builds the same key from its own thread. Both lists must have
                // equal length, because pairs are matched only by position.
                ReturnParamNames.AddRange(ParamNames.ConvertAll(name => Thread.CurrentThread.ManagedThreadId + ":" + name));
                ReturnParamValues.AddRange(ParamValues);
            }
        }

        /// <summary>
        /// Each value can be read only once, on the thread that returned it. With duplicate names,
        /// the earliest value still held is returned first.
        /// </summary>
        public object GetReturnValue(string param) {
            lock (subLock) {
                // If thread 5 returned "x" twice, first as 1 and then as 2, IndexOf finds the
                // earlier key, so the first read gives 1 and the second gives 2.
                int index = ReturnParamNames.IndexOf(Thread.CurrentThread.ManagedThreadId + ":" + param);
                if (index == -1)
                    throw new ArgumentOutOfRangeException(
                        "No return value called \"" + param + "\" was parsed by the previously executed sub-routine, or it has already been retrieved");
                object ret = ReturnParamValues[index];
                // Both entries are removed at the same index under the lock so later pairs stay
                // aligned.
                ReturnParamNames.RemoveAt(index);
                ReturnParamValues.RemoveAt(index);
                return ret;
            }
        }

        /// <summary>
        /// Expects a trailer at the end of the file: a zero marker byte at length-5, followed by a
        /// 4-byte script length. For a 1000-byte file the marker is byte 995, the length is bytes
        /// 996-999, and a length of 200 puts the compressed block at bytes 795-994. Decompressed,
        /// that block holds the UTF-8 script, a zero byte, then optional resources, app info and
        /// the assembly list.
        /// </summary>
        private void ReadScript(string exepath, ScriptEventManager Script, out WeeAppInfo info) {
            info = new WeeAppInfo();
            try
            {
                Stream stream = new System.IO.FileStream(
                    exepath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read);

                byte[] buff = new byte[stream.Length]; // stream length is always bigger than data array
                byte[] len = new byte[4];			   // Header (4 bytes)
                byte[] script = null;
                int pos = buff.Length - 5;
                int length = 0;
                // read the size of the script = header

                stream.Read(buff, 0, buff.Length);
                stream.Close();

                System.Array.Copy(buff, pos + 1, len, 0, 4);
                // A non-zero marker means there is no appended script; the method returns with
                // info left at its default and nothing loaded.
                if (buff[pos] != 0)
                    return;
                length = BitConverter.ToInt32(len, 0);

                // read the script
                len = new byte[length];
                System.Array.Copy(buff, pos - length, len, 0, length);
                MemoryStream data = Zip.Decompress(len);
                len = data.ToArray();
                data.Close();
                data.Dispose();
                // seek the start of the script (its null terminated at the start)
                for (int i = 0; i < len.Length; i++)
                {
                    if (len[i] == 0)
                    {
                        script = new byte[i];
                        System.Array.Copy(len, script, script.Length);
                        byte[] temp = new byte[len.Length - i - 1];
                        // When the zero byte is the last byte, there is nothing after the script
                        // and this section is skipped.
                        if (temp.Length > 0) // if there is an embedded resource
                        {
                            try
                            {
                                System.Array.Copy(len, i + 1, temp, 0, temp.Length);
                                MemoryStream s = new MemoryStream(temp);
                                // Resources, app info and then the assembly list are read in turn
                                // from the same stream s, so this order must match the order they
                                // were written in.
                                resources = EmbeddedResource.FromExecutable(s);
                                info = WeeAppInfo.FromStream(s);
                                try
                                {
                                LoadReferencedDLLs((object[])Serializer.DeSerializeObject(s));
                                }
                                catch { }
                                s.Close();
                                s.Dispose();
                                temp = null;
                                foreach (EmbeddedResource r in resources)
                                    Script.Interpretor.SetVariable(r.ResourceName, r.Instantiate());

                            }
                            catch (Exception err)
                            {
                                // The error is shown but not rethrown, so the script still loads
                                // without the parts that failed.
                                InBuilt.DisplayError("Unable to load embedded resource\r\n\r\n" + err.ToString());
                            }
                        }
                        break;
                    }
                }
                string s_script = System.Text.Encoding.UTF8.GetString(script);
                len = null;
                buff = null;
                script = null;
                Script.Load(s_script, true);
                GC.Collect();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// libraries holds pairs, e.g. [dllA, importsA, dllB, importsB]: raw assembly bytes at even
        /// indexes and the list of imports for that assembly at the next index; an odd length
        /// throws at the last pair, and both callers ignore failures.
        /// </summary>
        private void LoadReferencedDLLs(object[] libraries)
        {
            for (int i = 0; i < libraries.Length; i += 2)
            {
                byte[] dll = (byte[])libraries[i];
                List<string> imports = (List<string>)libraries[i + 1];
                Reflector.ImportAssembly(System.Reflection.Assembly.Load(dll), imports);
            }
        }

        public void SetVariable(string varname, object varvalue, bool protect)
        {
            this.WeeScript.SetVariable(varname, varvalue, protect);
        }

        /// <summary>
        /// Clean up all needed resources.
        /// </summary>
        public void Dispose()
        {
            // Each step has its own try so that one failure, such as a null interpreter on an
            // instance that was never loaded, does not stop the others.
            try { WeeScript.DeleteAllVariables(); }
            catch { }
            try
            {
                Script.Events.Clear();
                resources = null;
            }
            catch { }
            // An instance that never registered holds no pool entry of its own to remove.
            try { lock (poolLock) { if (InstancePool.ContainsKey(this.InstanceID) && InstancePool[this.InstanceID] == this) InstancePool.Remove(this.InstanceID); } }
            catch { }
        }
    }
}

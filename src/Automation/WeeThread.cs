/*
 * Runs a named sub of a VirtualExecutable instance on a new thread and lets the caller wait for it
 * and read the sub's named return values. Construction starts the thread at once, but first blocks
 * while the shared static Threads list holds MaximumConcurrentThreads entries. The list is pruned
 * of stopped or aborted threads whenever threads are started, aborted or waited on. The usual
 * order is construct, then AwaitCompletion or poll IsFinished, then GetReturn. A separate static
 * key/value store and a file logger, both guarded by sharedLock, let threads share data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using Automation_Internals;

namespace Automation
{
    public class WeeThread : IDisposable
    {
        private Thread t;
        /// <summary>
        /// Return-value names asked for by the caller; outValues holds their values at the same
        /// indexes once they are read.
        /// </summary>
        private string[] outParams;
        private object[] outValues;
        private string method;
        /// <summary>
        /// The instance is looked up again by this ID on each use through the app property, instead
        /// of being held by reference.
        /// </summary>
        private int appID;
        /// <summary>
        /// Public and static, so a change affects every later constructor call on any thread.
        /// </summary>
        public static int MaximumConcurrentThreads = 32;

        public enum ThreadExceptionHandling : byte
        {
            Throw = 0,
            Ignore = 1,
            MessageBox = 2
        }

        /// <summary>
        /// Static and shared by all threads; as an enum field it starts at Throw (0) until set.
        /// </summary>
        public static ThreadExceptionHandling ExceptionHandling;

        public Thread GetUnderlyingThread()
        {
            return t;
        }

        /// <summary>
        /// A null App runs the sub on the current VirtualExecutable instance.
        /// </summary>
        public WeeThread(VirtualAppProxy App, string MethodName, object[] InputParam, string[] ReturnParamNames)
        {
            if (App == null)
                appID = VirtualExecutable.Instance.InstanceID;
            else
                appID = App.id;

            StartThread(MethodName, InputParam, ReturnParamNames);
        }

        public WeeThread(string MethodName, object[] InputParam, string[] ReturnParamNames)
        {
            appID = VirtualExecutable.Instance.InstanceID;
            
            StartThread(MethodName, InputParam, ReturnParamNames);
        }

        private void StartThread(string MethodName, object[] InputParam, string[] ReturnParamNames)
        {
            // Blocks the caller, polling every 50 ms, until a tracked thread finishes or is
            // aborted. The list is shared by every thread, so each use of it holds its lock.
            while (Threads.Count >= MaximumConcurrentThreads)
            {
                TrackThreads();
                Thread.Sleep(50);
            }

            this.method = MethodName;
            outParams = ReturnParamNames;
            this.t = new Thread(new ParameterizedThreadStart(Execute));
            // The name and the inputs travel as a two-element array that Execute unpacks.
            this.t.Start(new object[] { MethodName, InputParam });
            Thread.Sleep(10);

            // The prune after the add may already remove this thread if its sub finished within
            // the 10 ms pause.
            lock (Threads) Threads.Add(this);
            TrackThreads();
        }

        private static List<WeeThread> Threads = new List<WeeThread>();

        /// <summary>
        /// Removing inside foreach invalidates the enumerator, so each removal breaks out and the
        /// scan restarts; the loop ends after a full pass that removes nothing. Reading IsFinished
        /// here also stores the return values of stopped threads.
        /// </summary>
        private static void TrackThreads()
        {
            bool found = true;
            lock (Threads) while (found)
            {
                found = false;
                foreach (WeeThread w in Threads)
                {
                    if (w.IsFinished || w.WasAborted)
                    {
                        Threads.Remove(w);
                        found = true;
                        break;
                    }
                }
            }
        }

        public static void TerminateAll()
        {
            WeeThread[] all;
            // A snapshot lets Abort run outside the lock; an exception from one thread's Abort is
            // swallowed and the rest are still aborted.
            lock (Threads) all = Threads.ToArray();
            foreach (WeeThread w in all)
            {
                try
                {
                    if (!w.WasAborted && !w.IsFinished)
                    {
                        w.Abort();
                    }
                }
                catch
                {
                }
            }
            // A thread still unwinding after Abort is neither Stopped nor Aborted yet, so it stays
            // listed until a later prune.
            TrackThreads();
        }

        public static void WaitForAllThreadsToFinish()
        {
            WaitForAllThreadsToFinish(false);
        }

        public static void WaitForAllThreadsToFinish(bool DoEvents)
        {
            WaitForAllThreadsToFinish(-1, DoEvents);
        }

        /// <summary>
        /// A Timeout of -1 waits without limit; any other value gives up quietly at the deadline,
        /// so 2000 stops polling after about 2 s even with threads still listed. DoEvents pumps the
        /// UI message queue between 5 ms polls so a caller on the UI thread keeps responding.
        /// </summary>
        public static void WaitForAllThreadsToFinish(int Timeout, bool DoEvents)
        {
            DateTime dt = DateTime.Now.AddMilliseconds(Timeout);
            while (Threads.Count > 0 && ((DateTime.Now < dt) || Timeout == -1))
            {
                TrackThreads();
                System.Threading.Thread.Sleep(5);
                if (DoEvents)
                    System.Windows.Forms.Application.DoEvents();
            }
        }

        private void Execute(object param)
        {
            try
            {
                // The sub always runs with Isolated set to true, and its return values are read
                // right after it returns, on the sub's own thread.
                app.RunSub((string)((object[])param)[0], (object[])((object[])param)[1], true);
                RetrieveValues();
            }
            catch (Exception E)
            {
                // Ignore has no case, so the exception is swallowed. Throw rethrows it out of the
                // thread procedure, where nothing here catches it. MessageBox shows the message
                // and then the full exception text.
                switch (ExceptionHandling)
                {
                    case ThreadExceptionHandling.Throw:
                        throw;
                    case ThreadExceptionHandling.MessageBox:
                        string msg = E.Message;
                        InBuilt.DisplayError("Excepton on Thread (\"" + method + "\"):\r\n\r\n" + msg);
                        InBuilt.DisplayError("Excepton on Thread (\"" + method + "\"):\r\n\r\n" + E.ToString());
                        break;
                }
            }
        }

        public void Dispose()
        {
            // A disposed thread has no state left to track.
            lock (Threads) Threads.Remove(this);
            outParams = null;
            outValues = null;
            // With t cleared, IsFinished, WasAborted, Priority, Abort and AwaitCompletion can no
            // longer be used.
            t = null;
        }

        /// <summary>
        /// One store holds every value type under string keys, so a key written as an int and read
        /// as a string fails the cast.
        /// </summary>
        private static Dictionary<string, object> thread_objects = new Dictionary<string, object>();
        private static object sharedLock = new object();

        //Get Shared Variables
        public static void Write_ThreadSafe_String(string Key, string Value)
        {
            // Writes add the key or overwrite it, so the last writer wins.
            lock (sharedLock)
            {
                if (thread_objects.ContainsKey(Key))
                    thread_objects[Key] = Value;
                else
                    thread_objects.Add(Key, Value);
            }
        }

        public static void Write_ThreadSafe_Integer(string Key, int Value)
        {
            lock (sharedLock)
            {
                if (thread_objects.ContainsKey(Key))
                    thread_objects[Key] =Value;
                else
                    thread_objects.Add(Key, Value);
            }
        }

        public static void Write_ThreadSafe_Variable(string Key, object Value)
        {
            lock (sharedLock)
            {
                if (thread_objects.ContainsKey(Key))
                    thread_objects[Key] =Value;
                else
                    thread_objects.Add(Key, Value);
            }
        }

        public static string Read_ThreadSafe_String(string Key)
        {
            lock (sharedLock)
            {
                if (thread_objects.ContainsKey(Key))
                    return (string)thread_objects[Key];
                else
                    return String.Empty;
            }
        }

        public static int Read_ThreadSafe_Integer(string Key)
        {
            lock (sharedLock)
            {
                // A missing key reads as 0; the unboxing cast throws if the key holds anything
                // other than a boxed int.
                if (thread_objects.ContainsKey(Key))
                    return (int)thread_objects[Key];
                else
                    return 0;
            }
        }

        public static object Read_ThreadSafe_Variable(string Key)
        {
            lock (sharedLock)
            {
                // Null stands both for a missing key and for a stored null.
                if (thread_objects.ContainsKey(Key))
                    return thread_objects[Key];
                else
                    return null;
            }
        }

        /// <summary>
        /// Opens the file in append mode, writes and closes it on every call, all under sharedLock
        /// so messages from different threads never interleave. It shares that lock with the
        /// variable store, so a slow write also delays reads and writes of shared variables.
        /// </summary>
        public static void ThreadSafe_LogToFile(InMemoryFile LogFile, string Message, bool newline)
        {
            lock (sharedLock)
            {
                var file = new System.IO.StreamWriter(LogFile.Filename, true);

                if (newline)
                    file.WriteLine(Message);
                else
                    file.Write(Message);
                file.Close();
            }
        }

        /// <summary>
        /// Output values are read only once, and only when return names were given: on the thread
        /// itself as soon as its sub returns them, as they are kept for the thread that returned them.
        /// </summary>
        private void RetrieveValues()
        {
            // A thread disposed while it ran has no names left, and no thread to ask.
            if (outValues == null && outParams != null && (Thread.CurrentThread == this.t || this.t.ThreadState == System.Threading.ThreadState.Stopped))
            {
                // With names {"total", "count"}, outValues[0] comes from "total" and outValues[1]
                // from "count".
                outValues = new object[outParams.Length];
                for (int a = 0; a < outParams.Length; a++)
                {
                    outValues[a] = app.GetReturnValue(outParams[a]);
                }
            }
        }

        /// <summary>
        /// The name must match exactly, case included. An unknown name throws
        /// MissingFieldException, and a thread that is still running throws
        /// InvalidOperationException.
        /// </summary>
        public object GetReturn(string name)
        {
            if (IsFinished)
            {
                int index = Array.IndexOf(outParams, name);
                if (index == -1)
                    throw new MissingFieldException("Output field \"" + name + "\" doesn't exist");
                return outValues[index];
            }
            else
                throw new InvalidOperationException("You must wait for the thread to finish before retrieving its output parameters");
        }

        public bool IsFinished
        {
            get
            {
                // Only the Stopped state counts; the first time it is seen, the return values are
                // read if they have not been already.
                bool result = t.ThreadState == System.Threading.ThreadState.Stopped;
                if (result)
                    RetrieveValues();
                return result;
            }
        }

        public bool WasAborted
        {
            get
            {
                return t.ThreadState == System.Threading.ThreadState.Aborted;
            }
        }

        public ThreadPriority Priority
        {
            get
            {
                return t.Priority;
            }
            set
            {
                t.Priority = value;
            }
        }

        public string SubRoutine
        {
            get
            {
                return method;
            }
        }

        public void Abort()
        {
            // A finished thread is left alone; otherwise an abort is requested and the thread ends
            // later.
            if (!IsFinished)
                t.Abort();
        }

        public void AwaitCompletion()
        {
            AwaitCompletion(-1, false);
        }

        public void AwaitCompletion(bool DoEvents)
        {
            AwaitCompletion(-1, DoEvents);
        }

        /// <summary>
        /// Timeout -1 means no limit on both paths, since Join treats -1 as infinite. With DoEvents
        /// the method polls every 1 ms while pumping UI messages instead of blocking in Join.
        /// </summary>
        public void AwaitCompletion(int Timeout, bool DoEvents)
        {
            if (DoEvents)
            {
                DateTime dt = DateTime.Now.AddMilliseconds(Timeout);
                while ((DateTime.Now < dt || Timeout == -1) && !IsFinished)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(1);
                }
            }
            else
            {
                if (!IsFinished)
                    t.Join(Timeout);
            }

            // After a timeout the thread may still be running; then nothing is read and GetReturn
            // keeps throwing.
            RetrieveValues();
        }

        private VirtualExecutable app
        {
            get
            {
                return VirtualExecutable.GetInstance(appID);
            }
        }
    }
}

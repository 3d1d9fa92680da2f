/*
 * Passes each call through to one wrapped VirtualExecutable; WeeThread uses id to find that same
 * instance again by its InstanceID.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Automation_Internals
{
    public class VirtualAppProxy
    {
        protected VirtualExecutable exe;

        public VirtualAppProxy(VirtualExecutable app)
        {
            this.exe = app;
        }

        public int id
        { get { return exe.InstanceID; } }

        public void RunSub(string Sub, object[] param, bool Isolated)
        {
            exe.RunSub(Sub, param, Isolated);
        }

        public void ReturnSub(List<string> ParamNames, List<object> ParamValues)
        {
            exe.ReturnSub(ParamNames, ParamValues);
        }

        public object GetReturnValue(string param)
        {
            return exe.GetReturnValue(param);
        }

        /// <summary>
        /// Only sets the instance's IsExiting flag; stopping is left to whatever code reads it.
        /// </summary>
        public void Exit()
        {
            exe.IsExiting = true;
        }

        public bool IsExiting
        {
            get
            {
                return exe.IsExiting;
            }
        }
    }
}

using System;
using System.Windows.Forms;
using TDLoc.Mgr;

namespace TDLoc
{
    static class Program
    {
        /// <summary>
        /// Keep-alive mode (the default, /keep) tracks the position until told to quit; /normal,
        /// /pp and /forcepp open the location tool window; /quit and /reload signal the running
        /// instance.
        /// </summary>
        [STAThread]
        static int Main()
        {
            CTDLocMgr clsMgr = new CTDLocMgr();

            if (!clsMgr.CheckCommandline()) return 2;
            if (clsMgr.IsRequestQuit()) return clsMgr.SetSignal_Quit() ? 0 : 1;
            if (clsMgr.IsReloadSetting()) return clsMgr.SetSignal_Reload() ? 0 : 1;
            if (clsMgr.CheckDuplicateProcess()) return 0;
            if (clsMgr.IsKeepAliveMode()) return clsMgr.DoAction2();

            Application.Run(new Form1());
            return 0;
        }
    }
}

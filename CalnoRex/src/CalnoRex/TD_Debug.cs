/*
 * Writes tab-separated log lines to one append-only file, filtered by a process-wide level.
 * ConfigOutputFile must run first, because every line goes through WriteL and WriteL drops lines
 * while no path is set. The WriteLine overloads and EnterLog/LeaveLog read the caller's source
 * file, line and method from the stack, build a line and pass it to WriteL. WriteL serialises
 * appends behind one lock. All state is static and shared by every thread, and file errors are
 * swallowed.
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace CalnoRex
{
    static class TD_Debug
    {
        /// <summary>
        /// Ordered by verbosity. A message is written when its level is at or below SettingLevel,
        /// so info (4) passes under debug (5) but not under warning (3).
        /// </summary>
        public enum LEVEL
        {
            nothing = 0,
            critical = 1,
            error = 2,
            warning = 3,
            info = 4,
            debug = 5,
            all = 6,
        }

        /// <summary>
        /// Defaults to error, so only critical and error messages are logged until a setter changes
        /// it.
        /// </summary>
        private static LEVEL SettingLevel = LEVEL.error;
        /// <summary>
        /// When false, only Path.GetFileName of the caller's source path is logged.
        /// </summary>
        public static bool bFullPathOfSourceFileName = false;   // default : file name only
        /// <summary>
        /// Empty means no output file, and WriteL drops every message.
        /// </summary>
        private static string strLogFileName = "";

        public static void SetSettingLevel(LEVEL value)
        {
            SettingLevel = value;
        }

        /// <summary>
        /// Accepts only a member name in exact case, such as "warning". IsDefined with a string
        /// checks names only, so "5" or "Warning" return false. On any failure the level is left at
        /// nothing, which turns logging off.
        /// </summary>
        public static bool SetSettingLevel(string value)
        {
            SettingLevel = LEVEL.nothing;

            if (Enum.IsDefined(typeof(LEVEL), value) == false)
                return false;

            try
            {
                SettingLevel = (LEVEL)Enum.Parse(typeof(LEVEL), value);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Numbers 0 to 6 are accepted. Anything else returns false and leaves the level at
        /// nothing, so logging is off.
        /// </summary>
        public static bool SetSettingLevel(int value)
        {
            SettingLevel = LEVEL.nothing;

            if (Enum.IsDefined(typeof(LEVEL), value) == false)
                return false;

            SettingLevel = (LEVEL)value;

            return true;
        }

        /// <summary>
        /// The file name is the module name followed by the eight digits of the current local date
        /// and ".log", placed in the product's application folder. The date is taken once, here, so
        /// a long-running process keeps appending to the same file.
        /// </summary>
        public static void ConfigOutputFile(string strProductName, string strModuleName)
        {
            string strFileNameOnly = string.Format(CultureInfo.InvariantCulture, "{0}" + @"{1}.log", strModuleName, DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            string strFileName = Path.Combine(TD_Util.GetApplicationFolder(strProductName), strFileNameOnly);

            ConfigOutputFile(strFileName);
        }

        public static void ConfigOutputFile(string strFileName)
        {
            TD_Debug.strLogFileName = strFileName;
        }

        private static object objLock = new object();
        /// <summary>
        /// Appends one line under objLock, so lines from different threads don't interleave. The
        /// file is opened in Append mode (created if missing) and closed on every call.
        /// FileShare.Read lets other processes read it meanwhile. Any I/O exception is discarded.
        /// </summary>
        public static void WriteL(string strMsg)
        {
            if (string.IsNullOrEmpty(TD_Debug.strLogFileName))
                return;

            lock (objLock)
            {
                Action A = new Action(() =>
                {
                    try
                    {
                        using (FileStream fs = new FileStream(TD_Debug.strLogFileName,
                                        FileMode.Append,
                                        FileAccess.Write,
                                        FileShare.Read))
                        {
                            StreamWriter writer = new StreamWriter(fs);
                            writer.WriteLine(strMsg);
                            writer.Flush();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });

                A();
            }
        }
        public static void WriteLine(LEVEL enLevel, string strMsg)
        {
            if (enLevel <= SettingLevel)
            {
                string strFullPathName = "";
                int nLineNumber = 0;
                string strMethodName = "";

                // Get call stack frames.
                System.Diagnostics.StackFrame stackFrame = new System.Diagnostics.StackFrame(1, true);
                strFullPathName = stackFrame.GetFileName();
                nLineNumber = stackFrame.GetFileLineNumber();
                strMethodName = stackFrame.GetMethod().Name;

                WriteL(string.Format(CultureInfo.CurrentCulture,
                    "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}",
                    DateTime.Now,
                    enLevel.ToString(),
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    bFullPathOfSourceFileName ? strFullPathName : Path.GetFileName(strFullPathName),
                    nLineNumber,
                    strMethodName,
                    strMsg
                    ));
            }
        }
        /// <summary>
        /// Unlike the string overload, this one returns early when no log file is set or excep is
        /// null. It logs the exception's type, its HResult in hex and its Message.
        /// </summary>
        public static void WriteLine(LEVEL enLevel, Exception excep)
        {
            string strFullPathName = "";
            int nLineNumber = 0;
            string strMethodName = "";

            // Get call stack frames.
            System.Diagnostics.StackFrame stackFrame = new System.Diagnostics.StackFrame(1, true);
            strFullPathName = stackFrame.GetFileName();
            nLineNumber = stackFrame.GetFileLineNumber();
            strMethodName = stackFrame.GetMethod().Name;

            if (string.IsNullOrEmpty(TD_Debug.strLogFileName))
                return;

            if (excep == null)
                return;

            if (enLevel <= SettingLevel)
            {
                int hResult = -1;
                try
                {
                    // HResult is read by reflection because its getter is not public on .NET 4.0; it is
                    // public from 4.5 on, so both public and non-public members are looked up.
                    // It stays -1 if that fails. The X format prints the two's-complement bits,
                    // e.g. -2147024894 as 0x80070002.
                    hResult = Convert.ToInt32(
                        typeof(Exception).InvokeMember("HResult", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, excep, null, CultureInfo.InvariantCulture)
                    );
                }
                catch (Exception)
                {
                }

                WriteL(string.Format(CultureInfo.CurrentCulture,
                    "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6} (0x{7:X}): {8}",
                    DateTime.Now,
                    enLevel.ToString(),
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    bFullPathOfSourceFileName ? strFullPathName : Path.GetFileName(strFullPathName),
                    nLineNumber,
                    strMethodName,
                    excep.GetType(),
                    hResult,
                    excep.Message
                    ));
            }
        }
        /// <summary>
        /// Frame 2 skips both this method and EnterLog or LeaveLog, so the logged location is the
        /// method that called them.
        /// </summary>
        private static void WriteLine2(LEVEL enLevel, string strMsg)
        {
            string strFullPathName = "";
            int nLineNumber = 0;
            string strMethodName = "";

            // Get call stack frames.
            System.Diagnostics.StackFrame stackFrame = new System.Diagnostics.StackFrame(2, true);
            strFullPathName = stackFrame.GetFileName();
            nLineNumber = stackFrame.GetFileLineNumber();
            strMethodName = stackFrame.GetMethod().Name;

            if (string.IsNullOrEmpty(TD_Debug.strLogFileName))
                return;

            if (enLevel <= SettingLevel)
            {
                WriteL(string.Format(CultureInfo.CurrentCulture,
                    "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}",
                    DateTime.Now,
                    enLevel.ToString(),
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    bFullPathOfSourceFileName ? strFullPathName : Path.GetFileName(strFullPathName),
                    nLineNumber,
                    strMethodName,
                    strMsg
                    ));
            }
        }

        /// <summary>
        /// Logged at info, so enter and leave lines appear only when SettingLevel is info or
        /// higher.
        /// </summary>
        public static void EnterLog(string msg = "")
        {
            WriteLine2(LEVEL.info, string.Format("Enter {0}", msg));
        }

        public static void LeaveLog(string msg = "")
        {
            WriteLine2(LEVEL.info, string.Format("Leave {0}", msg));
        }
    }
}

/*
 * Gathers small system helpers: command-line parsing, OS version checks, machine identity, the
 * shared application data folder that also holds the log file, Unix time, HResult extraction, and
 * running a child process synchronously with a timeout. The methods share no state. Most failures
 * are logged through TD_Debug and turned into fallback values or codes instead of exceptions.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;

namespace CalnoRex
{
    static class TD_Util
    {
        /// <summary>
        /// Splits each argument at its first '=' into an upper-cased key and the rest as value, so
        /// "mode=Run=1" gives MODE → "Run=1". An argument without '=' becomes a key as is, not
        /// upper-cased, with an empty value. The first element is skipped by default. A repeated
        /// key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ParseCommandLine(string[] cmds, bool skipfirstitem=true)
        {
            Dictionary<string, string> DicBat = new Dictionary<string, string>();
            foreach (var strText in cmds)
            {
                if (skipfirstitem)
                {
                    skipfirstitem = false;
                    continue;
                }

                int nDelimiterIndex = strText.IndexOf('=');
                if (nDelimiterIndex != -1)
                {
                    string strKey = strText.Substring(0, nDelimiterIndex);
                    string strValue = strText.Substring(nDelimiterIndex + 1);

                    DicBat.Add(strKey.ToUpper(), strValue);
                }
                else
                {
                    DicBat.Add(strText, "");
                }
            }

            return DicBat;
        }

        /// <summary>
        /// True on an NT platform at or above version nMajor.nMinor. Version 6.2 passes for (6, 1)
        /// and (6, 2) but not for (6, 3) or (7, 0).
        /// </summary>
        public static bool CheckOSType(int nMajor, int nMinor)
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT &&
                (os.Version.Major > nMajor ||
                (os.Version.Major == nMajor &&
                os.Version.Minor >= nMinor)))
                return true;

            return false;
        }

        
        public static string GetPcName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// The folder is CommonApplicationData\CalnoRex\&lt;product&gt; and is created if missing.
        /// On failure the path is still returned and may not exist. It is empty if the failure came
        /// before Combine.
        /// </summary>
        public static string GetApplicationFolder(string strProductName)
        {
            string subDir = "";

            try
            {
                var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                subDir = Path.Combine(baseDirectory, "CalnoRex", strProductName);

                if(!Directory.Exists(subDir))
                {
                    Directory.CreateDirectory(subDir);
                }
            }
            catch (Exception ex)
            {
                // When this runs from TD_Debug.ConfigOutputFile, no log path is set yet, so these
                // messages are dropped.
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, string.Format(CultureInfo.CurrentCulture,
                    "Error: GetApplicationFolder[{0}]", subDir));
            }

            return subDir;
        }

        public static string GetUUID()
        {
            // This value is returned unchanged when the WMI query throws or yields no rows.
            // Otherwise only the first row's UUID is used.
            string uuid = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (var items = mos.Get())
                {
                    foreach (var item in items)
                    {
                        uuid = item.GetPropertyValue("UUID").ToString();
                        break;
                    }
                }
            }
            catch
            {
            }

            return uuid;
        }

        /// <summary>
        /// UTCでのUNIXタイム取得
        /// </summary>
        /// <param name="dto">時刻</param>
        /// <returns>UTCでのUNIXタイムを秒で取得</returns>
        public static long GetUnixTime(DateTimeOffset dto)
        {
            // The subtraction accounts for dto's offset, and the cast truncates toward zero, so
            // 1.9 s after the epoch gives 1 and 1.9 s before it gives -1.
            var baseDto = new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, TimeSpan.Zero);
            return (long)(dto - baseDto).TotalSeconds;
        }

        public static int GetHresult(Exception excep)
        {
            // HResult is read by reflection as in TD_Debug, and -1 is kept if that lookup throws.
            int hResult = -1;
            try
            {
                hResult = Convert.ToInt32(
                    typeof(Exception).InvokeMember("HResult", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, excep, null, CultureInfo.InvariantCulture)
                );
            }
            catch (Exception)
            {
            }

            return hResult;
        }

        /// <summary>
        /// Returns -1 if strPath is not an existing file, and the exception's HResult if starting
        /// or waiting fails. Otherwise it returns 0, even after a timeout. nExitCode is set only
        /// when the child has exited, and stays -1 otherwise.
        /// </summary>
        public static int DoSyncExec(string strPath, string strCmd, int nTimeout, out int nExitCode)
        {
            TD_Debug.EnterLog(string.Format(":{0} {1}", strPath, strCmd));
            nExitCode = -1;

            int nRet = 0;
            if (File.Exists(strPath) == false)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, "File not found.");
                return -1;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();

            using (Process aniProcess = new Process())
            {
                try
                {
                    aniProcess.StartInfo.FileName = strPath;
                    aniProcess.StartInfo.Arguments = strCmd;
                    aniProcess.Start();

                    // nTimeout is in milliseconds, and -1 waits without limit. On timeout the
                    // child is left running and execution continues.
                    if (aniProcess.WaitForExit(nTimeout) == false)
                    {
                        TD_Debug.WriteLine(TD_Debug.LEVEL.error, "Timeout of WaitForExit");
                    }

                    // HasExited guards ExitCode, which throws while the process is still running.
                    if (aniProcess.HasExited == true)
                    {
                        nExitCode = aniProcess.ExitCode;
                        TD_Debug.WriteLine(TD_Debug.LEVEL.debug, string.Format("ExitCode:{0}", nExitCode));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
                    TD_Debug.WriteLine(TD_Debug.LEVEL.critical, string.Format("Param:{0} {1}", strPath, strCmd));
                    nRet = GetHresult(ex);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
                    TD_Debug.WriteLine(TD_Debug.LEVEL.critical, string.Format("Param:{0} {1}", strPath, strCmd));
                    nRet = GetHresult(ex);
                }
            }

            sw.Stop();

            // The elapsed time covers the whole run including the wait, so a child that runs 1.5 s
            // logs "Leave [00:00:01.5000000]".
            TD_Debug.LeaveLog(string.Format("[{0}]", sw.Elapsed));
            return nRet;
        }
    }
}

/*
 * Appends location lines to a per-day file in the temp folder, named by the day of the month, for
 * example TDLocTemp07.log. Save holds a global named mutex around each append and returns false if
 * the write fails. DeleteOldLog runs at most once per 24 hours and deletes files matching that
 * pattern whose day number falls outside the window from 14 days ago through today, including
 * across a month end. Errors skip a file or end the sweep without being reported.
 */
using System;
using System.Text;

using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TDLoc.Log
{
    class CTDLoc_TempLog
    {
        protected String m_sLogFileName;
        protected bool m_bDebug;
        protected  System.Threading.Mutex m_mutexLog;
        protected System.DateTime m_NextCheckTime;
        
        public CTDLoc_TempLog()
        {
            // The day is taken once, when the instance is built; SetLogName replaces the whole
            // path.
            m_sLogFileName = MakeTempLogFileName();
            String sMutexName =  @"Global\TDLoc_TempLogMutex";
            bool bCreateNew = false;
            m_mutexLog = CTDLoc_Util.CreateMutex(false, sMutexName, ref bCreateNew);
        }

        public void SetLogName(String strFileName)
        {
            m_sLogFileName = strFileName;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool Save(String strMsg)
        {
            StreamWriter swOut = null;

            m_mutexLog.WaitOne();

            bool bRet = true;

            try
            {
                swOut = new StreamWriter(m_sLogFileName, true, Encoding.GetEncoding("us-ascii"));
                swOut.WriteLine(strMsg);
                swOut.Close();
            }
            catch (Exception e)
            {
                e.Message.ToString();   // 使ってない変数のWarning対応
                bRet = false;
            }
            finally
            {
                if (swOut != null) swOut.Close();
            }

            // Released only after finally has closed the writer, so the next holder of the mutex
            // finds the file closed.
            m_mutexLog.ReleaseMutex();

            return bRet;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool SaveData(double dLatitude, double dLongitude, double dAccuracy)
        {
            return Save(String.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss} {1},{2},{3}",
                DateTime.Now, dLatitude, dLongitude, dAccuracy));
        }

        public void DeleteOldLog()
        {
            // The constructor leaves m_NextCheckTime at its default, which is earlier than now, so
            // the first call sweeps; each sweep pushes the next one a day ahead.
            if (null == m_NextCheckTime)
            {
                m_NextCheckTime = System.DateTime.Now.AddHours(+24.0);
            }
            else if (m_NextCheckTime < System.DateTime.Now)
            {
                m_NextCheckTime = System.DateTime.Now.AddHours(+24.0);
            }
            else
            {
                return;
            }

            // 今日中は消さない
            int[] nDay = new int[2];
            // On the 20th the window is days 06 to 20, since 14 days earlier is the 6th.
            nDay[0] = System.DateTime.Now.AddDays(-14).Day;
            nDay[1] = System.DateTime.Now.Day;

            try
            {
                String[] files = System.IO.Directory.GetFiles(System.IO.Path.GetTempPath(),
                    "TDLocTemp??.log", System.IO.SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; ++i)
                {
                    try
                    {
                        // The two characters before .log; a name whose ?? part is not a number
                        // throws and is skipped by the inner catch.
                        int n = System.Convert.ToInt32(files[i].Substring(files[i].Length - 6, 2));
                        bool bDelete = false;
                        if (nDay[0] < nDay[1])
                        {
                            if (nDay[0] <= n && n <= nDay[1]) continue;
                            bDelete = true;
                        }
                        else
                        {
                            // The window wraps a month end: on the 5th, if 14 days earlier is the
                            // 21st, days 01 to 05 and 21 onward are kept.
                            if (n <= nDay[1] || nDay[0] <= n) continue;
                            bDelete = true;
                        }
                        if (bDelete == true)
                        {
                            try
                            {
                                System.IO.File.Delete(files[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // △ログファイル名を作成
        protected String MakeTempLogFileName()
        {
            // Temp folder path, then TDLocTemp, the two-digit day of the month and .log.
            return System.String.Format("{0}{1}{2}{3}",
                System.IO.Path.GetTempPath(), "TDLocTemp", System.DateTime.Now.ToString("dd"), ".log");
        }
    }
}

/*
 * Appends timestamped lines to a location log in the temp folder and keeps that log short. Each
 * append holds a global named mutex that is shared across processes. After a successful append
 * DeleteOldLog runs: at most once per 24 hours, and only when the file has reached 5600 bytes, it
 * rewrites the file with its last 50 lines through a temporary file. The append reports failure as
 * false instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using System.IO;
using System.Globalization;
using TDLoc;

namespace TDLoc.Log
{
    class CTDLoc_Log
    {
        protected String m_sLogFileName;
        protected bool m_bDebug;
        protected System.Threading.Mutex m_mutexLog;
        protected System.DateTime m_NextCheckTime;

        public CTDLoc_Log()
        {
            m_sLogFileName = Path.GetTempPath() + "TDLocationData.txt";
            String sMutexName = @"Global\TDLoc_LogMutex";
            bool bCreateNew = false;
            m_mutexLog = CTDLoc_Util.CreateMutex(false, sMutexName, ref bCreateNew);
            // Starts a day in the past, so the first successful Save checks the size at once.
            m_NextCheckTime = System.DateTime.Now.AddHours(-24);
        }

        #region ログ出力

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool Save(String strMsg)
        {
            m_mutexLog.WaitOne();

            bool bRet = Save(strMsg, m_sLogFileName);
            
            m_mutexLog.ReleaseMutex();

            // The mutex covers only the append; DeleteOldLog takes it again for its rewrite.
            if (bRet) DeleteOldLog();

            return bRet;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool SaveData(double dLatitude, double dLongitude, double dAccuracy)
        {
            // Invariant culture keeps a dot as the decimal separator: 1.5, 2.25 and 10 end the
            // line as 1.5,2.25,10.
            return Save(String.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss} {1},{2},{3}",
                DateTime.Now, dLatitude, dLongitude, dAccuracy));
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool SaveStatus(String strMsg)
        {
            return Save(String.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, strMsg));
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public static bool Save(String strMsg, String strFileName)
        {
            StreamWriter swOut = null;
            bool bRet = true;

            try
            {
                // Appends, creating the file if needed; characters outside ASCII are written as
                // '?'.
                swOut = new StreamWriter(strFileName, true, Encoding.GetEncoding("us-ascii"));
                swOut.WriteLine(strMsg);
                swOut.Close();
            }
            catch (Exception e)
            {
                e.GetType().Name.ToString();    // 使ってない変数のWarning対応
                bRet = false;
            }
            finally
            {
                // Matters when WriteLine threw; closing an already closed writer has no effect.
                if (swOut != null) swOut.Close();
            }
            return bRet;
        }
        #endregion

        public void SetLogName(String strFileName)
        {
            m_sLogFileName = strFileName;
        }

        // 50 行までに削減
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool DeleteOldLog()
        {
            if (DateTime.Now < m_NextCheckTime) return false;
            // Without a log there is nothing to trim yet, and the check stays due.
            if (!File.Exists(m_sLogFileName)) return false;

            // Pushed a day ahead before the size test, so a small file also waits a day for its
            // next check.
            m_NextCheckTime = DateTime.Now.AddHours(+24.0);

            FileInfo fileInfo = new FileInfo(m_sLogFileName);

            if (5600 <= fileInfo.Length)
            {
                m_mutexLog.WaitOne();

                StreamReader swIn = null;
                StreamWriter swOut = null;
                try
                {
                    int nLinesTotal = 0;
                    // Ring buffer of the last 50 lines: line k goes to slot k % 50.
                    String[] sLines = new String[50];
                    String sTmpName = m_sLogFileName + ".tmp";

                    swIn = new StreamReader(m_sLogFileName, Encoding.GetEncoding("us-ascii"));

                    if (false == swIn.EndOfStream)
                    {
                        do
                        {
                            string strLine = swIn.ReadLine();
                            sLines[(nLinesTotal % 50)] = strLine;
                            nLinesTotal++;
                        } while (false == swIn.EndOfStream);
                    }
                    swIn.Close();

                    swOut = new StreamWriter(sTmpName, true, Encoding.GetEncoding("us-ascii"));

                    int nFirst = nLinesTotal < 50 ? 0 : (nLinesTotal - 50);
                    int nStart = nFirst;

                    if (nLinesTotal > nFirst)
                    {
                        do
                        {
                            swOut.WriteLine(sLines[(nStart % 50)]);
                            nStart++;
                        } while (nStart < nLinesTotal);
                    }

                    // The temporary file replaces the log only after its writer is closed; an
                    // error on the way returns false through the catch.
                    swOut.Close();
                    fileInfo.Delete();
                    fileInfo = new FileInfo(sTmpName);
                    fileInfo.MoveTo(m_sLogFileName);
                    return true;
                }
                catch (Exception e)
                {
                    // An IO error ends the trim; finally closes the files and frees the mutex.
                    e.GetType().Name.ToString();    // 使ってない変数のWarning対応
                    return false;
                }
                finally
                {
                    if (swIn != null) swIn.Close();
                    if (swOut != null) swOut.Close();
                    m_mutexLog.ReleaseMutex();
                }
            }
        return false;
        }
    }
}

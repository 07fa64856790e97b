/*
 * Opens one WrapTDMBN for all tries of GetSimInfo, sleeping between them, once Setting shows
 * SimWatch is on. A read that never succeeds is logged through TD_Debug and ends with 1; a
 * successful one prints the target and SIM fields and ends with 0.
 */
using System;
using System.Threading;
using CalnoRex;

namespace TDSimChk
{
    class Program
    {
        /// <summary>
        /// Reads the SimWatch settings and, when enabled, the SIM. Returns 1 when every try to read
        /// the SIM failed.
        /// </summary>
        static int Main(string[] args)
        {
            TD_Debug.ConfigOutputFile("TDSimChk", "TDSimChk");

            Setting setting = new Setting();
            setting.LoadSetting();
            if (!setting.m_bEnable)
            {
                Console.WriteLine("SimWatch is off.");
                return 0;
            }

            string strTelno = "", strImsi = "", strIccid = "";
            // 0 is not SUCCESS, so when m_nRetryNum is 0 or less the loop never runs and Main
            // returns 1.
            uint nRet = 0;
            using (WrapTDMBN mbn = new WrapTDMBN())
            {
                for (int i = 0; i < setting.m_nRetryNum; i++)
                {
                    // Waits only between tries: 3 tries at an interval of 5 give two 5-second
                    // sleeps.
                    if (i > 0) Thread.Sleep(setting.m_nRetryInterval * 1000);

                    nRet = mbn.GetSimInfo(ref strTelno, ref strImsi, ref strIccid);
                    if (nRet == (uint)TD_MBN_RET.SUCCESS) break;
                }
            }
            if (nRet != (uint)TD_MBN_RET.SUCCESS)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.error, string.Format("GetSimInfo failed {0} times, last result {1}.", setting.m_nRetryNum, nRet));
                Console.WriteLine("Could not read the SIM.");
                return 1;
            }

            SimInfo simInfo = new SimInfo(strTelno, strImsi, strIccid, TD_Util.GetUnixTime(DateTimeOffset.Now).ToString());
            Console.WriteLine("Target : {0}", setting.m_eTarget);
            // A successful read with an empty IMSI counts as no SIM and still exits 0.
            if (simInfo.m_strImsi == "")
            {
                Console.WriteLine("No SIM.");
            }
            else
            {
                Console.WriteLine("Phone number : {0}", simInfo.m_strTelNo);
                Console.WriteLine("IMSI : {0}", simInfo.m_strImsi);
                Console.WriteLine("ICCID : {0}", simInfo.m_strIccid);
            }
            return 0;
        }
    }
}

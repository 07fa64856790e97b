// Stand-in for the Smart Connect agent's .NET interface (an Intel service on the PC, not rebuilt
// here). It holds only the members iscttool calls. The agent's state lives in iSCTAgent.state in
// the working directory, one "Name=value" line each, so one command sees what an earlier one set
// and a user can edit the cycle values. Status calls return 0 on success.
using System;
using System.Collections.Generic;
using System.IO;

namespace iSCT
{
    /// <summary>
    /// 1 to 4 are the agent's own wakes; any other value is not the agent's.
    /// </summary>
    public enum ISCT_WAKEUP_REASON
    {
        NotAgentWake = 0,
        AgentTimer = 1,
        AgentNetwork = 2,
        AgentUser = 3,
        AgentOther = 4,
    }

    public class ISCT_CYCLE_DATA_CLR
    {
        public int WakeReason;
        /// <summary>
        /// Seconds since the Unix epoch.
        /// </summary>
        public long WakeTimeStamp;
    }

    public static class AgentConnect
    {
        private const string STATE_FILE = "iSCTAgent.state";
        private static Dictionary<string, long> s_State;

        /// <summary>
        /// Loads the state, creating the file with defaults (disabled, no agent wake) when it is
        /// missing. Returns 1 when the file can't be read or written.
        /// </summary>
        public static uint isctConnect()
        {
            s_State = new Dictionary<string, long>();
            foreach (string strKey in new string[] { "Enabled", "DaytimeSleepDuration", "NighttimeSleepDuration",
                "DawnMinutes", "DuskMinutes", "SleepOnHold", "LastWakeReason", "LastWakeTimeStamp",
                "PreviousWakeReason", "PreviousWakeTimeStamp" })
            {
                s_State[strKey] = 0;
            }
            try
            {
                if (!File.Exists(STATE_FILE))
                {
                    return Save();
                }
                foreach (string strLine in File.ReadAllLines(STATE_FILE))
                {
                    string[] ss = strLine.Split('=');
                    if (ss.Length == 2)
                    {
                        s_State[ss[0].Trim()] = long.Parse(ss[1].Trim());
                    }
                }
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        public static uint isctGetEnableState()
        {
            return (uint)s_State["Enabled"];
        }

        public static uint isctEnable()
        {
            return Set("Enabled", 1);
        }

        public static uint isctDisable()
        {
            return Set("Enabled", 0);
        }

        public static uint isctSetDaytimeSleepDuration(uint nSeconds)
        {
            return Set("DaytimeSleepDuration", nSeconds);
        }

        public static uint isctGetDaytimeSleepDuration()
        {
            return (uint)s_State["DaytimeSleepDuration"];
        }

        public static uint isctGetNighttimeSleepDuration()
        {
            return (uint)s_State["NighttimeSleepDuration"];
        }

        public static uint isctSetDawnMinutes(uint nMinutes)
        {
            return Set("DawnMinutes", nMinutes);
        }

        public static uint isctGetDawnMinutes()
        {
            return (uint)s_State["DawnMinutes"];
        }

        public static uint isctSetDuskMinutes(uint nMinutes)
        {
            return Set("DuskMinutes", nMinutes);
        }

        public static uint isctGetDuskMinutes()
        {
            return (uint)s_State["DuskMinutes"];
        }

        public static uint isctGetLastCycle(ISCT_CYCLE_DATA_CLR data)
        {
            data.WakeReason = (int)s_State["LastWakeReason"];
            data.WakeTimeStamp = s_State["LastWakeTimeStamp"];
            return 0;
        }

        public static uint isctGetPreviousCycle(ISCT_CYCLE_DATA_CLR data)
        {
            data.WakeReason = (int)s_State["PreviousWakeReason"];
            data.WakeTimeStamp = s_State["PreviousWakeTimeStamp"];
            return 0;
        }

        /// <summary>
        /// Holds the agent's sleep until isvAppSyncDone.
        /// </summary>
        public static uint isvAppSyncStart()
        {
            return Set("SleepOnHold", 1);
        }

        public static uint isvAppSyncDone()
        {
            return Set("SleepOnHold", 0);
        }

        public static string isctGetNameStringOfWakeReason(ISCT_WAKEUP_REASON eReason)
        {
            return eReason.ToString();
        }

        private static uint Set(string strKey, long nValue)
        {
            s_State[strKey] = nValue;
            return Save();
        }

        private static uint Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, long> kv in s_State)
            {
                lines.Add(kv.Key + "=" + kv.Value);
            }
            try
            {
                File.WriteAllLines(STATE_FILE, lines);
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }
    }
}

/*
 * Holds the SIM-watch settings for TDSimChk. The constructor fills in fixed defaults through
 * Initialize, and LoadSetting then overwrites only Enable and Target from the SimWatch section of
 * the profile file, read with TD_Helper.TDGetPrivateProfileInt. The retry count, retry interval
 * and action keep their defaults whether or not LoadSetting runs.
 */
using CalnoRex;

// TDSimChk Settings

namespace TDSimChk
{
    /// <summary>
    /// TDSimChk Settings
    /// </summary>
    class Setting
    {
        public enum enTarget : int
        {
            ExistingSim     = 0,
            ChangeSim       = 1, 
            Both            = 2, 
        }

        public enum enAction : int
        {
            Nothing         = 0,
            HIDLock         = 1,
            HIDLockUnlock   = 2,
            ShutDown        = 3, 
        }

        #region Properties
        public bool m_bEnable { get; protected set; }
        public int m_nRetryNum { get; protected set; }
        public int m_nRetryInterval { get; protected set; }
        public enTarget m_eTarget { get; protected set; }
        public enAction m_eAction { get; protected set; }
        #endregion

        #region Constructors & Destructors
        public Setting()
        {
            Initialize();
        }

        protected void Initialize()
        {
            m_bEnable = false;
            // LoadSetting never reads these two values or the action, so these defaults are the
            // values in effect.
            m_nRetryNum = 5;
            m_nRetryInterval = 5;
            m_eTarget = enTarget.ExistingSim;
            m_eAction = enAction.Nothing;
        }
        #endregion

        #region SimWatch Load Setting
        private const string IniFileName_SimWatch = "____01";
        private const string SectionName_SimWatch = "SimWatch";

        public void LoadSetting()
        {
            TD_Debug.WriteLine(TD_Debug.LEVEL.debug, "Enter");

            // Any nonzero value enables the watch; a missing key falls back to 0, so it stays
            // disabled.
            m_bEnable = (TD_Helper.TDGetPrivateProfileInt(SectionName_SimWatch, "Enable", 0, IniFileName_SimWatch) == 0) ? false : true;
            // The stored integer maps directly onto enTarget, so 2 gives Both and a missing key
            // gives 0, ExistingSim.
            m_eTarget = (enTarget)TD_Helper.TDGetPrivateProfileInt(SectionName_SimWatch, "Target", 0, IniFileName_SimWatch);

            TD_Debug.WriteLine(TD_Debug.LEVEL.debug, string.Format("Leave: Enable({0}), Target({1})", m_bEnable.ToString(), m_eTarget.ToString()));
        }
        #endregion
    }
}

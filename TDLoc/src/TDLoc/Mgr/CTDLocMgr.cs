/*
 * Runs a single-instance location loop that other processes control through named system events.
 * CheckCommandline sets the mode flags and the log file name. CheckDuplicateProcess then claims a
 * named mutex, and the keep-alive flag chooses a global or a local name for it. DoAction2 loads
 * settings, starts a CTDLocation and loops on WaitSignals, which turns the index of whichever
 * event fired into an event_type. The SetSignal_ methods open the same global events from another
 * process and set them, so a second keep-alive instance passes a location request to the running
 * one instead of starting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using TDLoc.Log;
using TDLoc.Setting;

namespace TDLoc.Mgr
{
    class CTDLocMgr
    {
        /// <summary>
        /// Kept in a field so the named mutex stays open, and so stays owned, while this instance
        /// runs.
        /// </summary>
        protected Mutex m_mutexTDLoc;
        /// <summary>
        /// Default output name, replaced by the first command-line argument that is not a known
        /// switch.
        /// </summary>
        protected string m_sLogFileName;
        
        protected bool m_bDenied;
        protected bool m_bDebug;
        protected bool m_bRequestQuit;
        protected bool m_bPermissionPrompt;
        protected bool m_bForce;
        /// <summary>
        /// Starts true, so without /normal, /pp or /forcepp the global mutex name is used and a
        /// duplicate start forwards a location request.
        /// </summary>
        protected bool m_bKeepAliveMode;
        protected bool m_bReloadSetting;
        protected CTDLoc_Setting m_Settings;
        /// <summary>
        /// Each of these event handles is created on the first WaitSignals call and reused by every
        /// later wait.
        /// </summary>
        protected EventWaitHandle m_eventQuit;
        protected EventWaitHandle m_eventReloadSetting;
        protected EventWaitHandle m_eventGetLocation;
        protected EventWaitHandle m_eventGeoFenceViolation;
        protected EventWaitHandle m_eventSettingsUpdated;
        
        protected CTDLoc_TempLog m_LogTemp;

        public CTDLocMgr()
        { 
            m_sLogFileName = "TDLocationData.txt";
            m_bDenied = false;
            m_bDebug = false;
            m_bPermissionPrompt = false;
            m_bForce = false;
            
            m_bRequestQuit = false;
            m_bKeepAliveMode = true;
            m_bReloadSetting = false;

            m_eventQuit = null;
            m_eventReloadSetting = null;
            m_eventGetLocation = null;
            m_eventSettingsUpdated = null;

            m_LogTemp = new CTDLoc_TempLog();

            return;
        }

        /// <summary>
        /// Returns true when this instance should not continue: creating the mutex threw, or
        /// another process already owns it. WaitOne(0) only polls and never blocks. For example, a
        /// second start with no switches uses the global name, fails the poll, sets the location
        /// event of the running instance and returns true.
        /// </summary>
        public bool CheckDuplicateProcess()
        {
            string sGName = "TDLoc_Normal";
            
            // The Global\ prefix puts the name in the machine-wide namespace, so instances in
            // different sessions see the same mutex.
            if (m_bKeepAliveMode) sGName = @"Global\TDLoc_Service";
            try
            {
                bool isCreateMutex = false;
                m_mutexTDLoc = CTDLoc_Util.CreateMutex(false, sGName, ref isCreateMutex);
            }
            catch (Exception ex)
            {
                m_LogTemp.Save(ex.Message);
                // A failed creation counts as a duplicate, so the caller does not run without
                // holding the mutex.
                return true;
            }
            if (!m_mutexTDLoc.WaitOne(0, false))
            {
                if (m_bKeepAliveMode)
                    SetSignal_GetLocation();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans arguments from index 1, because index 0 is the program path. Matches are exact and
        /// case-sensitive, and later switches override earlier ones: "/pp /keep" ends with
        /// keep-alive on and permission prompt still on. A second argument that is not a known
        /// switch makes it return false.
        /// </summary>
        public bool CheckCommandline()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            bool bCfg = false;

            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "/dbg")
                {
                    m_bDebug = true;
                }
                else if (args[i] == "/normal")
                {
                    m_bKeepAliveMode = false;
                }
                else if (args[i] == "/keep")
                {
                    m_bKeepAliveMode = true;
                }
                else if (args[i] == "/pp")
                {
                    m_bPermissionPrompt = true;
                    m_bKeepAliveMode = false;
                }
                else if (args[i] == "/quit")
                {
                    m_bRequestQuit = true;
                }
                else if (args[i] == "/reload")
                {
                    m_bReloadSetting = true;
                }
                else if (args[i] == "/forcepp")
                {
                    m_bForce = true;
                    m_bPermissionPrompt = true;
                    m_bKeepAliveMode = false;
                }
                else
                {
                    if (bCfg)
                        return false;
                    m_sLogFileName = args[i];
                    bCfg = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns 1 if settings fail to load and 0 if both tracking and geofencing are disabled at
        /// start. Otherwise it returns 0 when the loop ends on a quit request or a final position,
        /// and 8 when the wait fails.
        /// </summary>
        public int DoAction2()
        {
            int nErrCode = 0;
            bool bLastLocationRequired = false;
            bool bQuit = false;

            m_Settings = new CTDLoc_Setting();
            if (!m_Settings.LoadSettings())
                return 1;

            if (!m_Settings.IsEnable() && !m_Settings.IsGeoEnable())
            {
                return 0;
            }
            CTDLocation clsLocation = new CTDLocation();

            clsLocation.SetSettings(m_Settings);
            // Starts location gathering into the log file before the first wait, so the loop only
            // has to ask for fresh positions.
            clsLocation.StartLocationAsync(m_sLogFileName);

            while (true)
            {
                // The interval goes in as seconds. WaitSignals adds 10 and converts to
                // milliseconds, so an interval of 60 waits up to 70000 ms.
                event_type nWaitRet = WaitSignals((int)m_Settings.GetInterval());

                switch (nWaitRet)
                {
                    case event_type.timeout:
                    case event_type.location:
                        // A timeout and a location request both reload settings, so changed
                        // settings take effect without a separate reload signal.
                        m_Settings.ReloadSettings();
                        if (!m_Settings.IsEnable())
                        {
                            // Both features disabled means one last position is taken below and
                            // the loop then exits. If only tracking is off while geofencing stays
                            // on, the loop keeps running.
                            if (!m_Settings.IsGeoEnable()) bLastLocationRequired = true;
                        }

                        clsLocation.ResetSettings();
                        clsLocation.GetCurrentPos();
                        break;
                    case event_type.terminate:
                        // got Quit request
                        clsLocation.GetCurrentPos();
                        bQuit = true;
                        break;
                    case event_type.reload:
                        m_Settings.ReloadSettings();

                        if (!m_Settings.IsEnable())
                        {
                            if (!m_Settings.IsGeoEnable()) bLastLocationRequired = true;
                        }

                        clsLocation.ResetSettings();
                        // Unlike the timeout path, a reload also sets the no-action time back to
                        // 0.
                        m_Settings.SetNoActionTime(0);
                        clsLocation.GetCurrentPos();
                        break;
                    case event_type.geofence:
                        TDHelperDll.TDSVC_ExecuteGeofenceAction();
                        // Skips the exit check and the position request; the geofence action runs
                        // and the loop waits again.
                        continue;
                    // Reached when WaitSignals returns err, for example after an exception while
                    // creating or waiting on the handles.
                    default: // error
                        clsLocation.GetCurrentPos();
                        nErrCode = 8; 
                        bQuit = true;
                        break;
                }
                if (bQuit || bLastLocationRequired) break;
            } // while (true)
            return nErrCode;
        }


        /// <summary>
        /// Sets the running instance's quit event. It returns false when the event does not exist
        /// yet or cannot be opened for lack of access. The local handle is closed right away; the
        /// event lives on while the waiting instance holds its own handle.
        /// </summary>
        public bool SetSignal_Quit()
        {
            EventWaitHandle event1;
            bool bResult = false;
            try
            {
                event1 = EventWaitHandle.OpenExisting(@"Global\TDLoc_TFlag");
                event1.Set();
                event1.Close();
                bResult = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return bResult;
        }

        /// <summary>
        /// Same pattern as SetSignal_Quit, for the location-request event that WaitSignals maps to
        /// index 2.
        /// </summary>
        public bool SetSignal_GetLocation()
        {
            EventWaitHandle event1;
            bool bResult = false;
            try
            {
                event1 = EventWaitHandle.OpenExisting(@"Global\TDLoc_GFlag");
                event1.Set();
                event1.Close();
                bResult = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return bResult;
        }

        /// <summary>
        /// Same pattern again, for the reload event that WaitSignals maps to index 1.
        /// </summary>
        public bool SetSignal_Reload()
        {
            EventWaitHandle event1;
            bool bResult = false;
            try
            {
                event1 = EventWaitHandle.OpenExisting(@"Global\TDLoc_RFlag");
                event1.Set();
                event1.Close();
                bResult = true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return bResult;
        }

        public bool IsDebugMode()
        {
            return m_bDebug;
        }

        public bool IsRequestQuit()
        {
            return m_bRequestQuit;
        }

        public bool IsPermissionPromptMode ()
        {
            return m_bPermissionPrompt;
        }

        public bool IsForceMode ()
        {
            return m_bForce;
        }

        public bool IsKeepAliveMode()
        {
            return m_bKeepAliveMode;
        }

        public bool IsReloadSetting()
        {
            return m_bReloadSetting;
        }

        public bool IsDenied()
        {
            return m_bDenied;
        }

        /// <summary>
        /// List order fixes the index mapping: quit 0, reload 1, location 2, geofence 3, and agent
        /// settings 4 only when that handle exists. When several events are set at once, WaitAny
        /// reports the lowest index, so quit wins. Any exception leaves the result at err.
        /// </summary>
        protected event_type WaitSignals(int nTimeout)
        {
            event_type nRet = event_type.err;
            try
            {
                if (m_eventQuit == null)
                {
                    m_eventQuit = CTDLoc_Util.CreateEventWaitHandle(@"Global\TDLoc_TFlag");
                }
                if (m_eventReloadSetting == null)
                {
                    m_eventReloadSetting = CTDLoc_Util.CreateEventWaitHandle(@"Global\TDLoc_RFlag");
                }
                if (m_eventGetLocation == null)
                {
                    m_eventGetLocation = CTDLoc_Util.CreateEventWaitHandle(@"Global\TDLoc_GFlag");
                }
                if (m_eventGeoFenceViolation == null)
                {
                    // Without the Global\ prefix this event is created in the session namespace of
                    // the caller, unlike the other three.
                    m_eventGeoFenceViolation = CTDLoc_Util.CreateEventWaitHandle(@"TDLoc_VFlag");
                }

                if ( m_eventSettingsUpdated == null) 
                { 
                    // The helper is asked to create the event, and a non-zero return counts as
                    // success before the event is opened by name. If either step fails the field
                    // stays null, the wait runs with four handles, and the next call tries again.
                    if (TDHelperDll.TDSVC_CreateEventForAgentSettingsUpdate(@"Global\TDLoc_AgentSettingsAreUpdated", 1) != 0 )
                    {
                        try
                        {
                            m_eventSettingsUpdated = EventWaitHandle.OpenExisting(@"Global\TDLoc_AgentSettingsAreUpdated");

                        }
                        catch (Exception)
                        {
                        }
                    }   // if (TDSVC_CreateEventForAgentSettingsUpdate(@"Global\TDLoc_AgentSettingsAreUpdated", 1) != 0 )
                }   //   if ( m_eventSettingsUpdated == null) 

                
                List<WaitHandle> eventHandleList = new List<WaitHandle>();

                eventHandleList.Add(m_eventQuit);
                eventHandleList.Add(m_eventReloadSetting);
                eventHandleList.Add(m_eventGetLocation);
                eventHandleList.Add(m_eventGeoFenceViolation);

                if (m_eventSettingsUpdated != null)
                {
                    eventHandleList.Add(m_eventSettingsUpdated);   
                }
                
                int nEvent = WaitHandle.WaitAny(eventHandleList.ToArray(), (nTimeout + 10) * 1000);
                // WaitTimeout is 258, above every handle index used here, so this range covers
                // both a signaled index and a timeout; any other value leaves err.
                if (nEvent <= WaitHandle.WaitTimeout)
                {
                    if (nEvent == WaitHandle.WaitTimeout)
                    {
                        nRet = event_type.timeout;
                    }
                    else if (nEvent == 0)
                    {
                        nRet = event_type.terminate;
                    }
                    else if (nEvent == 1)
                    {
                        nRet = event_type.reload;
                    }
                    else if (nEvent == 2)
                    {
                        nRet = event_type.location;
                    }
                    else if (nEvent == 3)
                    {
                        nRet = event_type.geofence;
                    }
                    else if(nEvent == 4)
                    {
                        nRet = event_type.reload;
                        // Cleared after waking so a manual-reset event does not end every later
                        // wait at once. For an auto-reset event the wait has already cleared it.
                        m_eventSettingsUpdated?.Reset();
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }

            return nRet;
        }
    }
}

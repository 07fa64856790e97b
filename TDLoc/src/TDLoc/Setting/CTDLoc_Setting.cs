/*
 * Holds the location-tracking settings behind a process-local mutex and decides whether a position
 * fix passes as inside the allowed areas. InitSettings restores defaults. LoadSettings overwrites
 * them with values read through TDHelperDll by section and key, clamping ranges and decoding
 * hex-encoded MelbetecLN areas, and ReloadSettings runs both under one lock. CheckGeofenceArea
 * passes a fix during the start-up quiet period, when both geofence kinds are off, while the
 * exception interval runs or inside the exception area; otherwise it tests the enabled areas. A
 * fix outside all of them becomes the new exception area, restarts the interval and gets false.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using System.Security.Policy;

namespace TDLoc.Setting
{
    class CTDLoc_Setting
    {
        /// <summary>
        /// One circular area with a centre and a radius in nRange; a zero radius marks an unused
        /// slot, which all three comparisons skip.
        /// </summary>
        public struct GeoFenceArea
        {
            public double dLatitude;
            public double dLongitude;
            public UInt32 nRange;
        }

        /// <summary>
        /// Unnamed, so it orders threads of this process only; CTDLoc_LockMutex takes and releases
        /// it.
        /// </summary>
        protected System.Threading.Mutex m_mutexSetting;

        protected double m_dMovementThreshold;
        protected bool m_bHighAccuracy;
        protected bool m_bEnableMovementLog;
        protected bool m_bEnable;          // この設定を利用するかどうか
        protected UInt32 m_nInterval;

        protected bool m_bGeoEnable;         // この設定に位置情報区域を利用するかどうか
        protected GeoFenceArea[] m_Areas = new GeoFenceArea[1];
        protected double m_dAccuracyThreshold;

        protected bool m_bGeoMelbetecEnable;     // この設定に外部設定の位置情報区域を利用するかどうか
        /// <summary>
        /// Five slots, filled from keys GFArea1 to GFArea5.
        /// </summary>
        protected GeoFenceArea[] m_AreasMelbetec = new GeoFenceArea[5];
        protected double m_dAccuracyThresholdMelbetec;

        /// <summary>
        /// Single slot holding the last fix that fell outside all areas, with radius
        /// m_nExceptionRange.
        /// </summary>
        protected GeoFenceArea[] m_ExceptionAreas = new GeoFenceArea[1];
        protected UInt32 m_nExceptionRange;

        protected int m_nExceptionInterval;
        /// <summary>
        /// While now is at or before this moment, CheckGeofenceArea passes fixes without distance
        /// checks.
        /// </summary>
        protected System.DateTimeOffset m_dtoEndTimeOfExceptionInterval;
        protected System.DateTimeOffset m_dtoEndTimeOfNoAction;     // 何もしない時間

        public CTDLoc_Setting()
        {
            m_mutexSetting = new System.Threading.Mutex();
            m_dAccuracyThreshold = 65535;
            m_dAccuracyThresholdMelbetec = 65535;

            m_nExceptionInterval = 10;
            m_dtoEndTimeOfExceptionInterval = System.DateTimeOffset.Now;
            m_dtoEndTimeOfNoAction = System.DateTimeOffset.Now;
            SetNoActionTime(180);       // 開始から3分間は無視
            InitSettings();
        }

        public void InitSettings()
        {
            // Leaves m_ExceptionAreas and the quiet period as they are, but ends any running
            // exception interval by setting its end to now.
            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                m_dMovementThreshold = 10;
                m_bHighAccuracy = true;
                m_bEnableMovementLog = false;

                m_bEnable = false;
                m_nInterval = 900;
                m_bGeoEnable = false;

                m_bGeoMelbetecEnable = false;

                m_nExceptionRange = 100;

                m_nExceptionInterval = 10;
                m_dtoEndTimeOfExceptionInterval = System.DateTimeOffset.Now;
                
                Array.Clear(m_Areas, 0, m_Areas.Length);
                Array.Clear(m_AreasMelbetec, 0, m_AreasMelbetec.Length);
                m_dAccuracyThreshold = 65535;
                m_dAccuracyThresholdMelbetec = 65535;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool LoadSettings()
        {
            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                bool bRet = true;

                try
                {
                    UInt32 v;

                    // Only 1 enables; any other value, including the default 0, disables.
                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "Mode", 0, "____01");
                    m_bEnable = (v == 1);

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "GetInterval", 900, "____01");
                    m_nInterval = v;
                    // Raised to at least 300, so 120 becomes 300; there is no upper limit.
                    if (m_nInterval < 300) m_nInterval = 300;

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "SaveBattery", 0, "____01");
                    // The default 0 selects high accuracy; any nonzero value clears it.
                    m_bHighAccuracy = (v == 0);

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "Movement", 0, "____01");
                    // 0 keeps the current threshold, which is 10 after InitSettings.
                    if (v != 0) m_dMovementThreshold = v;

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "EnableMovementLog", 1, "____01");
                    m_bEnableMovementLog = (v == 1);

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "ExceptionRange", 0, "____01");
                    if (v != 0)
                    {
                        // Clamped to 10..10000, so 5 gives 10 and 20000 gives 10000; 0 keeps the
                        // current range, which is 100 after InitSettings.
                        m_nExceptionRange = (10 <= v) ? ((v <= 10000) ? (v) : (10000)) : (10);
                    }

                    v = TDHelperDll.TDGetPrivateProfileInt("Location", "ExceptionInterval", 0, "____01");
                    if (v != 0)
                    {
                        // Minutes, clamped to at most 1440, so 3000 gives 1440; v is unsigned and
                        // nonzero here, so the lower bound of 1 never applies.
                        m_nExceptionInterval = ((1 <= v) ? ((v <= 1440) ? ((int)v) : (1440)) : (1));
                    }

                    {
                        // Each load that reaches this point switches local areas off.
                        m_bGeoEnable = false;
                    }

                    m_bGeoMelbetecEnable = false;
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
                        UInt32 nLen;
                        // EMConfig enables the MelbetecLN areas only when it splits into exactly
                        // three comma fields and the first field, read as hex, has bit 0x0200 set,
                        // as in "0200,a,b". A first field that is not hex throws, and the catch
                        // returns false with the later keys unread.
                        nLen = TDHelperDll.TDGetPrivateProfileString("MelbetecLN", "EMConfig", "", sb, (UInt32)sb.Capacity, "____01");
                        if (nLen != 0)
                        {
                            char[] delim = new char[] { ',' };
                            string[] ss = sb.ToString().Split(delim);
                            if (3 == ss.Length && ((0x0200 & System.Convert.ToInt32(ss[0], 16)) != 0))
                            {
                                m_bGeoMelbetecEnable = true;
                            }
                        }
                    }
                    System.Text.StringBuilder sbT = new System.Text.StringBuilder(1024);
                    // bRet is still true here, so this runs only when EMConfig enabled the
                    // MelbetecLN areas.
                    if (bRet == m_bGeoMelbetecEnable)
                    {
                        UInt32 nLenT;
                        nLenT = TDHelperDll.TDGetPrivateProfileString("MelbetecLN.Trigger", "Geofence", "", sbT, (UInt32)sbT.Capacity, "____01");
                        if (nLenT != 0)
                        {
                            char[] delimT = new char[] { ',' };
                            string[] ssT = sbT.ToString().Split(delimT);
                            // A Geofence value of exactly two fields whose first is decimal 0, as
                            // in "0,5", disables them again.
                            if (2 == ssT.Length && 0 == System.Convert.ToInt32(ssT[0]))
                            {
                                m_bGeoMelbetecEnable = false;
                            }
                        }
                    }
                    // Areas are read even when partner geofencing is off. CompareArea_Melbetec
                    // ignores them in that case.
                    for (int i = 0; i < m_AreasMelbetec.Length; i++)
                    {
                        int nIndex = i + 1;
                        String sKey = String.Format("{0}{1}", "GFArea", nIndex);
                        UInt32 nLen = TDHelperDll.TDGetPrivateProfileString("MelbetecLN.Trigger", sKey, "", sbT, (UInt32)sbT.Capacity, "____01");
                        char[] delim = new char[] { ',' };
                        string[] ss = sbT.ToString().Split(delim);
                        // A slot whose entry does not split into three fields keeps its previous
                        // value, which is zero only if InitSettings ran first, as ReloadSettings
                        // ensures.
                        if (3 == ss.Length)
                        {
                            // Coordinates are hex integers divided by the fixed scale; the radius
                            // is the raw hex value.
                            m_AreasMelbetec[i].dLatitude = (System.Convert.ToUInt32(ss[0], 16)) / 186413.5111;
                            m_AreasMelbetec[i].dLongitude = (System.Convert.ToUInt32(ss[1], 16)) / 186413.5111;
                            m_AreasMelbetec[i].nRange = System.Convert.ToUInt32(ss[2], 16);
                        }
                    }

                    v = TDHelperDll.TDGetPrivateProfileInt("MelbetecLN.Trigger", "AccuracyThreshold", 0, "____01");
                    // 0 keeps the current threshold, which is 65535 after InitSettings.
                    if (v != 0) m_dAccuracyThresholdMelbetec = v;
                }
                catch (DllNotFoundException)
                {
                    // Either failure returns false; fields set before the throw keep their new
                    // values, so loading can be partial.
                    bRet = false;
                }
                catch (Exception)
                {
                    bRet = false;
                }

                return bRet;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool ReloadSettings()
        {
            // One lock over both, so another thread never reads the defaults in between. The
            // mutex is reentrant, so the inner locks of InitSettings and LoadSettings pass.
            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                InitSettings();
                return LoadSettings();
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool IsEnable()
        {
            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                return m_bEnable;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool IsGeoEnable()
        {
            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                return ((true == m_bGeoEnable) || (true == m_bGeoMelbetecEnable));
            }
        }

        public UInt32 GetInterval()
        {
            return m_nInterval;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool IsHighAccuracy()
        {
            return m_bHighAccuracy;
        }

        public double GetMovementThreshold()
        {
            return m_dMovementThreshold;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool IsEnableMovementLog()
        {
            return m_bEnableMovementLog;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool CheckGeofenceArea(double dLatitude, double dLongitude, double dAccuracy)
        {
            bool bRet = true;

            using (CTDLoc_LockMutex l = new CTDLoc_LockMutex(m_mutexSetting))
            {
                // A fix during the start-up quiet period passes as is.
                if (true == IsNoActionTime()) return true;

                if ((false == m_bGeoEnable) && (false == m_bGeoMelbetecEnable))
                {
                    return true;
                }

                // While the exception interval runs, fixes pass unchecked.
                if (false != CheckExceptionInterval())
                {
                    return true;
                }

                // bRet is true, so a fix inside the current exception area passes, and the area
                // and interval stay unchanged.
                if (bRet == CompareArea_Exception(dLatitude, dLongitude, dAccuracy))
                {
                    return true;
                }

                // Beyond the exception area, the old area is dropped before the configured areas
                // are tried.
                ClearExceptionArea();

                // With both kinds enabled, a match in either is enough; a disabled kind is skipped
                // here, so it cannot pass a fix.
                if (true == m_bGeoMelbetecEnable)
                {
                    if (bRet == CompareArea_Melbetec(dLatitude, dLongitude, dAccuracy))
                    {
                        return true;
                    }
                }

                if (true == m_bGeoEnable)
                {
                    if (bRet == CompareArea_TDBiz(dLatitude, dLongitude, dAccuracy))
                    {
                        return true;
                    }
                }

                // Outside every area: this fix becomes the exception area and the interval
                // restarts. For the next m_nExceptionInterval minutes, and after that within
                // m_nExceptionRange plus accuracy of here, fixes pass.
                AddExceptionArea(dLatitude, dLongitude);
                SetExceptionIntervalTime(m_nExceptionInterval);
            }
            return false;
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool CompareArea_Exception(double dLatitude, double dLongitude, double dAccuracy)
        {
            bool bRet = false;
            {
                GeoFenceArea[] Areas = m_ExceptionAreas;
                if (null != Areas)
                {
                    for (int i = 0; i < Areas.Length; i++)
                    {
                        if (0 != m_ExceptionAreas[i].nRange)
                        {
                            double dist = Module1.calcDistHubeny(
                                m_ExceptionAreas[i].dLatitude, m_ExceptionAreas[i].dLongitude,
                                dLatitude, dLongitude);
                            // Inside when the distance is at most radius plus accuracy: radius 100
                            // with accuracy 30 passes up to 130.
                            if (dist <= (m_ExceptionAreas[i].nRange + dAccuracy))
                            {
                                bRet = true;
                                break;
                            }
                        }
                    }
                }
            }
            return bRet;
        }
        // 適合するSt.Areaがあれば真
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool CompareArea_TDBiz(double dLatitude, double dLongitude, double dAccuracy)
        {
            // Answers true when local areas are off, so on its own it never rejects a fix.
            if (false == m_bGeoEnable) return true;

            bool bRet = false;
            for (int i = 0; i < m_Areas.Length; i++)
            {
                if (0 != m_Areas[i].nRange)
                {
                    double dist = Module1.calcDistHubeny(
                        m_Areas[i].dLatitude, m_Areas[i].dLongitude,
                        dLatitude, dLongitude);

                    // Tolerance is the radius plus 1% plus twice the accuracy: radius 200 with
                    // accuracy 25 gives 202 + 50 = 252.
                    if (dist <= (m_Areas[i].nRange * 1.01 + dAccuracy * 2.0))
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            return bRet;
        }
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool CompareArea_Melbetec(double dLatitude, double dLongitude, double dAccuracy)
        {
            // Works like CompareArea_TDBiz, except that a fix less accurate than
            // m_dAccuracyThresholdMelbetec counts as inside.
            if (false == m_bGeoMelbetecEnable) return true;

            // With a threshold of 100, accuracy 150 returns true before any distance test.
            if (dAccuracy > m_dAccuracyThresholdMelbetec) return true;

            bool bRet = false;
            for (int i = 0; i < m_AreasMelbetec.Length; i++)
            {
                if (0 != m_AreasMelbetec[i].nRange)
                {
                    double dist = Module1.calcDistHubeny(
                        m_AreasMelbetec[i].dLatitude, m_AreasMelbetec[i].dLongitude,
                        dLatitude, dLongitude);

                    if (dist <= (m_AreasMelbetec[i].nRange * 1.01 + dAccuracy * 2.0))
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            return bRet;
        }


        /// <summary>
        /// Overwrites slot 0, so only the latest exception area is kept.
        /// </summary>
        public void AddExceptionArea(double dLatitude, double dLongitude)
        {
            if (null != m_ExceptionAreas)
            {
                m_ExceptionAreas[0].dLatitude = dLatitude;
                m_ExceptionAreas[0].dLongitude = dLongitude;
                m_ExceptionAreas[0].nRange = m_nExceptionRange;
            }
        }

        public void ClearExceptionArea()
        {
            // Zeroed slots have nRange 0 and stop matching.
            if (null != m_ExceptionAreas) Array.Clear(m_ExceptionAreas, 0, m_ExceptionAreas.Length);
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool CheckExceptionInterval()
        {
            System.DateTimeOffset dtCur = System.DateTimeOffset.Now;
            // True while now is at or before the end time, so the end moment itself still counts.
            return !(m_dtoEndTimeOfExceptionInterval < dtCur);
        }

        public void SetExceptionIntervalTime(int nMinutes)
        {
            // Counted from now; CheckGeofenceArea passes m_nExceptionInterval, which is 10 by
            // default.
            m_dtoEndTimeOfExceptionInterval = System.DateTimeOffset.Now.AddMinutes(nMinutes);
        }

        public void SetNoActionTime(int nSec)
        {
            // Counted in seconds from now; the constructor passes 180.
            m_dtoEndTimeOfNoAction = System.DateTimeOffset.Now.AddSeconds(nSec);
        }

        [return: MarshalAsAttribute(UnmanagedType.I1)]
        public bool IsNoActionTime()
        {
            System.DateTimeOffset dtCur = System.DateTimeOffset.Now;
            // Same at-or-before rule as CheckExceptionInterval.
            return !(m_dtoEndTimeOfNoAction < dtCur);
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;       // for Marshaling C# to C++ Native DLL

namespace CalnoRex
{
    // This class handles the SIM information.
    class WrapTDMBN:IDisposable
    {
        #region Constructor/Destructor
        /// <summary>
        /// Initialization failure is only logged, so construction never throws and a failed init
        /// shows up only in the debug log.
        /// </summary>
        public WrapTDMBN()
        {
            // Initialize the TD MBN library
            try
            {
                NativeMethods.TDMBNInit();
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called, so the native library is still terminated for an
        /// object dropped without disposing.
        /// </summary>
        ~WrapTDMBN()
        {
            Dispose(false);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get SIM information as string
        /// </summary>
        /// <param name="strTelno">phone number</param>
        /// <param name="strImsi">IMSI</param>
        /// <param name="strIccid">ICCID</param>
        public uint GetSimInfo(ref string strTelno, ref string strImsi, ref string strIccid)
        {
            // The ref strings change only on SUCCESS; on any other code the caller's values stay
            // as passed in.
            string strSimInfo = "";
            uint Ret = GetSimInfo(ref strSimInfo);

            if (Ret == (uint)TD_MBN_RET.SUCCESS)
            {
                // The parameters here run Telno, Imsi, Iccid, but the native string carries phone
                // number, ICCID, IMSI; ParseData maps positions to names.
                ParseData(strSimInfo, ref strTelno, ref strImsi, ref strIccid);
            }
            return Ret;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);      // called by user code
            GC.SuppressFinalize(this);    // Remove from Finalizer queue
        }

        /// <summary>
        /// Termination is attempted whether or not the flag is set, and errors are logged rather
        /// than thrown, which keeps the finalizer path from raising.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Terminate the TD MBN library
            try
            {
                NativeMethods.TDMBNTerm();
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
            }
        }

        #endregion

        #region Static/Protected Methods

        /// <summary>
        /// Get SIM information as one string
        /// </summary>
        /// <param name="sSimInfo">phone number, ICCID and IMSI, which are divided by ","</param>
        protected uint GetSimInfo(ref string sSimInfo)
        {
            uint ret = 0;       // Init Error

            // Get the SIM information from the TD MBN library
            try
            {
                // 256 characters are reserved, and that capacity is passed as the buffer length so
                // the native side knows how much room it has.
                StringBuilder strBuf = new StringBuilder(256);
                ret = NativeMethods.TDMBNGetSMSInfo(strBuf, (uint)strBuf.Capacity);

                // Only SUCCESS copies the buffer; PARAM, APPID, HANDLE and any other code leave
                // sSimInfo unchanged and are returned as is.
                switch (ret)
                {
                    case (uint)TD_MBN_RET.SUCCESS:
                        sSimInfo = strBuf.ToString();
                        break;
                    case (uint)TD_MBN_RET.PARAM:
                        break;
                    case (uint)TD_MBN_RET.APPID:
                        break;
                    case (uint)TD_MBN_RET.HANDLE:
                        break;
                }
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.critical, ex);
                // An exception replaces whatever the native call returned, so callers see 0 rather
                // than a stale code.
                ret = 0;       // Init Error
            }
            return ret;
        }

        /// <summary>
        /// Parse the target string
        /// </summary>
        protected void ParseData(string strData, ref string Telno, ref string Imsi, ref string Iccid)
        {
            Telno = "";
            Imsi = "";
            Iccid = "";

            // Fields are positional: "a,b,c" gives Telno a, Iccid b, Imsi c. Missing fields stay
            // empty and extra ones are ignored.
            string[] strArray = strData.Split(new char[] { ',' });
            if (strArray == null)
                return;

            if (strArray.Count() > 0)
                Telno = strArray[0];
            if (strArray.Count() > 1)
                Iccid = strArray[1];
            if (strArray.Count() > 2)
                Imsi = strArray[2];
        }

        #endregion

        #region Native Class

        /// <summary>
        /// Declaration for Native class
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("TDMBN.DLL")]
            public static extern uint TDMBNInit();
            [DllImport("TDMBN.DLL")]
            public static extern uint TDMBNTerm();
            /// <summary>
            /// Unicode charset with LPWStr passes the builder as a wide-char buffer that the native
            /// side fills in place.
            /// </summary>
            [DllImport("TDMBN.DLL", CharSet = CharSet.Unicode)]
            public static extern uint TDMBNGetSMSInfo(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buff, 
                uint bufflen );
        }

        #endregion
    }
}

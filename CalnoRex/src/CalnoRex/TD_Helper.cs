/*
 * Exposes profile-setting, encryption and service-signalling routines of a native helper library
 * through P/Invoke. Two managed wrappers cover the profile reads: if the native call throws, for
 * instance because the library or entry point is missing, they fall back to the caller's default.
 * All other entry points are called straight through NativeMethods, and their exceptions
 * propagate. Every import marshals strings as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CalnoRex
{
    static class TD_Helper
    {
        /// <summary>
        /// Returns the native result, or nDefault reinterpreted as uint if the call throws, so a
        /// default of -1 comes back as 4294967295.
        /// </summary>
        public static uint TDGetPrivateProfileInt(
                    string lpAppName,
                    string lpKeyName,
                    int nDefault,
                    string lpFileName)
        {
            try
            {
                return NativeMethods.TDGetPrivateProfileInt(lpAppName, lpKeyName, nDefault, lpFileName);
            }
            catch (Exception)
            {
                return (uint)nDefault;
            }
        }


        /// <summary>
        /// If the native call throws, the buffer is reset to lpDefault and 0 is returned, whatever
        /// the length of lpDefault.
        /// </summary>
        public static uint TDGetPrivateProfileString(
                    string lpAppName,
                    string lpKeyName,
                    string lpDefault,
                    StringBuilder lpReturnedString,
                    uint nSize,
                    string lpFileName)
        {
            try
            {
                return NativeMethods.TDGetPrivateProfileString(lpAppName,
                                        lpKeyName,
                                        lpDefault,
                                        lpReturnedString,
                                        nSize,
                                        lpFileName);
            }
            catch (Exception)
            {
                lpReturnedString.Clear();
                lpReturnedString.Append(lpDefault);
            }
            return 0;
        }

        /// <summary>
        /// Each import is resolved on its first call. A missing library or export surfaces then as
        /// DllNotFoundException or EntryPointNotFoundException.
        /// </summary>
        public static class NativeMethods
        {
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern uint TDGetPrivateProfileInt(
                       string lpAppName,
                       string lpKeyName,
                       int nDefault,
                       string lpFileName);

            /// <summary>
            /// The StringBuilder is marshaled as a writable buffer sized by its capacity. nSize is
            /// passed through unchanged.
            /// </summary>
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern uint TDGetPrivateProfileString(
                       string lpAppName,
                       string lpKeyName,
                       string lpDefault,
                       StringBuilder lpReturnedString,
                       uint nSize,
                       string lpFileName);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDWritePrivateProfileString(
                        string lpAppName,
                        string lpKeyName,
                        string lpString,
                        string lpFileName);


            /// <summary>
            /// Fills a raw byte buffer rather than a string, so the caller decodes the returned
            /// names itself.
            /// </summary>
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern uint TDGetPrivateProfileSectionNames(
                    byte[] lpszReturnBuffer,
                    uint nSize,
                    string lpFileName);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDWritePrivateProfileInt(
                        string lpAppName,
                        string lpKeyName,
                        int nVal,
                        string lpFileName);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDDeleteProfile(string lpFileName);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDCopyProfile(string lpExistingFileName, string lpNewFileName, int bFailIfExists);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern uint TDGetProfileVersion(string lpFileName);

            /// <summary>
            /// A ref byte passes the address of one byte. Passing the first element of an array
            /// hands the native side the whole buffer, with its size in the matching length
            /// argument.
            /// </summary>
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDEncrypt(ref byte plain, uint plainLen, ref byte cipher, uint cipherLen);
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDEncryptString(string plain, string cipher, uint cipherLen);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDDecrypt(ref byte cipher, uint cipherLen, ref byte plain, uint plainLen);
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDDecryptString(string cipher, string plain, uint plainLen);

            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDSVC_CreateEventForAgentSettingsUpdate(string lpszName, int bCreate);
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDSVC_ExecuteGeofenceAction();
            /// <summary>
            /// A C# bool is marshaled as a 4-byte Win32 BOOL by default.
            /// </summary>
            [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
            public static extern int TDSVC_NotifyGeofenceViolation(bool violate, double latitude, double longitude, double accuracy);
        }
    }
}

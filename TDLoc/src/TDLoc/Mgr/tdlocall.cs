using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TDLoc.Mgr
{
    /// <summary>
    /// WaitSignals maps WaitAny indices onto these values. The numeric values do not match those
    /// indices, because index 0, the quit event, maps to terminate.
    /// </summary>
    public enum event_type
    {
        err = -1,
        timeout = 0,
        terminate = 1,
        reload = 2,
        location = 3,
        geofence = 4,
        /// <summary>
        /// Its value follows geofence, so it is 5. WaitSignals never returns it.
        /// </summary>
        reload2
    };
}

internal struct TDHelperDll
{
    /// <summary>
    /// GetPrivateProfileInt API wrapper.
    /// </summary>
    /// <param name="lpAppName"> A string containing an .ini file section name.</param>
    /// <param name="lpKeyName">A string containing the .ini file key name.</param>
    /// <param name="nDefault">The default value to return if the key name cannot be found in the specified initialization file.</param>
    /// <param name="lpFileName"> A string containing the name of the initialization file.</param>
    /// https://en.wikipedia.org/wiki/INI_file
    /// https://docs.microsoft.com/ko-kr/windows/win32/api/winbase/nf-winbase-getprivateprofileintw
    [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
    public static extern uint TDGetPrivateProfileInt(string lpAppName, string lpKeyName, UInt32 nDefault, string lpFileName);


    /// <summary>
    /// GetPrivateProfileString API Wrapper.
    /// </summary>
    /// <param name="lpAppName">Section name.</param>
    /// <param name="lpKeyName">Key name.</param>
    /// <param name="lpDefault">The default string.</param>
    /// <param name="lpReturnedString">he returned string.</param>
    /// <param name="nSize">The size of the buffer for the returned string.</param>
    /// <param name="lpFileName">The name of ini file.</param>
    /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-getprivateprofilestringw
    [DllImport("TDHelper.dll", CharSet = CharSet.Unicode)]
    public static extern uint TDGetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName); // lpReturnedString MUST be a StringBuilder type.

    
    /// <summary>
    /// WAinAgent API Wrapper.
    /// </summary>
    /// <param name="lpszName">The event name`</param>
    /// <param name="bCreate">0 id false and non-0 in true.</param>
    /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-openeventw
    /// https://docs.microsoft.com/en-us/windows/win32/api/synchapi/nf-synchapi-setevent
    [DllImport("TDHelper.dll", CharSet=CharSet.Unicode)]
    public static extern int TDSVC_CreateEventForAgentSettingsUpdate(string lpszName, Int32 bCreate);


    /// <summary>
    /// WAinAgent API Wrapper.
    /// </summary>
    [DllImport("TDHelper.dll", CharSet =CharSet.Unicode)]
    public static extern int TDSVC_ExecuteGeofenceAction();
}

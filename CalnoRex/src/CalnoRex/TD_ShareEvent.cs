/*
 * Signals between processes through named auto-reset events. A waiter calls WaitEvent, which
 * creates or opens the event with an Everyone ACL and blocks on it. A signaller calls SignalEvent,
 * which only opens an existing event, so it fails unless some handle to that name is still open
 * somewhere. Both return 0 on success and the exception's HResult on failure, and WaitEvent
 * returns -1 on timeout.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace CalnoRex
{
    static class TD_ShareEvent
    {
        public static EventWaitHandle CreateEventWaitHandle(string strEventName)
        {
            try
            {
                // Same ACL shape as TD_Mutex: Everyone may wait and set, but may not change
                // permissions.
                var securitySid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                var securityWH = new EventWaitHandleSecurity();
                var everyOneAccess = new EventWaitHandleAccessRule(securitySid,
                                                                    EventWaitHandleRights.Modify |
                                                                    EventWaitHandleRights.Synchronize,
                                                                    AccessControlType.Allow);
                securityWH.AddAccessRule(everyOneAccess);


                var DenyRule = new EventWaitHandleAccessRule(securitySid,
                                                            EventWaitHandleRights.ChangePermissions,
                                                            AccessControlType.Deny);
                securityWH.AddAccessRule(DenyRule);


                bool CreatedNew = false;
                // The event starts unsignalled. Auto-reset means one Set releases one waiter and
                // then clears itself. If no one is waiting, the event stays set until the next
                // wait. An existing event of that name is opened as is, and CreatedNew is ignored.
                EventWaitHandle ewh = new EventWaitHandle(false,
                                                            EventResetMode.AutoReset,
                                                            strEventName,
                                                            out CreatedNew,
                                                            securityWH);
                return ewh;
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.error, ex);
            }
            // Reached only after a logged failure, so callers get null.
            return null;
        }

        public static int SignalEvent(string strEventName)
        {
            int iRet = -1;
            try
            {
                // OpenExisting throws WaitHandleCannotBeOpenedException when no event of that name
                // exists, and that exception's HResult becomes the return value.
                using (EventWaitHandle ewh = EventWaitHandle.OpenExisting(strEventName))
                {
                    ewh.Set();
                    iRet = 0;
                }
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.error, ex);
                iRet = Convert.ToInt32(
                    typeof(Exception).InvokeMember("HResult", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, ex, null, CultureInfo.InvariantCulture)
                );
            }
            return iRet;
        }

        /// <returns>
        /// 0 : success,
        /// -1 : timeout,
        /// etc.: hresult
        /// </returns>
        public static int WaitEvent(string strEventName, int millisecondsTimeout = Timeout.Infinite)
        {
            // Disposing the handle after the wait drops this process's reference. The named event
            // lives only while some process keeps a handle open.
            int iRet = 0;
            try
            {
                using (EventWaitHandle ewh = CreateEventWaitHandle(strEventName))
                {
                    // With the default Timeout.Infinite (-1), WaitOne blocks until signalled and
                    // never reports a timeout.
                    if (ewh.WaitOne(millisecondsTimeout) == false)
                        iRet = -1;
                }
            }
            catch (Exception ex)
            {
                TD_Debug.WriteLine(TD_Debug.LEVEL.error, ex);
                iRet = Convert.ToInt32(
                    typeof(Exception).InvokeMember("HResult", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, ex, null, CultureInfo.InvariantCulture)
                );
            }

            return iRet;
        }
    }
}

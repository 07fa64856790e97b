/*
 * Creates named kernel wait objects that other processes can open. Each gets an access list that
 * lets the Everyone SID wait on and signal it but denies it any change to the permissions. A name
 * that already exists opens the existing object, and the ref overload of CreateMutex reports
 * through bCreateNew whether this call created it.
 */
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;

class CTDLoc_Util
{
    public static EventWaitHandle CreateEventWaitHandle(string strEventName)
    {
        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        var security = new EventWaitHandleSecurity();
        var allow_event_rules = new EventWaitHandleAccessRule(sid, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
        security.AddAccessRule(allow_event_rules);
        var deny_event_rules = new EventWaitHandleAccessRule(sid, EventWaitHandleRights.ChangePermissions, AccessControlType.Deny);
        security.AddAccessRule(deny_event_rules);
        bool bCreateNew = false;
        // Auto-reset and initially unsignaled; whether the event was newly created is discarded.
        return new EventWaitHandle(false, EventResetMode.AutoReset, strEventName, out bCreateNew, security);
    }

    public static Mutex CreateMutex(bool bInitiallyOwned, string strMutexName, ref bool bCreateNew)
    {
        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        var security = new MutexSecurity();
        var allow_mutex_rules = new MutexAccessRule(sid, MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
        security.AddAccessRule(allow_mutex_rules);
        var deny_mutex_rules = new MutexAccessRule(sid, MutexRights.ChangePermissions, AccessControlType.Deny);
        security.AddAccessRule(deny_mutex_rules);
        // bInitiallyOwned takes effect only when this call creates the mutex.
        return new Mutex(bInitiallyOwned, strMutexName, out bCreateNew, security);
    }

    public static Mutex CreateMutex(bool bInitiallyOwned, string strMutexName)
    {
        bool bCreateNew = false;
        // For callers that don't need to know whether the mutex already existed.
        return CreateMutex(bInitiallyOwned, strMutexName, ref bCreateNew);
    }
}

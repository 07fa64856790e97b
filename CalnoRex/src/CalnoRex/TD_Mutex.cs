/*
 * Creates named mutexes that the Everyone group may wait on and release, and wraps holding one in
 * a disposable scope. CreateMutex creates the mutex or opens an existing one and reports which
 * happened. TD_LockMutex waits in its constructor and releases in Dispose, so a using block forms
 * a cross-process critical section.
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalnoRex
{
    static class TD_Mutex
    {
        public static Mutex CreateMutex(bool bInitiallyOwned,
            string strMutexName)
        {
            bool bNew = false;

            // The created-new flag is discarded.
            return CreateMutex(bInitiallyOwned, strMutexName, out bNew);
        }

        public static Mutex CreateMutex(bool bInitiallyOwned, 
            string strMutexName,            
            out bool bCreateMutex)
        {
            Mutex mutexInstance = null;

            try
            {
                // 뮤텍스를 수정할 권한이 생겼지만 아직 얻지는 않은 경우
                // 이벤트를 수행할 권한이 생겼음을 의미함.
                SecurityIdentifier securitySid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Everyone gets Synchronize and Modify, so other processes can wait on and release
                // the mutex. Everyone is denied ChangePermissions, so they cannot alter its ACL.
                MutexSecurity securityM = new MutexSecurity();
                MutexAccessRule everyOneAccess = new MutexAccessRule(securitySid,
                                                                    MutexRights.Modify | MutexRights.Synchronize,
                                                                    AccessControlType.Allow);
                securityM.AddAccessRule(everyOneAccess);


                MutexAccessRule DenyRule = new MutexAccessRule(securitySid,
                                                            MutexRights.ChangePermissions,
                                                            AccessControlType.Deny);
                securityM.AddAccessRule(DenyRule);

                // If the name already exists, the existing mutex is opened, bCreateMutex is false
                // and securityM is not applied.
                mutexInstance = new Mutex(bInitiallyOwned, strMutexName, out bCreateMutex, securityM);
                return mutexInstance;
            }
            catch (Exception ex)
            {
                // On any failure, such as the name being held by another kind of object or access
                // being denied, the method returns null with bCreateMutex false. Callers must
                // check for null.
                TD_Debug.WriteLine(TD_Debug.LEVEL.error, ex);
                bCreateMutex = false;
            }
            return mutexInstance;
        }
    }

    /// <summary>
    /// Dispose must run on the thread that ran the constructor. ReleaseMutex throws
    /// ApplicationException on any thread that does not own the mutex.
    /// </summary>
    class TD_LockMutex : IDisposable
    {
        Mutex m_mutexLock = null;

        /// <summary>
        /// TD_LockMutex 생성자
        /// </summary>
        /// <param name="mtx">Mutex 개체</param>
        public TD_LockMutex(Mutex mtx)
        {
            // A null mutex makes the lock a no-op, and Dispose then releases nothing.
            if (mtx == null)
                return;

            m_mutexLock = mtx;
            m_mutexLock.WaitOne();
        }

        /// <summary>
        /// Dispose(false) does nothing. A lock that is never disposed stays held until its owning
        /// thread ends, and the mutex is then abandoned.
        /// </summary>
        ~TD_LockMutex()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Deterministic
            if (disposing)
            {
                try
                {
                    // Managed만 적용됨
                    if (m_mutexLock != null)
                    {
                        m_mutexLock.ReleaseMutex();
                    }
                }
                catch (ApplicationException ex)
                {
                    // Also reached on a second Dispose, whose extra ReleaseMutex throws once the
                    // mutex is no longer owned.
                    TD_Debug.WriteLine(TD_Debug.LEVEL.error, ex);
                }
            }

            // Non-Deterministic
            // no unmanaged code
        }
    }
}

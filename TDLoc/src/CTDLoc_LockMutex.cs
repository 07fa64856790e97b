/*
 * Scoped lock over a Mutex: the constructor blocks in WaitOne and Dispose releases it, so create
 * and dispose it on the same thread.
 */
using System;

using System.Threading;

class CTDLoc_LockMutex : IDisposable
{
    protected Mutex m_mutexLock;

    public CTDLoc_LockMutex(Mutex m)
    {
        m_mutexLock = m;
        m.WaitOne();
    }

    void ReleaseMutex()
    {
        m_mutexLock.ReleaseMutex();
    }

    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing)
            m_mutexLock.ReleaseMutex();
    }

    #region IDisposable メンバ

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}

using System;
using System.Threading;

namespace MeldeRix.Util
{
    /// <summary>
    /// Tries to take a lock without waiting and releases it on Dispose if it was taken. Check
    /// LockAcquired before touching what the lock guards.
    /// </summary>
    public sealed class AutoLockTry : IDisposable
    {
        private readonly object m_lockObject;

        public AutoLockTry(object lockObject)
        {
            m_lockObject = lockObject;
            LockAcquired = Monitor.TryEnter(lockObject);
        }

        public bool LockAcquired { get; private set; }

        public void Dispose()
        {
            if (LockAcquired)
            {
                LockAcquired = false;
                Monitor.Exit(m_lockObject);
            }
        }
    }
}

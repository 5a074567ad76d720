using System;
using System.Threading;

namespace ElroLio.Extensions.MonitorLockExtensions
{
    public static class PfzMonitorLockExtensions
    {
        /// <summary>
        /// Milliseconds to wait for the lock.
        /// </summary>
        private const int LockTimeout = 1000;

        /// <summary>
        /// Runs action holding the lock, waiting at most LockTimeout for it. If the lock cannot be
        /// taken in time, action does not run and a TimeoutException is thrown.
        /// </summary>
        public static void TryLockWithTimeout(object lockObject, Action action)
        {
            if (!Monitor.TryEnter(lockObject, LockTimeout))
            {
                throw new TimeoutException();
            }

            try
            {
                action();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
    }
}

using System;
using System.Threading;

namespace ElroLio.Threading
{
    public static class AbortSafe
    {
        /// <summary>
        /// Runs action holding the lock. The lock is released even if the thread is aborted right
        /// after taking it.
        /// </summary>
        public static void Lock(object lockObject, Action action)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                action();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// As Lock, but the whole locked section runs inside a finally block, where a thread abort
        /// waits until it has finished.
        /// </summary>
        public static void UnabortableLock(object lockObject, Action action)
        {
            try
            {
            }
            finally
            {
                Lock(lockObject, action);
            }
        }

        /// <summary>
        /// Runs action inside a finally block, so a thread abort waits until it has finished.
        /// </summary>
        public static void Run(Action action)
        {
            try
            {
            }
            finally
            {
                action();
            }
        }
    }
}

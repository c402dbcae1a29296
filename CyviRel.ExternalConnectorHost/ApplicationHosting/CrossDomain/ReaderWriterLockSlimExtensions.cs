using System;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Takes a <see cref="ReaderWriterLockSlim"/> for the scope of a using block; the lock is
    /// exited on the same thread when the returned object is disposed.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// How long Read() and Write() wait for the lock before giving up.
        /// </summary>
        public const int DefaultTimeoutInMilliseconds = 10000;

        /// <summary>
        /// Enters the read lock.
        /// </summary>
        /// <exception cref="TimeoutException">The lock was not acquired within the default timeout.</exception>
        public static IDisposable Read(this ReaderWriterLockSlim rwLock)
        {
            if (!rwLock.TryEnterReadLock(DefaultTimeoutInMilliseconds))
            {
                throw new TimeoutException("Timed out waiting for a read lock.");
            }
            return new LockScope(rwLock.ExitReadLock);
        }

        /// <summary>
        /// Enters the write lock.
        /// </summary>
        /// <exception cref="TimeoutException">The lock was not acquired within the default timeout.</exception>
        public static IDisposable Write(this ReaderWriterLockSlim rwLock)
        {
            return rwLock.Write(DefaultTimeoutInMilliseconds);
        }

        /// <summary>
        /// Enters the write lock, waiting at most the given time.
        /// </summary>
        /// <exception cref="TimeoutException">The lock was not acquired within the timeout.</exception>
        public static IDisposable Write(this ReaderWriterLockSlim rwLock, int millisecondsTimeout)
        {
            if (!rwLock.TryEnterWriteLock(millisecondsTimeout))
            {
                throw new TimeoutException("Timed out waiting for a write lock.");
            }
            return new LockScope(rwLock.ExitWriteLock);
        }

        /// <summary>
        /// Exits the lock once, on the first Dispose.
        /// </summary>
        private sealed class LockScope : IDisposable
        {
            private Action exit;

            public LockScope(Action exit)
            {
                this.exit = exit;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref this.exit, null)?.Invoke();
            }
        }
    }
}

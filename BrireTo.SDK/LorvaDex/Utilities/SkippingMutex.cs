/*
 * A lock with a single holder, whose callers can choose to wait for it or give up. A successful
 * acquire stores a Lock in _currentLock and returns it; disposing that Lock clears the field and
 * completes its task, which wakes async waiters. A failed attempt returns a FailedLock whose
 * Acquired is false, so callers check Acquired instead of catching exceptions. _mutexKey guards
 * the check-and-set of _currentLock, and _waiting counts callers that are looping in AcquireLock
 * or AcquireLockAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SkippingMutex
    {

        /// <summary>
        /// Extends TaskCompletionSource&lt;bool&gt; so the held lock is also the task that waiters
        /// await until it is released.
        /// </summary>
        public class Lock : TaskCompletionSource<bool>, ILock
        {
            private readonly SkippingMutex _parent;

            public bool Acquired => true;

            public Lock(SkippingMutex parent) => _parent = parent;

            public void Dispose()
            {
                _parent._currentLock = null;
                // The task completes only after _currentLock is cleared, so a woken waiter that
                // retries TryAcquireLock finds the slot free.
                SetResult(true);
            }
        }

        public class FailedLock : ILock
        {
            public bool Acquired => false;
            public void Dispose() { }
        }

        private object _mutexKey = new object();
        private int _waiting = 0;
        private Lock _currentLock = null;

        public ILock TryAcquireLock()
        {
            ILock result = null;
            lock (_mutexKey)
            {
                if (_currentLock == null)
                {
                    result = _currentLock = new Lock(this);
                }
                else
                {
                    result = new FailedLock();
                }
            }

            return result;
        }

        /// <summary>
        /// If another caller holds the lock, this waits for that holder to release it but never
        /// takes the lock afterwards. The caller gets a FailedLock, so concurrent work is skipped
        /// instead of queued.
        /// </summary>
        public async Task<ILock> TryAcquireLockAsync()
        {
            ILock result = null;
            lock (_mutexKey)
            {
                if (_currentLock == null)
                {
                    result = _currentLock = new Lock(this);
                }
            }

            if (result == null)
            {
                Lock existingLock = null;
                lock (_mutexKey)
                {
                    existingLock = _currentLock;
                }

                if(existingLock != null)
                {
                    await existingLock.Task;
                }
            }

            return result ?? new FailedLock();
        }

        /// <summary>
        /// With Always, the caller polls every 250 ms until it gets the lock. With NextInLine, it
        /// waits only if no other caller is already waiting. Otherwise, and for any other rule, it
        /// returns the FailedLock at once. checkin sees the result of every attempt, including the
        /// failed ones.
        /// </summary>
        public ILock AcquireLock(MutexWaitRule waitRule = MutexWaitRule.Always, Action<ILock> checkin = null)
        {
            var newLock = TryAcquireLock();
            checkin?.Invoke(newLock);
            if (!newLock.Acquired)
            {
                if (waitRule == MutexWaitRule.Always || (waitRule == MutexWaitRule.NextInLine && _waiting == 0))
                {
                    lock (_mutexKey)
                    {
                        _waiting++;
                    }

                    while (!newLock.Acquired)
                    {
                        newLock = TryAcquireLock();
                        checkin?.Invoke(newLock);
                        if (!newLock.Acquired)
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(250));
                        }
                    }

                    lock (_mutexKey)
                    {
                        _waiting--;
                    }
                }
            }

            return newLock;
        }

        /// <summary>
        /// Same rules as AcquireLock, but between attempts it awaits the holder's task instead of
        /// sleeping, then retries, because another waiter may take the lock first.
        /// </summary>
        public async Task<ILock> AcquireLockAsync(MutexWaitRule waitRule = MutexWaitRule.Always)
        {
            var newLock = TryAcquireLock();
            if (!newLock.Acquired)
            {
                if (waitRule == MutexWaitRule.Always || (waitRule == MutexWaitRule.NextInLine && _waiting == 0))
                {
                    lock (_mutexKey)
                    {
                        _waiting++;
                    }

                    while (!newLock.Acquired)
                    {
                        newLock = TryAcquireLock();
                        if (!newLock.Acquired)
                        {
                            var task = _currentLock;
                            if (task != null)
                            {
                                await task.Task;
                            }
                        }
                    }

                    lock (_mutexKey)
                    {
                        _waiting--;
                    }
                }
            }
            return newLock;
        }
    }
}

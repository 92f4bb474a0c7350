using System;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    #region Class Declaration

    /// <summary>
    /// Documentation for CustomSemaphore
    /// </summary>
    /// <revision>
    /// v2.0 new
    /// </revision>
    /// <history>
    /// v2.0 25-May-2019 Commenced clearing warnings
    /// </history>
    public class CustomSemaphore : IDisposable
    {
        #region Constructors

        /// <param name="mutex"></param>
        /// <revision>
        /// v2.0 new
        /// </revision>
        public CustomSemaphore(AutoResetEvent mutex)
        {
            // A shared event must already be signalled, or no caller can enter.
            _mutex = mutex;
        }

        /// <revision>
        /// v2.0 new
        /// </revision>
        public CustomSemaphore()
            : this(new AutoResetEvent(true))
        {
            // The event starts signalled so the first caller enters at once.
            _ownsMutex = true;
        }

        #endregion

        #region Private Fields

        private AutoResetEvent _mutex;
        private bool _ownsMutex;
        
        #endregion

        #region  Public Methods

        /// <summary>
        /// This method supports CustomSemaphore
        /// </summary>
        /// <returns></returns>
        /// <revision>
        /// v2.0 new
        /// </revision>
        public IDisposable LockOrWait()
        {
            // An AutoResetEvent has no owning thread, so entering again on the same thread before
            // disposal blocks forever.
            _mutex.WaitOne();
            return new CriticalSectionLifeSpan(_mutex);
        }

        /// <param name="timeout"></param>
        /// <param name="acquired"></param>
        /// <returns></returns>
        /// <revision>
        /// v2.0 new
        /// </revision>
        public IDisposable LockOrWait(TimeSpan timeout, out bool acquired)
        {
            acquired = _mutex.WaitOne(timeout);
            // On timeout the handle holds no event, so disposing it never signals a lock this
            // caller does not hold.
            return new CriticalSectionLifeSpan(acquired ? _mutex : null);
        }

        /// <param name="acquired"></param>
        /// <returns></returns>
        /// <revision>
        /// v2.0 new
        /// </revision>
        public IDisposable LockOrSkip(out bool acquired)
        {
            // A zero timeout takes the signal only if it is already set and never blocks.
            acquired = _mutex.WaitOne(0);
            return new CriticalSectionLifeSpan(acquired ? _mutex : null);
        }
        #endregion

        #region Plumbing

        /// <summary>
        /// CriticalSectionLifeSpan Documentation
        /// </summary>
        /// <revision>
        /// v2.0 new
        /// </revision>
        /// <history>
        /// v2.0 25-May-2019 Commenced clearing warnings.
        /// </history>
        private class CriticalSectionLifeSpan : IDisposable
        {
            #region Constructors

            /// <param name="mutex"></param>
            /// <revision>
            /// v2.0 new
            /// </revision>
            public CriticalSectionLifeSpan(AutoResetEvent mutex)
            {
                _mutex = mutex;
            }

            #endregion

            #region Private Fields

            private AutoResetEvent _mutex;

            #endregion

            #region Plumbing

            /// <revision>
            /// v2.0 new
            /// </revision>
            public void Dispose()
            {
                // Set lets exactly one waiter through, or leaves the event signalled for the next
                // caller. The event is null after a failed attempt, so nothing happens then.
                _mutex?.Set();
            }
            #endregion
        }

        private bool _disposedValue;

        /// <param name="disposing"></param>
        /// <revision>
        /// v2.0 new
        /// </revision>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // A shared event stays open for its other users. Only an event created by this
                // object is disposed here.
                if (disposing && _ownsMutex)
                {
                    _mutex?.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <revision>
        /// v2.0 new
        /// </revision>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
    #endregion
}

using System;
using System.Threading;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Holds a named mutex for the whole life of the instance, and Dispose releases it.
    /// Construction blocks until the mutex is acquired or the wait times out.
    /// </summary>
    public class SingleAccessResource : IDisposable
    {
        // NOTE: The mutex is global, so it also applies across processes (i.e., separate instances of exe)
        private static string DefaultResourceId = Assembly.GetExecutingAssembly().FullName;

        private Mutex _mutex;
        private bool _hasHandle = false;
        private bool isDisposed = false;

        /// <summary>
        /// Create basic mutex instance
        /// </summary>
        /// <exception cref="TimeoutException"></exception>
        public SingleAccessResource() : this(0)
        {
        }

        /// <summary>
        /// Create a Singleton access mutex
        /// </summary>
        /// <param name="timeOut">Delay to enter mutex, -1 for no timeout (may block UI or logic thread)</param>
        /// <exception cref="TimeoutException"></exception>
        public SingleAccessResource(int timeOut) : this(timeOut, DefaultResourceId)
        {
        }

        /// <summary>
        /// Create a Singleton access mutex against the specified resource
        /// </summary>
        /// <param name="resourceId">Name of resource for mutex creation, must not be null or empty</param>
        /// <param name="timeOut">Delay to enter mutex, -1 for no timeout (may block UI or logic thread)</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="TimeoutException"></exception>
        public SingleAccessResource(int timeOut, string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                throw new ArgumentNullException("resourceId cannot be null or empty!");
            }

            // The Global prefix makes the name visible across sessions. The braces are part of the
            // name, for example "Global\{X}".
            string mutexName = $@"Global\{{{resourceId}}}";
            _mutex = new Mutex(false, mutexName, out bool _);
            try
            {
                // Any negative value means wait forever, not only -1. A timeout of 0 only tries
                // once without waiting.
                timeOut = timeOut < 0 ? Timeout.Infinite : timeOut;
                _hasHandle = _mutex.WaitOne(timeOut, false);
                if (_hasHandle == false)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleAccessResource");
                }
            }
            catch (AbandonedMutexException ex)
            {
                string errorMsg = ex.Message;
                _hasHandle = true;
            }
        }

        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (_mutex != null)
                    {
                        // ReleaseMutex is called only when the handle was acquired, because
                        // releasing an unowned mutex throws. It must run on the thread that
                        // acquired it.
                        if (_hasHandle)
                        {
                            _mutex.ReleaseMutex();
                        }
                        _mutex.Close();
                    }
                }

                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}

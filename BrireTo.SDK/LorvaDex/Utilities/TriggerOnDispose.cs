/*
 * Pairs a value with an asynchronous callback that is started when the wrapper is disposed. The
 * value is disposed as well when it implements IDisposable, and repeated disposals do nothing.
 */
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class TriggerOnDispose<T> : IDisposable
    {
        private readonly Func<Task> _action;
        private bool _disposedValue;

        public TriggerOnDispose(T data, Func<Task> action)
        {
            Data = data;
            _action = action;
        }

        public T Data { get; }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The returned task is not awaited, so Dispose can return before the callback
                    // finishes.
                    _action?.Invoke();
                    if (Data is IDisposable data)
                    {
                        data?.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

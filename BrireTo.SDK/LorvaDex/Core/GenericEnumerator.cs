using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// GenericEnumerator is a foreach enumerator for pulling out known interfaces or explicit classes from a list
    /// </summary>
    public class GenericEnumerator<T> : IEnumerator<T> where T : class
    {
        /// <summary>
        /// -1 means before the first element, so Current is null until MoveNext is called.
        /// </summary>
        private int _skipped = -1;
        private IList<T> _conns;
        /// <summary>
        /// Each read walks the list with Skip, so a full pass costs quadratic time.
        /// </summary>
        public T Current => _skipped < 0 ? null :
            _conns.Skip(_skipped).Take(1).FirstOrDefault();
        object IEnumerator.Current => Current;

        public GenericEnumerator(IList<T> conns)
        {
            _conns = conns;
        }
        public void Dispose()
        {
            // After Dispose, calling MoveNext throws because the list is null.
            _conns = null;
            _skipped = -1;
        }
        public bool MoveNext()
        {
            ++_skipped;
            return _skipped < _conns.Count;
        }
        public void Reset()
        {
            _skipped = -1;
        }
    }
}

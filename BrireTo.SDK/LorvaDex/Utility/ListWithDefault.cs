using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utility
{
    /// <summary>
    /// A list whose indexer gives the default value for an index outside the list.
    /// </summary>
    public class ListWithDefault<T> : List<T>
    {
        private readonly T _default;

        public ListWithDefault(T defaultValue)
        {
            _default = defaultValue;
        }

        public new T this[int index]
        {
            get { return index >= 0 && index < Count ? base[index] : _default; }
            set { base[index] = value; }
        }
    }
}

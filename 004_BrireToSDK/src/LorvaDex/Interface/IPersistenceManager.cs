using System;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The store of the options: values by sub key and value name.
    /// </summary>
    public interface IPersistenceManager
    {
        T Get<T>(string subKey, string valName, T defVal);

        T Get<K, T>(string subKey, K valName, T defVal) where K : Enum;

        bool TryGet<T>(string subKey, string valName, out T result);

        bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum;

        void Set<T>(string subKey, string valName, T val);

        void Set<K, T>(string subKey, K valName, T val) where K : Enum;
    }
}

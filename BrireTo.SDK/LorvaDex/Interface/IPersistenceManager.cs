using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The store of the options: values by sub key and value name.
    /// </summary>
    public interface IPersistenceManager
    {
        /// <summary>
        /// Raised when the stored options change, with the kinds of options that changed.
        /// </summary>
        event EventHandler<OptionChangeType> OptionsChanged;

        string KeyRootPath { get; set; }

        string KeyBasePath { get; set; }

        string KeyCurrPath { get; }

        bool InManufacturing { get; }

        T Get<T>(string subKey, string valName, T defVal);

        T Get<K, T>(string subKey, K valName, T defVal) where K : Enum;

        bool TryGet<T>(string subKey, string valName, out T result);

        bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum;

        void Set<T>(string subKey, string valName, T val);

        void Set<K, T>(string subKey, K valName, T val) where K : Enum;

        string GetPath(string subKey, string valName, string defVal);

        bool TryGetPath(string subKey, string valName, out string result);

        void DeleteAllSubkeys(string subKey, string altKeyBasePath = "");

        void DeleteSubkeyValue(string subKey, string val);

        List<string> GetListOfKeys(string subKey);

        /// <summary>
        /// All options as one JSON object, sections as nested objects.
        /// </summary>
        JObject ToJson();
    }
}

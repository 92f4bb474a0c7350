/*
 * Keeps a program's options as a JSON tree in memory, backed by a data store that is read when the
 * manager is built and rewritten whole on each change. Each constructor picks or builds the store
 * and fills the tree, then subscribes to the store's Changed event and starts monitoring. A change
 * runs RefreshOptions, which re-reads the store, swaps in the new tree and raises OptionsChanged
 * with flags for the folder settings that differ. Sections are addressed by slash-separated paths
 * that GetKeyObject resolves case-insensitively, and Set, SetPath and the delete methods write the
 * tree back to the store.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDStrings.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Provides persistence for the options of a program.  Monitors and broadcasts events if the underlying file is changed by an external source.
    /// </summary>
    public class OptionsFileManager : IPersistenceManager, IDisposable
    {
        /// <summary>
        /// Event to broadcast of changes of a specific subset of options.
        /// </summary>
        public event EventHandler<OptionChangeType> OptionsChanged;

        #region fields

        /// <summary>
        /// Options tree that RefreshOptions replaces wholesale; each write serializes all of it.
        /// </summary>
        private JObject _data;
        private IDataStore _dataStore;
        /// <summary>
        /// Gate set under _lock so that only one refresh runs at a time; it is cleared when the
        /// refresh task finishes.
        /// </summary>
        private bool _refreshing;
        private readonly ILdEnvironment _ldEnvironment;

        #endregion fields

        #region properties

        public string OptionsFileVersion
        {
            get
            {
                // The store is read only to see whether it holds any text; the version itself
                // comes from the in-memory tree. A missing Version gives null, and any exception
                // gives an empty string.
                try { return (string.IsNullOrEmpty(_dataStore.Read()) ? "" : (string)_data?["Version"]); }
                catch { }
                return "";
            }
        }

        public string KeyRootPath { get; set; }

        public string KeyBasePath { get; set; }

        public string KeyCurrPath { get; private set; }

        public bool InManufacturing
        {
            get { return _ldEnvironment.InManufacturing; }
        }

        #endregion properties

        /// <summary>
        /// Standard Constructor.  This is for program global options.
        /// </summary>
        /// <param name="dataStoreProvider"></param>
        [PreferredConstructor]
        public OptionsFileManager(IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
        {
            _ldEnvironment = ldEnvironment;
            // Global options live in "Options.json" in the provider's miscellaneous program-data
            // location.
            Initialize(dataStoreProvider.ProgDataMisc("Options.json"));
        }

        /// <summary>
        /// For local options loaded from a data store.
        /// </summary>
        /// <param name="dataStore"></param>
        public OptionsFileManager(IDataStore dataStore, ILdEnvironment ldEnvironment)
        {
            _ldEnvironment = ldEnvironment;
            Initialize(dataStore);
        }

        /// <summary>
        /// For options taken over from another persistence manager.  Shares the other manager's file
        /// if it is file based, otherwise copies its options into the program's Options.json.
        /// </summary>
        /// <param name="other"></param>
        public OptionsFileManager(IPersistenceManager other, IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
        {
            _ldEnvironment = ldEnvironment;;
            KeyRootPath = other.KeyRootPath;
            KeyBasePath = other.KeyBasePath;
            KeyCurrPath = other.KeyCurrPath;
            // A file-backed manager is shared by opening a new store on the same path and taking a
            // deep copy of its tree, with nothing written. Any other manager's options are copied
            // into Options.json, stamped with the current program version and written at once.
            if (other is OptionsFileManager manOther)
            {
                _dataStore = dataStoreProvider.CreateDataStore(manOther._dataStore.FullPath);
                _data = manOther.ToJson();
            }
            else
            {
                _dataStore = dataStoreProvider.ProgDataMisc("Options.json");
                try
                {
                    _data = other.ToJson();
                    // If ToJson throws or returns null, this indexer throws and the catch starts
                    // over with a tree holding only the version.
                    _data["Version"] = ldEnvironment?.BuigalneRo?.Version;
                }
                catch
                {
                    _data = new JObject() { ["Version"] = ldEnvironment?.BuigalneRo?.Version };
                }
                _dataStore.Write(_data.ToString());
            }
            // Monitoring starts only after _data is in place, because a refresh compares its
            // folder settings against it.
            SetupFileSystemWatcher();
        }


        #region methods


        private void Initialize(IDataStore dataStore)
        {
            _dataStore = dataStore;
            try
            {
                string data = _dataStore.Read();
                try
                {
                    // Empty content gives a fresh tree holding only the program version. Nothing
                    // is written until the first change.
                    _data = !string.IsNullOrEmpty(data) ? JObject.Parse(data) : new JObject { ["Version"] = _ldEnvironment?.BuigalneRo?.Version };
                }
                catch
                {
                    try
                    {
                        // Content that will not parse is copied to BadOptions.json beside the
                        // file, and any error from that copy is swallowed. The file itself stays
                        // as it is until the next write replaces it.
                        if (File.Exists(dataStore.FullPath))
                        {
                            File.WriteAllText(Path.Combine(Path.GetDirectoryName(dataStore.FullPath), "BadOptions.json"), data);
                        }
                    }
                    catch { }
                    _data = new JObject { ["Version"] = _ldEnvironment?.BuigalneRo?.Version };
                }
            }
            catch { }
            SetupFileSystemWatcher();
        }

        private void SetupFileSystemWatcher()
        {
            _dataStore.Changed += _dataStore_Changed;
            _dataStore.MonitorFile();
        }

        private async Task _dataStore_Changed(IDataStore dataStore)
        {
            await RefreshOptions();
        }


        public async Task RefreshOptions()
        {
            // Only the caller that flips _refreshing from false to true runs the refresh; other
            // callers return at once.
            bool refresh = false;
            lock (_lock)
            {
                if (!_refreshing)
                {
                    _refreshing = true;
                    refresh = true;
                }
            }
            if (refresh)
            {
                await Task.Run(
                    async () =>
                    {
                        int tryCount = 0;
                        // Waits 500 ms before the first read, then makes up to 10 attempts with no
                        // further delay. An empty read is parsed as "{}", so an emptied file
                        // yields an empty tree. Any read or parse exception counts as an attempt.
                        // If all 10 fail, the old tree stays and no event is raised.
                        await Task.Delay(500);
                        string newData = "";

                        while (string.IsNullOrEmpty(newData) && tryCount < 10)
                        {
                            try
                            {
                                newData = _dataStore.Read();
                                if (string.IsNullOrEmpty(newData))
                                {
                                    newData = "{}";
                                }
                                JObject newJson = JObject.Parse(newData);
                                OptionChangeType change = OptionChangeType.General;
                                // The old values are read through Get before _data is swapped, so
                                // this check must stay ahead of the assignment below. Example: old
                                // ConfigFolder "C:\A" and new file lacking it gives "C:\A" != "",
                                // so ConfigFolder is added to General.
                                if (Get("Options", "ConfigFolder", "") != ((string)newJson["Options"]?["ConfigFolder"] ?? ""))
                                {
                                    change |= OptionChangeType.ConfigFolder;
                                }

                                if (Get("Options", "DownloadFolder", "") != ((string)newJson["Options"]?["DownloadFolder"] ?? ""))
                                {
                                    change |= OptionChangeType.DataFolder;
                                }

                                _data = newJson;
                                // Raised on the Task.Run pool thread, not the caller's thread.
                                OptionsChanged?.Invoke(this, change);
                                LogFileStd.WriteLog("Options updated", LogType.GeneralLog, LogLevel.Info, LogOutputType.LogFile);
                            }
                            catch { newData = ""; ++tryCount; continue; }

                            break;
                        }

                        // A change signalled while a refresh is running starts no new refresh. It
                        // is seen only if it reached the store before that refresh's read.
                        _refreshing = false;
                    }
            );
            }
        }

        /// <summary>
        /// Removes the whole section at the path. An empty path resolves to the root and is
        /// skipped, so the root is never removed. A missing path does nothing, and so does a path
        /// that ends on a non-object.
        /// </summary>
        public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
        {
            JObject section = GetKeyObject(subKey);
            if (section != null && section != _data)
            {
                RemoveElement(section);
            }
        }

        public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum
        {
            DeleteSubkeyValue(subKey, val.ToString());
        }

        public void DeleteSubkeyValue(string subKey, string val)
        {
            JObject section = GetKeyObject(subKey);
            // The value name matches ignoring case. Only a scalar or array value is removed; a
            // child section with that name is left alone.
            if (section != null && section.TryGetValue(val, StringComparison.InvariantCultureIgnoreCase, out JToken valtok) && valtok.Type != JTokenType.Object)
            {
                RemoveElement(valtok);
            }
        }


        /// <summary>
        /// Retrieves an option
        /// </summary>
        /// <typeparam name="T">The type of the option</typeparam>
        /// <param name="subKey">Section </param>
        /// <param name="valName">Option Name</param>
        /// <param name="defVal">Default value if option is not found</param>
        /// <returns>The value of the option or the default if the option was not found.</returns>
        public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum
        {
            // Enum members are used by their ToString text, so member Foo reads key "Foo".
            return Get(subKey, valName.ToString(), defVal);
        }

        public T Get<T>(string subKey, string valName, T defVal)
        {
            // A missing key and a value that fails conversion both give defVal.
            if (!TryGet(subKey, valName, out T result))
            {
                result = defVal;
            }

            return result;
        }

        /// <summary>
        /// Gets a list of names of at a specified key or returns null if the key is not found
        /// </summary>
        /// <param name="subKey"></param>
        /// <returns></returns>
        public List<string> GetListOfKeys(string subKey)
        {
            // subKey is looked up directly on the root, case-sensitively and without splitting on
            // '/'. A missing key or a non-object value returns null.
            if (!(_data[subKey] is JObject section))
            {
                return null;
            }
            return section.Properties().Select(p => p.Name).ToList();
        }

        public string GetPath(string subKey, string valName, string defVal)
        {
            if (!TryGetPath(subKey, valName, out string path))
            {
                path = defVal;
            }
            return path;
        }

        public void SetPath(string subKey, string pathName, string path)
        {
            // Mapped drive paths are converted before storing.
            path = _ldEnvironment.ConvertMappedDrivePaths(path);
            Set(subKey, pathName, path);
        }

        public void Set<K, T>(string subKey, K valName, T val) where K : Enum
        {
            Set(subKey, valName.ToString(), val);
        }

        public void Set<T>(string subKey, string valName, T val)
        {
            // Missing sections along the path are created. parent is null only when an existing
            // step is not an object. The store is written only when the converted value's text
            // differs from the current one, so setting an equal value writes nothing.
            JObject parent = GetKeyObject(subKey, true);
            if (parent != null && val.Convert(out JToken result) && parent[valName]?.ToString() != result?.ToString())
            {
                parent[valName] = result;
                _dataStore.Write(_data.ToString());
            }
        }

        public bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum
        {
            return TryGet(subKey, valName.ToString(), out result);
        }

        /// <summary>
        /// Tries to get an option.  Returns false if the option doesn't exist, returns the result in
        /// result.
        /// </summary>
        /// <typeparam name="T">Type of option to retrieve</typeparam>
        /// <param name="subKey">Name of section to retrieve</param>
        /// <param name="valName">Option to retrieve</param>
        /// <param name="result">Result of query</param>
        /// <returns></returns>
        public bool TryGet<T>(string subKey, string valName, out T result)
        {
            bool passed = false;
            result = default(T);
            try
            {
                JObject sect = GetKeyObject(subKey);
                if (sect != null && sect.TryGetValue(valName, StringComparison.InvariantCultureIgnoreCase, out JToken tok))
                {
                    // A conversion failure leaves passed false.
                    passed = tok.Convert(out result);
                }

            }
            catch (Exception ex)
            {
                // The exception is formatted and discarded. The method then returns false with
                // result at its default.
                _ = ex.ToFullExceptionString(int.MaxValue);
            }
            return passed;
        }

        private JObject GetKeyObject(string subKey, bool createChildren = false)
        {
            JObject section = _data;

            if (!string.IsNullOrWhiteSpace(subKey))
            {
                // Example: "Options//Paths" splits to ["Options","Paths"], with the empty segment
                // dropped. Each step matches case-insensitively. A step that finds a non-object
                // sets section to null and ends the walk. A null or whitespace path returns the
                // root.
                string[] parts = subKey.Split(s_separator, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length && section != null; ++i)
                {
                    if (section.TryGetValue(parts[i], StringComparison.InvariantCultureIgnoreCase, out JToken temp))
                    {
                        section = temp as JObject;
                    }
                    else if (createChildren)
                    {
                        // Only reached when createChildren is true; the new empty section becomes
                        // the next step.
                        section[parts[i]] = new JObject();
                        section = section[parts[i]] as JObject;
                    }
                    else
                    {
                        section = null;
                    }
                }
            }

            return section;
        }

        private static readonly char[] s_separator = { '/' };

        private void RemoveElement(JToken toRemove)
        {
            // A property's value is removed through its JProperty so that the name goes too. Other
            // tokens, such as array items, are removed directly.
            if (toRemove.Parent.Type == JTokenType.Property)
            {
                toRemove.Parent.Remove();
            }
            else
            {
                toRemove.Remove();
            }
            _dataStore.Write(_data.ToString());
        }

        public bool TryGetPath(string subKey, string valName, out string result)
        {
            bool passed = false;
            result = null;
            try
            {
                if (TryGet(subKey, valName, out result))
                {
                    result = _ldEnvironment.ConvertMappedDrivePaths(result);
                    // A value that fails validation gives a null result and false.
                    if (result.ValidateAsPath(true, true))
                    {
                        passed = true;
                    }
                    else
                    {
                        result = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString(int.MaxValue);
            }

            return passed;
        }

        public JObject ToJson()
        {
            // Round-tripping through text gives a deep copy, so callers can edit it without
            // touching this manager's tree.
            return JObject.Parse(_data.ToString());
        }

        #endregion methods

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call releases the store; later calls do nothing.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _dataStore?.Dispose();
                    _dataStore = null;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposedValue;
        /// <summary>
        /// Guards _refreshing in RefreshOptions.
        /// </summary>
        private object _lock = new object();

        #endregion IDisposable Support
    }
}

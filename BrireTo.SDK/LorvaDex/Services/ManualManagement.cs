/*
 * Resolves the file path for a manual type from a versioned file index stored as JSON. The index
 * is read and parsed lazily on first lookup and cached. A change notification from the data store
 * drops the cache, so the next lookup parses the file again. Lookups match the enum name against
 * the Docs keys.
 */
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using OperationIdType = System.Int64;
using System;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Services
{
    public class ManualManagement
    {
        private readonly IPathProvider _pathProvider;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        private readonly IDataStore _dataStore;
        private VersionedFileIndex _index;

        public ManualManagement(IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
        {
            _pathProvider = dataStoreProvider.GetPathProvider();
            _logProvider = logProvider;
            _log = logProvider.GetLog(LogType.GeneralLog);

            _dataStore = dataStoreProvider
                .CreateDataStore(_pathProvider.VersionedFileIndexPath());
            // The handler is attached before monitoring starts, so any change raised once
            // monitoring runs reaches it.
            _dataStore.Changed += _dataStore_Changed;
            _dataStore.MonitorFile();
        }

        private Task _dataStore_Changed(IDataStore dataStore)
        {
            // Clearing the cache makes the next GetManualFileName call reread the file.
            _index = null;
            return Task.CompletedTask;
        }

        public string GetManualFileName(ManualType manualType)
        {
            string fn = "";
            try
            {
                if (_index == null)
                {
                    string raw = _dataStore.Read();
                    _index = JsonConvert.DeserializeObject<VersionedFileIndex>(raw);
                    // When the JSON has no DocRoot, it falls back to the provider's docs
                    // directory.
                    _index.DocRoot = _index.DocRoot ?? _pathProvider.Docs("");
                }

                if (_index.Docs.TryGetValue(manualType.ToString(), out var value))
                {
                    // A rooted name is returned unchanged. Otherwise it joins DocRoot: for
                    // example, DocRoot "/docs" with "a.pdf" gives "/docs/a.pdf". An absent key
                    // leaves fn empty.
                    fn = Path.IsPathRooted(value.FileName)? value.FileName : Path.Combine(_index.DocRoot, value.FileName);
                }
            }
            catch (Exception e)
            {
                _log.Write(LogLevel.Error, () => $"Error when getting manual path for {manualType}: {e.ToFullExceptionString()}", LogOutputType.LogFile);
            }

            // Any exception is logged, and the method returns an empty string. This covers a read
            // or parse failure, or JSON that deserializes to null. Callers must treat "" as not
            // found.
            return fn;
        }
    }
}

/*
 * Loads locale string files into per-language translation maps and rewrites text so that IDS keys
 * become translated strings. The constructor parses each locale file from the data store provider
 * and subscribes to its Changed event, so an edited file is parsed again; Initialized completes
 * when all the first parses finish. Localize reads the whole input, then, under a lock on the
 * language map, writes it through a LocalizingStreamWriter for the requested language, with en-us
 * as the fallback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class Localizer
    {
        private readonly IDataStoreProvider _dataStoreProvider;

        private Dictionary<string, LanguageMapEntry> _languageMap = new Dictionary<string, LanguageMapEntry>();

        public Task Initialized { get; private set; }

        public LanguageMapEntry this[string lang] => _languageMap[lang];

        public Localizer(IDataStoreProvider dataStoreProvider)
        {
            _dataStoreProvider = dataStoreProvider;

            var tasks = new List<Task>();
            foreach (var file in _dataStoreProvider.Locales())
            {
                tasks.Add(Local_Changed(file));
                file.Changed += Local_Changed;
                file.MonitorFile();
            }
            Initialized = Task.WhenAll(tasks);
        }

        private async Task Local_Changed(IDataStore dataStore)
        {
            await Task.Yield();     // Allow this function to return immediately, so that if there's no files, initialization is done and completes.
            // The language is the file name after the Strings_ prefix; for example,
            // Strings_fr-FR.h gives fr-FR, which ParseLocalFile then lowercases.
            string lang = Path.GetFileNameWithoutExtension(dataStore.FullPath).Substring("Strings_".Length);
            ParseLocalFile(dataStore, lang);
        }


        public MemoryStream Localize(TextReader source, string lang)
        {
            lang = lang.ToLower();
            var stream = new MemoryStream();
            string content = source.ReadToEnd();
            lock (_languageMap)
            {
                if (!_languageMap.ContainsKey(lang))
                {
                    // An unknown language falls back to en-us, so en-us must be loaded or the
                    // lookups below throw.
                    lang = "en-us";
                }

                // The en-us Longest value sets how far ahead the writer buffers text when it looks
                // for a key.
                LocalizingStreamWriter sw = new LocalizingStreamWriter(stream, _languageMap[lang].Translations, _languageMap["en-us"].Translations, _languageMap["en-us"].Longest);

                sw.Write(content);
                sw.Flush();
            }

            // The stream is left at its end after writing, so callers must rewind it before
            // reading.
            return stream;
        }

        public MemoryStream Localize(string content, string lang)
        {
            using (var sr = new StringReader(content))
            {
                return Localize(sr, lang);
            }
        }

        public MemoryStream Localize(Stream content, string lang)
        {
            using (var sr = new StreamReader(content))
            {
                return Localize(sr, lang);
            }
        }

        public bool LocaleFileUpdatedAfter(string lang, DateTime dateTime)
        {
            var result = false;
            if (_languageMap.TryGetValue(lang, out LanguageMapEntry lme))
            {
                // The map keys are lowercase, so lang must be lowercase to match; an unknown
                // language gives false.
                result = lme.Files.Any(kvp => kvp.Value.LastWriteTime > dateTime);
            }
            return result;
        }

        private void ParseLocalFile(IDataStore file, string lang)
        {
            lock (_languageMap)
            {
                lang = lang.ToLower();
                // Paths are stored lowercased, so each file is recorded once for its language.
                _languageMap.TryGetValue(lang, out LanguageMapEntry languageMapEntry);
                if (languageMapEntry == null)
                {
                    languageMapEntry = new LanguageMapEntry()
                    {
                        Translations = new Dictionary<string, string>(),
                        Files = new Dictionary<string, IDataStore>
                        {
                            [file.FullPath.ToLower()] = file
                        }
                    };
                    _languageMap.Add(lang, languageMapEntry);
                }
                else if (!languageMapEntry.Files.ContainsKey(file.FullPath.ToLower()))
                {
                    languageMapEntry.Files.Add(file.FullPath.ToLower(), file);
                }

                // Parsing adds or overwrites keys but never removes keys that are missing from the
                // file.
                languageMapEntry.ParseLocalFile(file);
            }
        }
    }
}

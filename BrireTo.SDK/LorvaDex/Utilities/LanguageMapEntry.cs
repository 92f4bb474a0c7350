using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Holds every translation parsed for one language, merged from each of its .h or .help files;
    /// a later file overwrites keys an earlier one defined.
    /// </summary>
    public class LanguageMapEntry
    {
        // For parsing h files
        // Looks for:
        // "IDS_TEST_EN", L"Hello World!"
        // "IDS_ACTIONLIBRARY_116_E", L"======================="
        // Give a bit of head room for whitespace and whatnot.
        private static readonly Regex s_idsDefinition =
            new Regex(@"(H?IDS_\w+)""?\s*,\s*L?""([^""]+)""", RegexOptions.Compiled);

        /// <summary>
        /// Dictionary of ResourceString names to their translated content
        /// </summary>
        public Dictionary<string, string> Translations { get; set; }
        /// <summary>
        /// Dictionary of filenames to the IDataStore that represents them. We use the
        /// file name as the dictionary key so that we can keep one file per language.
        /// </summary>
        public Dictionary<string, IDataStore> Files { get; set; }
        /// <summary>
        /// Length of the longest key in Translations, or 0 when there are none;
        /// LocalizingStreamWriter uses it as how far past the last "IDS_" it must buffer.
        /// </summary>
        public int Longest { get; set; }

        /// <summary>
        /// Reads the file as UTF-8, then as ASCII if the text holds no "IDS_", and merges every
        /// quoted definition into Translations. Translations must be set before calling.
        /// </summary>
        public void ParseStdStringsFile(IDataStore file)
        {
            string content = null;

            // First we'll try UTF8
            using (var stream = file.GetStream(FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(stream, Encoding.UTF8))
            {
                content = sr.ReadToEnd();

                // A file with no "IDS_" at all is treated as a failed decode, so an empty or
                // foreign file adds nothing.
                if (!content.Contains("IDS_"))
                {
                    // Bad decode?
                    content = null;
                }
            }
            if (content == null)
            {
                using (var stream = file.GetStream(FileMode.Open, FileAccess.Read))
                using (var sr = new StreamReader(stream, Encoding.ASCII))
                {
                    content = sr.ReadToEnd();
                    if (!content.Contains("IDS_"))
                    {
                        // Bad decode?
                        content = null;
                    }
                }
            }
            if (!(string.IsNullOrEmpty(content)))
            {
                foreach (Match match in s_idsDefinition.Matches(content))
                {
                    if (match.Groups.Count > 2)
                    {
                        var key = match.Groups[1].Value;
                        var translation = match.Groups[2].Value;
                        // Literal backslash-n escapes are dropped, not turned into newlines, so
                        // "A\nB" becomes "AB".
                        translation = translation.Replace("\\n", "");
                        // Duplicate keys are allowed: the last definition read wins.
                        if (!Translations.ContainsKey(key))
                        {
                            Translations.Add(key, translation);
                        }
                        else
                        {
                            Translations[key] = translation;
                        }
                    }
                    else
                    {
                        System.Console.Write(match.Value);
                    }
                }
            }
            // Recomputed from all keys after each parse, so it also covers keys merged in from
            // earlier files.
            Longest = Translations.Keys.Select(k => k.Length).OrderBy(l => l).LastOrDefault();
        }

        public void ParseHelpStringsFile(IDataStore file)
        {
            // This is the same as the std strings file (.h file)
            ParseStdStringsFile(file);
        }

        /// <summary>
        /// Files with any extension other than .h or .help are ignored silently.
        /// </summary>
        public void ParseLocalFile(IDataStore file)
        {
            switch (Path.GetExtension(file.FullPath).ToLower())
            {
                case ".h":
                    ParseStdStringsFile(file);
                    break;
                case ".help":
                    ParseHelpStringsFile(file);
                    break;
            }
        }
    }
}

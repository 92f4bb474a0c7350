using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BrireTo.SDK.LDStrings.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// A stream writer that does replacements on the IDS constants but keeps
    /// the same stream length. It buffers no more than the longest string, and
    /// delays writing the content until then if needed.
    /// </summary>
    public class LocalizingStreamWriter : StreamWriter
    {

        private static readonly Regex s_idsUsage = new Regex(@"\b(G|H)?IDS_\w+\b", RegexOptions.Compiled);

        private int _longest;
        private Dictionary<string, string> _lookup;
        private Dictionary<string, string> _fallback;
        private StringBuilder _sb = new StringBuilder();
        private bool _final;

        /// <summary>
        /// Creates a new instance, with the distance the lookup might span.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="lookup">Key-value translations for the strings to use if any content
        /// is IDS like that. Should include the prefix, i.e. "IDS_UTILITY_SERIAL_NUMBER".</param>
        /// <param name="fallback">The known English translations, in the odd case a new IDS
        /// constant logic is added and there has been no updated strings file (which is unlikely).</param>
        /// <param name="longest">The longest IDS constant key name length that could be looked up.</param>
        public LocalizingStreamWriter(
            Stream stream,
            Dictionary<string, string> lookup,
            Dictionary<string, string> fallback,
            int longest)
            : base(stream)
        {
            _longest = longest;
            _lookup = lookup;
            _fallback = fallback;
        }

        /// <summary>
        /// Writes a portion of data to the stream using the IDS replacements.
        /// </summary>
        /// <param name="value"></param>

        public override void Write(string value)
        {
            _sb.Append(value);
            value = _sb.ToString();

            // When the buffer has no "IDS_", nothing is written and all of it is kept until Flush.
            int checkLength = value.LastIndexOf("IDS_");
            if (checkLength != -1)
            {
                // Because we might have a grouping in the result that precedes us in the string,
                // check the whole buffer, but write only what we can.
                checkLength += _longest;
                if (checkLength > value.Length)
                {
                    checkLength = value.Length;
                    if (!_final)
                    {
                        // A trailing word may be a key that the next chunk completes, so hold it back.
                        checkLength -= Regex.Match(value, @"\w*\z").Length;
                    }
                }

                string toCheck = value.Substring(0, checkLength);
                MatchCollection matches = s_idsUsage.Matches(toCheck);
                int raw = 0;
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        string text = string.Empty;
                        // A G prefix is looked up in the resources; an H or no prefix goes to the
                        // language map, then to English, then becomes empty.
                        if (match.Value[0] == 'G')
                        {
                            // The strings for branding
                            // are retrieved this way.
                            text = Resources.ResourceManager.GetString(match.Value);
                        }
                        else
                        {
                            // For localizable strings
                            // and other IDS definitions.
                            if (TryGetIdsString(_lookup, match.Value, out string value2))
                            {
                                text = value2;
                            }
                            else if (TryGetIdsString(_fallback, match.Value, out string value3))
                            {
                                text = value3;
                            }
                        }
                        // value and toCheck share the same start, so offsets from matches in
                        // toCheck are valid in value.
                        base.Write(value.Substring(raw, match.Index - raw));
                        base.Write(text);
                        raw = match.Index + match.Length;
                    }
                    base.Write(toCheck.Substring(raw));
                }
                else
                {
                    base.Write(toCheck);
                }
                _sb.Clear();
                _sb.Append(value.Substring(checkLength));
            }
        }

        private bool TryGetIdsString(Dictionary<string, string> dictionary, string key,
            out string text)
        {
            var result = true;

            // Replaces every "IDS_" in the key, so "HIDS_X" is also tried as "HIDS_NOLOC_X".
            var nolocKey = key.Replace("IDS_", "IDS_NOLOC_");
            if (dictionary.TryGetValue(key, out string localized))
            {
                text = localized;
            }
            else if (dictionary.TryGetValue(nolocKey, out string noloc))
            {
                text = noloc;
            }
            else
            {
                text = string.Empty;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Flushes the remainder of the written content into the stream.
        /// 
        /// Should be called before the writer is cleaned up.
        /// </summary>
        public override void Flush()
        {
            // Processes the held tail as final data, since no later data can finish
            // a split token, then writes whatever remains as it is.
            _final = true;
            Write(string.Empty);
            _final = false;
            base.Write(_sb.ToString());
            _sb.Clear();
            base.Flush();
        }
    }
}

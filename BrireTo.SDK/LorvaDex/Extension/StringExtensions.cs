using System;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class StringExtensions
    {
        /// <summary>
        /// The message on a new line after the text; the message alone when the text is empty.
        /// </summary>
        public static string AppendMessage(this string text, string message)
        {
            return string.IsNullOrEmpty(text) ? message : text + Environment.NewLine + message;
        }

        /// <summary>
        /// The text as UTF-8 bytes.
        /// </summary>
        public static byte[] StringToByteArray(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The major, minor and patch parts of a version, from the full form ("4.8.1") or the short
        /// form that keeps minor and patch as one number after the dot ("4.81"): both give "4", "8",
        /// "1". Further parts of a full form follow.
        /// </summary>
        public static string[] SplitVersionString(this string version)
        {
            var parts = version.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[1].Length > 1)
            {
                parts = new[] { parts[0], parts[1].Substring(0, 1), parts[1].Substring(1) };
            }
            return parts;
        }

        /// <summary>
        /// Compares firmware versions such as "04.9.2P2" number by number, by the parts that
        /// SplitVersionString gives (so "4.95" is 4.9.5); missing numbers count as 0.
        /// </summary>
        public static bool VersionGreaterOrEqualTo(this string version, string other)
        {
            return CompareVersions.SpartanCompareVersions(string.Join(".", (version ?? "").SplitVersionString()), string.Join(".", (other ?? "").SplitVersionString())) >= 0;
        }

        public static bool VersionGreaterOrEqualTo(this string version, uint major, uint minor, uint build, uint revision)
        {
            return CompareVersions.Compare(CompareVersions.Numbers(version), new ulong[] { major, minor, build, revision }) >= 0;
        }
    }
}

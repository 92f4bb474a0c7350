using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Compares firmware versions such as "04.9.2P2" number by number; missing numbers count as 0.
    /// </summary>
    public static class CompareVersions
    {
        /// <summary>
        /// Negative when a is older than b, 0 when they are the same, positive when a is newer.
        /// </summary>
        public static int SpartanCompareVersions(string a, string b)
        {
            return Compare(Numbers(a), Numbers(b));
        }

        public static ulong[] Numbers(string version)
        {
            return Regex.Matches(version ?? string.Empty, "[0-9]+").Select(m => ulong.Parse(m.Value)).ToArray();
        }

        public static int Compare(ulong[] a, ulong[] b)
        {
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                ulong x = i < a.Length ? a[i] : 0;
                ulong y = i < b.Length ? b[i] : 0;
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }
            return 0;
        }
    }
}

using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Labels of levels by frequency weighting and detector, as the SLM reports write them.
    /// </summary>
    public static class SlmLegacy
    {
        private static readonly string[] WeightingLetters = { "A", "C", "Z" };
        private static readonly string[] DetectorLetters = { "S", "F", "I" };

        /// <summary>
        /// The level label for a weighting index (A, C, Z) and detector index (S, F, I; any other
        /// index adds no letter), with the suffix: format "L{0}{1}" gives "LAFmax" for 0, 1, "max".
        /// </summary>
        public static string MakeLWeightDetectorString(int weighting, int detector, string suffix, string format = "L{0}{1}")
        {
            return string.Format(format, Letter(WeightingLetters, weighting) + Letter(DetectorLetters, detector), suffix);
        }

        /// <summary>
        /// The same label with the weighting, detector and suffix as a subscript.
        /// </summary>
        public static string MakeLWeightDetectorHTML(int weighting, int detector, string suffix)
        {
            return MakeLWeightDetectorString(weighting, detector, suffix, "L<sub>{0}{1}</sub>");
        }

        /// <summary>
        /// The name of the preamp: its display string, or with useDisplayString false its type
        /// name.
        /// </summary>
        public static string GetPreampName(MeterType meterType, PreampType preampType, bool useDisplayString = true)
        {
            return useDisplayString ? preampType.GetDisplayString() : preampType.ToString();
        }

        /// <summary>
        /// True for a level above GalneRo.InvalidVal.
        /// </summary>
        public static bool IsValid(double level)
        {
            return level > GalneRo.InvalidVal;
        }

        private static string Letter(string[] letters, int index)
        {
            return index >= 0 && index < letters.Length ? letters[index] : string.Empty;
        }
    }
}

using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The time history items an SLM can store, one per bit of the three time history option words:
    /// bits 0-29 of the first word are levels, bit 30 the 1/1 octave and bit 31 the 1/3 octave
    /// spectrum, the second word holds LxT metrics and the third weather values. A record stores the
    /// selected items in bit order. The instance keeps, for the records read, the item index and the
    /// display order of each stored value.
    /// </summary>
    public class TimeHistoryOptions
    {
        public const int NumItems = 96;
        public const int FullOctaveIndex = 30;
        public const int ThirdOctaveIndex = 31;

        public List<int> MetricsOrderMapping { get; } = new List<int>();
        public List<int> MetricsArrayIndexes { get; } = new List<int>();

        /// <summary>
        /// Index of the nth (1-based) selected item, or -1 when fewer are selected.
        /// </summary>
        public static int GetSelectionIndex(TimeHistoryManager manager, int nth)
        {
            for (int index = 0; index < NumItems; index++)
            {
                if (manager.IsSelected(index) && --nth == 0)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Display order of an item: levels, then LxT metrics, then weather, then the spectra.
        /// </summary>
        public static int GetOrder(int index)
        {
            switch (GetTHOptionType(index))
            {
                case THOptionType.FullOctave:
                case THOptionType.ThirdOctave:
                    return NumItems + index;
                default:
                    return index;
            }
        }

        public static THOptionType GetTHOptionType(int index)
        {
            if (index == FullOctaveIndex)
            {
                return THOptionType.FullOctave;
            }
            if (index == ThirdOctaveIndex)
            {
                return THOptionType.ThirdOctave;
            }
            if (index >= 64)
            {
                return THOptionType.Weather;
            }
            return index >= 32 ? THOptionType.LxT : THOptionType.dB;
        }
    }
}

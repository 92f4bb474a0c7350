using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The time history of an SLM record: the selected items (THFlags1-3, 96 item bits), the counts
    /// they give, and the records read.
    /// </summary>
    public class TimeHistoryManager
    {
        public uint THFlags1 { get; set; }
        public uint THFlags2 { get; set; }
        public uint THFlags3 { get; set; }

        /// <summary>
        /// Selected level items, 1/1 octave spectra and 1/3 octave spectra.
        /// </summary>
        public int NumFloatVals { get; set; }
        public int NumOba11Vals { get; set; }
        public int NumOba13Vals { get; set; }

        /// <summary>
        /// All selected items; each spectrum counts as one.
        /// </summary>
        public int NumTimeHistoryItems { get; set; }

        public int NumTHRecords { get; set; }
        public int RecLen { get; set; }
        public int THStructVer { get; set; }
        public long THDataOffset { get; set; }
        public List<TimeHistoryRecord> THRecs { get; } = new List<TimeHistoryRecord>();

        /// <summary>
        /// True when item bit index (0-95) is set in the flags.
        /// </summary>
        public bool IsSelected(int index)
        {
            uint flags = index < 32 ? THFlags1 : index < 64 ? THFlags2 : THFlags3;
            return index >= 0 && index < TimeHistoryOptions.NumItems && (flags & (1u << (index % 32))) != 0;
        }

        /// <summary>
        /// Counts the selected items by kind from the flags.
        /// </summary>
        public void SetNumVals()
        {
            NumFloatVals = 0;
            NumOba11Vals = 0;
            NumOba13Vals = 0;
            NumTimeHistoryItems = 0;
            for (int index = 0; index < TimeHistoryOptions.NumItems; index++)
            {
                if (!IsSelected(index))
                {
                    continue;
                }
                NumTimeHistoryItems++;
                switch (TimeHistoryOptions.GetTHOptionType(index))
                {
                    case THOptionType.FullOctave:
                        NumOba11Vals++;
                        break;
                    case THOptionType.ThirdOctave:
                        NumOba13Vals++;
                        break;
                    default:
                        NumFloatVals++;
                        break;
                }
            }
        }
    }
}

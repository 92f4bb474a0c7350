using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Start of each time history block payload, versions 1 to 3; the records follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct TimeHistoryBlockOverhead_t : ISupportByteArrayConversion
    {
        public UInt32 blockTimeStamp;   // seconds
        public Int16 period;            // DosTimeHistPeriod_t code (v2) or seconds (v3)
        public TimeHistoryMetricFlags metricEnabledFlags;
        public UInt32 numRecords;
    }
}

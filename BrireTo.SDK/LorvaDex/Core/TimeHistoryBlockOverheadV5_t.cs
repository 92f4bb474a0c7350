/*
 * Version 5 time history block overhead: the version 4 fields with the UInt32
 * metricUnitsAppliedFlags inserted after period, so the flag banks and numRecords sit further into
 * the block and reading version 5 bytes with the V4 struct misplaces every field from
 * metricEnabledFlags on.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct TimeHistoryBlockOverheadV5_t : ISupportByteArrayConversion
    {
        public UInt32 blockTimeStamp;   // seconds
        public UInt32 tmsOffset;        // milliseconds
        public UInt32 startStopFlags;
        public float period;            // seconds; some firmware stored an integer here
        public UInt32 metricUnitsAppliedFlags;
        public TimeHistoryMetricFlags metricEnabledFlags;
        public TimeHistoryMetricFlags_B2 metricEnabledFlags2;
        public TimeHistoryMetricFlags_B3 metricEnabledFlags3;
        public TimeHistoryMetricFlags_B4 metricEnabledFlags4;
        public UInt32 numRecords;
    }
}

/*
 * Daily noise accumulators in a sequential 40-byte layout: five float sums, then five sample
 * counts in the same period order (Ldn day and night, then Lden day, evening and night).
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct DailyNoise_t : ISupportByteArrayConversion
    {
        // Accumulated linear levels
        public float Ldn_Day;
        public float Ldn_Night;
        public float Lden_Day;
        public float Lden_Eve;
        public float Lden_Night;
        // Number of samples accumulated in each period
        public UInt32 T_Ldn_Day;
        public UInt32 T_Ldn_Night;
        public UInt32 T_Lden_Day;
        public UInt32 T_Lden_Eve;
        public UInt32 T_Lden_Night;
    }
}

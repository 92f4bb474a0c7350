/*
 * The marshalled trigger summary of the FFT overall: source, level and a count, laid out as three
 * 4-byte fields in sequence.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Trigger summary of the FFT overall.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct FftTriggerInfo_t : ISupportByteArrayConversion
    {
        public Int32 source;
        public float level;
        public UInt32 count;
    }
}

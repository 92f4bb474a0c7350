/*
 * Holds the counts of an RT60 average as four consecutive Int32 values, 16 bytes in declaration
 * order, so the fields must keep this order.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Counts of an RT60 average.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60Common_t : ISupportByteArrayConversion
    {
        public Int32 totalCount;
        public Int32 averageCount;
        public Int32 positions;
        public Int32 numFreqBands;
    }
}

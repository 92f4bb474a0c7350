/*
 * A marshalled calibration from older firmware, held as three sequential 4-byte fields: date,
 * level and scale. The field order sets the byte layout.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The calibration block of older firmware.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct CalHistory_t : ISupportByteArrayConversion
    {
        public UInt32 calibrationDate;
        public float calibrationLevel;
        public float calibrationScale;
    }
}

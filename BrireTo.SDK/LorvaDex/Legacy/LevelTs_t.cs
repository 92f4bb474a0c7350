using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One detector's level with its maximum and minimum and their times. 20 bytes; element of
    /// DetectorTs_t and of the OBA bins.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct LevelTs_t : ISupportByteArrayConversion
    {
        public float level;     // accumulated (linear squared) level
        public float max;       // maximum level
        public float min;       // minimum level
        public UInt32 tmax;     // time of the maximum
        public UInt32 tmin;     // time of the minimum
    }
}

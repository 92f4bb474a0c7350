using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A simple measurement history record: run times, the level of the selected weighting and
    /// detector, and the peak of the selected peak weighting. Bands follow as Level_t.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct SlmLevels_t : ISupportByteArrayConversion
    {
        public UInt32 flags;
        public UInt32 runtime;
        public UInt32 pausetime;
        public UInt32 count;
        public UInt32 starttime;
        public UInt32 endtime;
        public LevelTs_t MHslm;
        public LevelTs_t MHpeak;
    }
}

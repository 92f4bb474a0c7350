using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Levels of one frequency weighting for each detector. 100 bytes (5 x LevelTs_t); element of
    /// OverallDataSpartan_t.detectors, ObaDataSpartan_t.oba and ObaData48Bins_t.oba. The namespace is
    /// pinned by the using alias in SpartanOverallParserV5.cs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct DetectorTs_t : ISupportByteArrayConversion
    {
        // The first three entries follow the numeric order of DetectorSelect_t, and linear is
        // entry 3 (SpartanInterval reads the same bytes as detector[0..3] through ObaData48Bins2_t).
        public LevelTs_t slow;
        public LevelTs_t fast;
        public LevelTs_t impulse;
        public LevelTs_t linear;
        public LevelTs_t peak;
    }
}

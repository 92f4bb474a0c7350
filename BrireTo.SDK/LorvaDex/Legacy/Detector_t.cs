using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Levels of one band for each detector.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Detector_t : ISupportByteArrayConversion
    {
        public Level_t slow;
        public Level_t fast;
        public Level_t impulse;
        public Level_t linear;
    }
}

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Level of one detector in one band, as linear power ratios.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Level_t : ISupportByteArrayConversion
    {
        public float level;
        public float max;
        public float min;
    }
}

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overall data recalculated from the time history, with its run time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ModifiedDataSpartan_t : ISupportByteArrayConversion
    {
        public OverallDataSpartan_t overallData;
        public double runtime;      // seconds
    }
}

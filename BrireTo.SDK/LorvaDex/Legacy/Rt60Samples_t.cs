/*
 * Wraps one band's sample array so that it marshals as a fixed run of NumRt60TimeSamples floats.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Samples of one band over time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60Samples_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Code elsewhere also sizes sample to SampleCount, to four, or to ThirdOctaveBins.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumRt60TimeSamples)]
        public float[] sample;
    }
}

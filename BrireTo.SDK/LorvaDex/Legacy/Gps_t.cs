/*
 * A marshalled GPS fix: latitude, longitude and altitude as floats, then a 32-bit timestamp, 16
 * bytes in sequential order.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// GPS position of the measurement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Gps_t : ISupportByteArrayConversion
    {
        public float latitude;
        public float longitude;
        public float altitude;
        public UInt32 timestamp;
    }
}

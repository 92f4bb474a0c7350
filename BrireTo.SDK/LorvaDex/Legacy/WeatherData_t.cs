using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Weather summary of the measurement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct WeatherData_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Six 4-byte floats in file order, 24 bytes.
        /// </summary>
        public float WindSpeedAvg;
        public float WindSpeedMax;
        public float WindDirection;
        public float Temperature;
        public float Humidity;
        public float Pressure;
    }
}

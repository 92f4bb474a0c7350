/*
 * Marshalled wind data of an event: four sequential floats (16 bytes), the lmax pair and the max
 * pair of wind speed and direction, embedded in EventRecord_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Wind during an event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventWeather_t : ISupportByteArrayConversion
    {
        public float lmax_wind_speed;
        public float lmax_wind_dir;
        public float max_wind_speed;
        public float max_wind_dir;
    }
}

/*
 * The marshalled temperature and humidity readings of the environmental preamp: two sequential
 * floats, 8 bytes, for byte conversion.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Environmental preamplifier readings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EnvPreampData_t : ISupportByteArrayConversion
    {
        public float temperature;
        public float humidity;
    }
}

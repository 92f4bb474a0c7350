/*
 * Three meter health readings in sequential layout, so the struct can be converted to and from a
 * byte array.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Meter health summary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct SystemMetrics_t : ISupportByteArrayConversion
    {
        public float batteryVoltage;
        public float internalTemperature;
        public UInt32 powerCycles;
    }
}

/*
 * A marshalled event record whose sequential layout starts with the same fields, in the same
 * order, as Exceedance_t. It then adds the microsecond parts and the trigger, levels and weather
 * structs.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An event record: the exceedance fields, then the fields of version 4 (microseconds, trigger,
    /// levels and weather).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventRecord_t : ISupportByteArrayConversion
    {
        public UInt32 THrecord;
        public UInt32 timestamp;
        public float duration;
        public float level;
        public float max;
        public float pkmax;
        public UInt32 tmax;
        public Int32 ExTHcount;
        public Int32 ExTHpretrigger;
        public Int32 ExTHposttrigger;
        public float triglevel;
        public UInt32 flag;
        public Int32 NumSR;
        public Int32 CurrExTHlocation;
        /// <summary>
        /// The version 4 fields start here. The nested structs are laid out inline, so their field
        /// order also fixes the bytes.
        /// </summary>
        public UInt32 timestamp_usec;
        public UInt32 tmax_usec;
        public EventTrigger_t trigger;
        public EventLevels_t levels;
        public EventWeather_t weather;
    }
}

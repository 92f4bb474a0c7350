/*
 * The marshalled setup of one event trigger: its source id, an Int32 enable field and a trigger
 * level, 12 bytes in sequence.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Configuration of one event trigger.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventTriggerConfig_t : ISupportByteArrayConversion
    {
        public Int32 source_id;
        public Int32 enable;
        public float level;
    }
}

/*
 * The marshalled trigger that started an event: source id and level, 8 bytes in sequence, embedded
 * in EventRecord_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Trigger of an event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventTrigger_t : ISupportByteArrayConversion
    {
        public Int32 source_id;
        public float level;
    }
}

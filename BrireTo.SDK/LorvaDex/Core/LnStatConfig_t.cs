/*
 * A 12-byte sequential block of one int and two floats in declaration order; LnStatConfig's
 * constructor copies all three fields.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Ln statistics configuration block (LnConfig tag).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct LnStatConfig_t : ISupportByteArrayConversion
    {
        public Int32 binsPerdB;
        public float lowerdB;
        public float upperdB;
    }
}

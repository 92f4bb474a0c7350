using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A setting of the SLM's settings blocks that holds an enumeration value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_Enum : ISupportByteArrayConversion
    {
        public Int32 data;
    }
}

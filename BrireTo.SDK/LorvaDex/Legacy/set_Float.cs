using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A floating point setting of the SLM's settings blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_Float : ISupportByteArrayConversion
    {
        public float data;
    }
}

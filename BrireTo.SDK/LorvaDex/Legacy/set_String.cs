using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A text setting of the SLM's settings blocks: 32 bytes of NUL terminated text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct set_String : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string data;

        public override string ToString()
        {
            return data ?? string.Empty;
        }
    }
}

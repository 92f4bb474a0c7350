/*
 * The marshalled identity of the environmental preamp: its type, its serial number, and a version
 * string held in a fixed 16-byte ANSI field.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Environmental preamplifier identity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct EnvPreampInfo_t : ISupportByteArrayConversion
    {
        public Int32 preampType;
        public UInt32 serialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string version;
    }
}

/*
 * A marshalled header of one SLM archive record, converted to and from bytes through its
 * sequential ANSI layout. Fixed-length text fields for version, serial number, long name and model
 * sit among 32-bit counts and times, so every field's position depends on the order here.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Header of one record of an SLM archive. The first Int32 is the header size; serialnum is
    /// numeric text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct DataFileHeader_t : ISupportByteArrayConversion
    {
        public Int32 size;
        public UInt32 IDtag;
        /// <summary>
        /// ByValTStr with SizeConst 16 reserves exactly 16 bytes in the layout, whatever the length
        /// of the string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serialnum;
        public UInt32 began;
        public UInt32 ended;
        public UInt32 runtime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string longname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string model;
        public UInt32 options;
        /// <summary>
        /// The counts of voice, audio, time history, exceedance and measurement items in the
        /// record.
        /// </summary>
        public UInt32 numvoice;
        public UInt32 numaudio;
        public UInt32 numtimehist;
        public UInt32 numexcd;
        public UInt32 nummsmt;
    }
}

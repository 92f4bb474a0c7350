/*
 * Lays out the RT60 average block in field order: the common header, the per-band results inline
 * as Rt60T2_t, then SlmConstants.MaxDecaysPerPosition Int32 decay counts.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The RT60 average block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60_AverageT2_t : ISupportByteArrayConversion
    {
        public Rt60Common_t com;
        public Rt60T2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.MaxDecaysPerPosition)]
        public Int32[] decaysPerPosition;
    }
}

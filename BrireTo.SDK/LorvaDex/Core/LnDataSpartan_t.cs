/*
 * A sequential struct of six floats, marshalled inline as 24 bytes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct LnDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public float[] lnData;
    }
}

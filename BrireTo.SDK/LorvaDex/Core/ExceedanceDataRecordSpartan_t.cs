/*
 * Count and total duration in seconds of the exceedances of one ExcdDataSpartan_t slot, 8 bytes in
 * sequential layout.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ExceedanceDataRecordSpartan_t : ISupportByteArrayConversion
    {
        public UInt32 count;        // number of exceedances
        public UInt32 duration;     // total duration in seconds
    }
}

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ExcdDataSpartan_t : ISupportByteArrayConversion
    {
        // Slots 0 and 1 are SPL1 and SPL2, slots 2 to 4 are Peak1 to Peak3.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public ExceedanceDataRecordSpartan_t[] excd;
    }
}

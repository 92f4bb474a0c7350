using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Version 2 measurement history interval: only the any-data block. Every field name exists in
    /// MeasHistSpartan_t, which the explicit conversion there relies on.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MeasHistSpartanV2_t : ISupportByteArrayConversion
    {
        public BlockHeaderSpartan_t measRecordHeader;
        public BlockHeaderSpartan_t measAnyDataHeader;
        public MeasAnyDataSpartan_t measAnyData;
        public BlockFooterSpartan_t measAnyDataFooter;
        public BlockFooterSpartan_t measRecordFooter;
    }
}

/*
 * Declares opaque value types whose only job is to take up the same number of bytes as native C++
 * objects, so managed code can hold, copy and pass them by value without reading any field. Each
 * struct pairs the NativeCppClass attribute with a sequential layout whose Size fixes sizeof. The
 * lone private long supplies the first 8 bytes and 8-byte alignment, and the rest up to Size is
 * padding. No type has methods or readable state, so nothing depends on call order; each Size must
 * equal the byte count the native side expects, because copies, array strides and marshalled
 * buffers all use it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrireTo.Native
{
    // ---------------------------------------------------------------------------
    // CXXWrapper value types (opaque, no field access from C#)
    // ---------------------------------------------------------------------------

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CCalibration { private long _dummy; }

    /// <summary>
    /// NativeCppClass only tags the type in metadata as an unmanaged C++ class and leaves the
    /// layout alone; the 24 bytes come from StructLayout, with the long at offset 0 and bytes 8 to
    /// 23 reserved by Size. Assigning one value to another copies all 24 bytes, so whatever native
    /// code wrote there survives a C# copy.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CChartInfo { private long _dummy; }

    /// <summary>
    /// Same 24-byte shape as CChartInfo. Equal Size does not make the two types interchangeable:
    /// the compiler treats them as unrelated. Passing one where the other is expected needs an
    /// explicit reinterpretation, such as Unsafe.As from the imported CompilerServices namespace.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CEditBandInfo { private long _dummy; }

    /// <summary>
    /// At Size 8 the long fills the whole struct, so there is no padding. Most of the one-line
    /// declarations that follow are this size.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CErrorContext { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CErrorEventArgs { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CEventArgs { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CEventInfo { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CEventTimeHistoryManager { private long _dummy; }

    /// <summary>
    /// 24 bytes, matching CChartInfo, CEditBandInfo and CMarkerInfo. Any resize must be made
    /// against the native object, not against these siblings.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CGeneralInfo { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CIntervalInfo { private long _dummy; }

    /// <summary>
    /// Written as a braced block but laid out like the one-line types: 104 bytes in total, 8 for
    /// the long and 96 of padding, aligned on 8.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 104)]
    internal struct CJContainer
    {
        /// <summary>
        /// This field is private and never read. It only sets alignment and occupies offset 0;
        /// every byte past it exists only because of Size.
        /// </summary>
        private long _dummy;
    }

    /// <summary>
    /// 40 bytes, the long plus 32 bytes of padding. This is the same total as the collection
    /// wrapper and most Array_ wrappers below.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct CJToken
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonCloneSettings { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonContract { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonConverter { private long _dummy; }

    /// <summary>
    /// 40 bytes, the same as Collection_CJsonConverter further down. The two are still separate
    /// types, each with its own Size to keep in step with its native counterpart.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct CJsonConverterCollection
    {
        /// <summary>
        /// As in every struct here, the long is the only declared member. Size, not this field,
        /// decides how much memory a value occupies.
        /// </summary>
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonLoadSettings { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonMergeSettings { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonSelectSettings { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonSerializer { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonSerializerSettings { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CJsonWriter { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CGalneRo { private long _dummy; }

    /// <summary>
    /// 88 bytes: 8 for the long and 80 of padding, eleven 8-byte words in all.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 88)]
    internal struct CLnStatConfig
    {
        private long _dummy;
    }

    /// <summary>
    /// 48 bytes. CMetaBlockInfo and CSoundRecordMetaBlock have the same size, but nothing in C#
    /// links them.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct CManifestMetaBlock
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMarineMammalsData { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMarineMammalsSummaryData { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CMarkerInfo { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMeasureBase { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMeasureFft { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMeasureRt60 { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CMeasureRta { private long _dummy; }

    /// <summary>
    /// 48 bytes, like CManifestMetaBlock. An array of four of these has a stride of 48 and spans
    /// 192 bytes.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct CMetaBlockInfo
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CMetaDataRecord { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CPartition { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CPropertyChangingEventArgs { private long _dummy; }

    /// <summary>
    /// Value types cannot derive from one another, so no relation between this 72-byte type and
    /// CReactiveObservableBase is expressed here. Each size stands on its own.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    internal struct CReactiveObject
    {
        private long _dummy;
    }

    /// <summary>
    /// 112 bytes, 40 more than CReactiveObject. That is 8 for the long and 104 of padding.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 112)]
    internal struct CReactiveObservableBase
    {
        /// <summary>
        /// Keeps the struct 8-aligned. Because 112 is a multiple of 8, an array of these has a
        /// stride of exactly 112 bytes.
        /// </summary>
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRoomBase { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRoomRx { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRoomTx { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CRt60DecayInfo { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRunRecord { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSerializationBinder { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSerializationCallback { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSerializationErrorCallback { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSessionLog { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSessionLogEntry_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSlmConstants { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSlmLegacy { private long _dummy; }

    /// <summary>
    /// At 176 bytes this ties with CSpartanRecord as the largest type here; ten of them in an array
    /// occupy 1760 bytes.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 176)]
    internal struct CSlmRecord
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSoundRecord { private long _dummy; }

    /// <summary>
    /// 56 bytes: the long plus 48 bytes of padding.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 56)]
    internal struct CSoundRecordInfo
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct CSoundRecordMetaBlock
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSpartanConstants { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSpartanInterval { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CSpartanMetaRecord { private long _dummy; }

    /// <summary>
    /// 176 bytes, the same as CSlmRecord. A buffer sized for one holds exactly one of the other,
    /// but the types stay distinct.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 176)]
    internal struct CSpartanRecord
    {
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CSpartanSoundRecord { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTextReader { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTimeHistoryEntry_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTimeHistoryManager { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTimeHistoryOptions { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CTimeHistoryRecord { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CToneInfo { private long _dummy; }

    /// <summary>
    /// 32 bytes, four 8-byte words with the long in the first.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct CTranslationResult
    {
        private long _dummy;
    }

    /// <summary>
    /// Despite the name this is a 56-byte struct, not a System.Exception. It cannot be thrown or
    /// caught, only stored and copied.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 56)]
    internal struct CTranslatorException
    {
        /// <summary>
        /// The only member, as elsewhere; the other 48 bytes are padding set by Size.
        /// </summary>
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CViewModelActivator { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CX21MetricMeta { private long _dummy; }

    // Collection / arbitrary-type wrappers
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Collection_CJsonConverter
    {
        /// <summary>
        /// 40 bytes, the same size as CJsonConverterCollection; an array of two spans 80 bytes.
        /// </summary>
        private long _dummy;
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct EventHandler_CErrorEventArgs { private long _dummy; }

    /// <summary>
    /// The I-prefixed names here are structs, not interfaces. Nothing can implement them, and they
    /// are copied by value like the rest. This one reserves 24 bytes.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct IActivatableReactiveObject { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IActivatableViewModel { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IAgencyApprovalInfo { private long _dummy; }

    /// <summary>
    /// 32 bytes, the same as IChartMetaBlock and ICommentMetaBlock.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct IBindingList { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IChartInfo { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct IChartMetaBlock { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ICleanup { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct ICommentMetaBlock { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IComparer { private long _dummy; }

    // Array/collection wrappers (typed arrays of various types)
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SCalData2_t { private long _dummy; }

    /// <summary>
    /// Most Array_ wrappers are 40 bytes, so an array of three of them is 120 bytes long. All of
    /// them must keep 40 unless their native counterpart changes.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SCalData_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SCalHistoryTypes_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SDataLimitsEDT_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SDetectorTs2_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SDetectorTs_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SDetector_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SDoseCriteria_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SEventCounts_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SEventTHRecord_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SExceedanceDataRecordSpartan_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SFilterFreqInfo_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SGenericLookupFloat_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SGenericLookup_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SIsoGrades_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SLevelTs_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SLnStatTable_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SRt60ColInfo_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SRt60ColOrder_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SRt60DataLimits_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SRt60SampleData_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SRt60TimeSample_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_STwa_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_Sset_Enum { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_Sset_EnumFloats { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_Sset_Float { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_Sset_String { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_SstTHOptionInfo_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_StringWrapper { private long _dummy; }

    /// <summary>
    /// Also 40 bytes, the same size as every other wrapper around a single element type in this
    /// group.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_ValueTuple_int32_t_StringWrapper { private long _dummy; }

    /// <summary>
    /// 40 bytes, while Array_float_2 just below is 24. Treating one as the other would leave 16
    /// bytes uncopied or read 16 bytes past the smaller value.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_float { private long _dummy; }

    /// <summary>
    /// 24 bytes, like Array_int32_t_2 and Array_int64_t_2. Each _2 type is 16 bytes smaller than
    /// its plain counterpart.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Array_float_2 { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_int32_t { private long _dummy; }

    /// <summary>
    /// 24 bytes against Array_int32_t's 40. The two sizes have to be kept apart when buffers are
    /// allocated.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Array_int32_t_2 { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_int64_t { private long _dummy; }

    /// <summary>
    /// 24 bytes, the same as the other _2 types and CArray.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Array_int64_t_2 { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_uint32_t { private long _dummy; }

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_uint8_t { private long _dummy; }

    /// <summary>
    /// 40 bytes, the common wrapper size; 40 is a multiple of 8, so array strides stay exact.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct Array_wchar_t { private long _dummy; }

    /// <summary>
    /// 24 bytes, the same size as the _2 wrappers above. Like every type here, it exposes no field
    /// to C#.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CArray { private long _dummy; }
}

/*
 * Marshals a file header and then one header, data and footer triple per block, in declaration
 * order because LayoutKind.Sequential is used, so moving a field moves its bytes. Field for field
 * it matches OverallDataFileSpartan_t, except that it has no custom report settings or Ln config
 * blocks. Its bytes are therefore not a prefix of that struct.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The part of the version 8 overall section that Mx21FileMerge writes as one struct: the blocks
    /// from the device info to the pre-calibration. The device description and post-calibration
    /// blocks are written after it separately.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataFileSpartanMirror_t : ISupportByteArrayConversion
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartan_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartan_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartan_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartan_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        /// <summary>
        /// ObaData48Bins_t is the 4800-byte layout of version 8, not the ObaDataSpartan_t of
        /// versions 1 to 7.
        /// </summary>
        public ObaData48Bins_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t lnDataHeader;
        public LnDataSpartan_t lnData;
        public BlockFooterSpartan_t lnDataFooter;
        public BlockHeaderSpartan_t dailyDataHeader;
        public DailyNoise_t dailyData;
        public BlockFooterSpartan_t dailyDataFooter;
        // ProfileGraphPoints floats
        public BlockHeaderSpartan_t profileDataHeader;
        /// <summary>
        /// Marshalled inline as exactly 10 floats, 40 bytes, between the profile header and footer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public float[] profileData;
        public BlockFooterSpartan_t profileDataFooter;
        // RangeDataSize floats
        public BlockHeaderSpartan_t rangeDataHeader;
        /// <summary>
        /// Marshalled inline as exactly 210 floats, 840 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 210)]
        public float[] rangeData;
        public BlockFooterSpartan_t rangeDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        /// <summary>
        /// Pre-calibration uses PrePostCalSpartan_v2_t, the same type as in versions 4 to 8, and
        /// ends the struct.
        /// </summary>
        public PrePostCalSpartan_v2_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
    }
}

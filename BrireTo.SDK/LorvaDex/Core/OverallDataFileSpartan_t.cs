/*
 * Marshals the file header and then one header, data and footer triple per block, in declaration
 * order. Compared with version 7, it switches to newer device info, settings, overall and 48-bin
 * OBA types. It adds custom report settings, Ln config and data, daily, profile, range, device
 * description and agency approval blocks, plus the raOba, raNc, raRc and raNr result blocks. The
 * pre-calibration block is placed before the device description and post-calibration.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overall section of file version 8 and later (Mx21 meters). The writers emit the blocks in the
    /// order of the fields; readers walk the blocks by tag, so the order is not checked on reading.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataFileSpartan_t : ISupportByteArrayConversion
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
        public BlockHeaderSpartan_t customReportSettingsHeader;
        /// <summary>
        /// Appears only in version 8; the mirror struct leaves it out, so everything after the
        /// measurement settings sits at different offsets there.
        /// </summary>
        public CustomReportSettingsSpartan_t customReportSettings;
        public BlockFooterSpartan_t customReportSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartan_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        /// <summary>
        /// 4800 bytes of 48 bins, replacing ObaDataSpartan_t.
        /// </summary>
        public ObaData48Bins_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t lnConfigHeader;
        /// <summary>
        /// Ln config has no counterpart in the mirror struct.
        /// </summary>
        public LnStatConfig_t lnConfig;
        public BlockFooterSpartan_t lnConfigFooter;
        public BlockHeaderSpartan_t lnDataHeader;
        public LnDataSpartan_t lnData;
        public BlockFooterSpartan_t lnDataFooter;
        public BlockHeaderSpartan_t dailyDataHeader;
        public DailyNoise_t dailyData;
        public BlockFooterSpartan_t dailyDataFooter;
        // ProfileGraphPoints floats
        public BlockHeaderSpartan_t profileDataHeader;
        /// <summary>
        /// Marshalled inline as exactly 10 floats, 40 bytes.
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
        public PrePostCalSpartan_v2_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        // The device description is UTF-8 text of the length in its header; it has no field here.
        public BlockHeaderSpartan_t deviceDescHeader;
        /// <summary>
        /// Follows deviceDescHeader with nothing between them, so marshalling this struct alone
        /// writes no description bytes.
        /// </summary>
        public BlockFooterSpartan_t deviceDescFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v2_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
        public BlockHeaderSpartan_t agencyApprovalHeader;
        /// <summary>
        /// PTBInfo_t marshals to 20 bytes: three UInt32 values and two floats.
        /// </summary>
        public PTBInfo_t agencyApprovalData;
        public BlockFooterSpartan_t agencyApprovalFooter;
        public BlockHeaderSpartan_t raObaHeader;
        public RaObaResult_t raOba;
        public BlockFooterSpartan_t raObaFooter;
        public BlockHeaderSpartan_t raNcHeader;
        /// <summary>
        /// NoiseCriteria and NoiseRating are built from raNc and raNr, and their Display clamps the
        /// numbers read from these blocks.
        /// </summary>
        public RaNcResult_t raNc;
        public BlockFooterSpartan_t raNcFooter;
        public BlockHeaderSpartan_t raRcHeader;
        public RaRcResult_t raRc;
        public BlockFooterSpartan_t raRcFooter;
        public BlockHeaderSpartan_t raNrHeader;
        public RaNrResult_t raNr;
        public BlockFooterSpartan_t raNrFooter;
    }
}

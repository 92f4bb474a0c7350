/*
 * Marshals the version 4 blocks plus one more triple, excd data, inserted between the OBA footer
 * and the pre-calibration header; every other field type is that of version 4. The blocks after
 * the insertion move by the size of the excd header, data and footer.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overall section of file version 5. Blocks in file order (tags 12, 1, 2, 4, 6, 15, 13, 14).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataFileSpartanV5_t : ISupportByteArrayConversion
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        /// <summary>
        /// This is the last version to use SysSettingsSpartanNoAdmin_t; version 6 switches to
        /// SysSettingsSpartanV3_t.
        /// </summary>
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        /// <summary>
        /// ExcdDataSpartan_t is the same type carried by versions 6 to 8 and by the mirror struct.
        /// </summary>
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        /// <summary>
        /// Pre- and post-calibration stay adjacent and last, as in version 4.
        /// </summary>
        public PrePostCalSpartan_v2_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v2_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
    }
}

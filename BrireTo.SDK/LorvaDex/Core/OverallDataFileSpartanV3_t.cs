/*
 * Same blocks in the same order as version 2, and only the measurement settings type changes. Any
 * difference in size or in later offsets therefore comes from that one block.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overall section of file version 3. Blocks in file order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataFileSpartanV3_t : ISupportByteArrayConversion
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        /// <summary>
        /// System settings keep the NoAdmin type of versions 1 and 2.
        /// </summary>
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        /// <summary>
        /// MeasSettingsSpartanV2_t replaces MeasSettingsSpartanV1_t and stays in use through
        /// version 7.
        /// </summary>
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
    }
}

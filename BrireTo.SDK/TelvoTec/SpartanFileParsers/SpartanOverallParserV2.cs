/*
 * Reads the Overall block of a Spartan file at block version TimeHist2 into a SpartanRecord. Parse
 * first checks the manifest entry's offset and length against the stream. It then reads the whole
 * block into one byte array and maps it onto OverallDataFileSpartanV2_t. Five sub-blocks are
 * checked in struct order: device info, system settings, measurement settings, overall data and
 * OBA data. Each sub-block that passes is copied into the record and counted, and each one that
 * fails ORs its ParseError flag into the result. A running byte offset must advance in the same
 * order as the struct's fields so that each CRC covers the right bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist2)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV2 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns NoResult with no flags when record is not a SpartanRecord, and CriticalError
        /// with no flags when the manifest bounds do not fit. Otherwise it returns Success only
        /// when all five sub-blocks count, with parseError collecting one flag per failing
        /// sub-block.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult tempResult = ParseResult.NoResult;
            ParseError parseError = ParseError.None;

            if (record is SpartanRecord tsRecord)
            {
                long blockStart = manifestEntry.startOffset;
                long blockLength = manifestEntry.length;
                // Rejects a negative start, a block shorter than the V2 struct, or a block running
                // past the stream's end; for example, start 100 and length 500 in a 550-byte
                // stream fail because 500 exceeds 550 - 100 = 450.
                if (blockStart < 0
                    || blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV2_t))
                    || blockLength > source.Length - blockStart)
                {
                    return (ParseResult.CriticalError, parseError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The buffer holds exactly the block, so the CRC offsets below count from the
                // block start, not from the stream start.
                byte[] blockBytes = new byte[manifestEntry.length];
                source.Read(blockBytes, 0, blockBytes.Length);

                Int32 passedCountCheck = 0;
                // The struct is mapped once; the tag, version, length and CRC checks below only
                // decide which of its parts reach the record.
                OverallDataFileSpartanV2_t dataFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV2_t>(blockBytes);

                // The file name is copied without any check, so it is set even if every sub-block
                // later fails.
                tsRecord.DataFileName = dataFile.fileHeader.name;

                // Skips the file info header and the device info block header, so the offset
                // points at the first byte of the device info payload; each CRC covers only a
                // payload, never its header or footer.
                int currentOffset = Marshal.SizeOf(typeof(FileInfoHeaderSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                // A sub-block is accepted when its header start tag and footer end tag match fixed
                // values, the header version is the one this layout expects, and the header length
                // is positive. In addition, Crc.Crc16 with seed 0 over the payload must equal the
                // footer's crc.
                if (dataFile.deviceInfoHeader.starttag == 730000012
                    && dataFile.deviceInfoFooter.endtag == -729999988
                    && dataFile.deviceInfoHeader.ver == 1
                    && dataFile.deviceInfoHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(DeviceInfoSpartanV1_t))) == dataFile.deviceInfoFooter.crc)
                {
                    tsRecord.DeviceInfo = (DeviceInfoSpartan_t)dataFile.deviceInfo;
                    tsRecord.Model = dataFile.deviceInfo.Model;
                    tsRecord.MeterType = LDConvert.GetMeterTypeFromModel(tsRecord.Model);
                    tsRecord.SerialNumber = dataFile.deviceInfo.SerialNumber;
                    tsRecord.FwVersion = dataFile.deviceInfo.FWVersion;
                    passedCountCheck++;
                }
                else
                {
                    parseError |= ParseError.DeviceInfo;
                }

                // Each advance steps past the previous payload, its footer and the next block
                // header; changing the size or order of a sub-block type in the struct needs the
                // matching change in these sums.
                currentOffset += Marshal.SizeOf(typeof(DeviceInfoSpartanV1_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                // System settings expect header version 2, and the CRC length is the size of
                // SysSettingsSpartanNoAdmin_t.
                if (dataFile.systemSettingsHeader.starttag == 730000001
                    && dataFile.systemSettingsFooter.endtag == -729999999
                    && dataFile.systemSettingsHeader.ver == 2
                    && dataFile.systemSettingsHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(SysSettingsSpartanNoAdmin_t))) == dataFile.systemSettingsFooter.crc)
                {
                    tsRecord.SysSettings = (SysSettingsSpartan_t)dataFile.systemSettings;
                    passedCountCheck++;
                }
                else
                {
                    parseError |= ParseError.SystemSettings;
                }

                currentOffset += Marshal.SizeOf(typeof(SysSettingsSpartanNoAdmin_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.measurementSettingsHeader.starttag == 730000002
                    && dataFile.measurementSettingsFooter.endtag == -729999998
                    && dataFile.measurementSettingsHeader.ver == 1
                    && dataFile.measurementSettingsHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(MeasSettingsSpartanV1_t))) == dataFile.measurementSettingsFooter.crc)
                {
                    tsRecord.MeasSettings = (MeasSettingsSpartan_t)dataFile.measurementSettings;  // super important
                    passedCountCheck++;
                }
                else
                {
                    parseError |= ParseError.MeasSettings;
                }

                // These calls run whether or not measurement settings passed, so on failure they
                // work on whatever MeasSettings the record already held.
                // AssignPropertiesFromStruct comes last so it reads MeasSettings as the two
                // adjustment calls leave it.
                AdjustOddballSettings(tsRecord);
                ApplyCorrectOshaStandards(tsRecord);
                tsRecord.AssignPropertiesFromStruct(tsRecord.MeasSettings);

                currentOffset += Marshal.SizeOf(typeof(MeasSettingsSpartanV1_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.overallDataHeader.starttag == 730000004
                    && dataFile.overallDataFooter.endtag == -729999996
                    && dataFile.overallDataHeader.ver == 1
                    && dataFile.overallDataHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(OverallDataSpartanv1_t))) == dataFile.overallDataFooter.crc)
                {
                    tsRecord.AssignPropertiesFromStruct((OverallDataSpartan_t)dataFile.overallData);
                    passedCountCheck++;
                }
                else
                {
                    parseError |= ParseError.Overall;
                }

                currentOffset += Marshal.SizeOf(typeof(OverallDataSpartanv1_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                // The OBA CRC is checked apart from the other conditions: a mismatch sets the OBA
                // flag, but the data is still copied and counted, so Success can come back
                // together with ParseError.OBA.
                if (dataFile.obaDataHeader.starttag == 730000006
                    && dataFile.obaDataFooter.endtag == -729999994
                    && dataFile.obaDataHeader.ver == 1
                    && dataFile.obaDataHeader.length > 0)
                {
                    if (Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(ObaDataSpartan_t))) != dataFile.obaDataFooter.crc)
                    {
                        parseError |= ParseError.OBA; // for analysis
                    }

                    // The new array is sized NumObaAllBins, but only the first NumOba entries are
                    // copied from the file; any entries past NumOba keep default values.
                    ObaData48Bins_t fNewObaData = new ObaData48Bins_t
                    {
                        oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
                    };
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        fNewObaData.oba[i] = dataFile.obaData.oba[i];
                    }

                    tsRecord.ObaData = fNewObaData;
                    passedCountCheck++;
                }
                else
                {
                    parseError |= ParseError.OBA;
                }

                // All five sub-blocks must count; for example, if only system settings fail, the
                // count is 4, the result is CriticalError, and parseError holds SystemSettings.
                if (passedCountCheck == 5)
                {
                    tempResult = ParseResult.Success;
                }
                else
                {
                    tempResult = ParseResult.CriticalError;
                }
            }

            return (tempResult, parseError);
        }
    }
}

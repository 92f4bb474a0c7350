/*
 * Reads the Overall block of a Spartan file at block version TimeHist3 into a SpartanRecord. It
 * follows the same path as the TimeHist2 parser: a bounds check, one read of the whole block,
 * mapping onto OverallDataFileSpartanV3_t, then five sub-block checks in struct order with a
 * running byte offset. Measurement settings here expect header version 2 and a
 * MeasSettingsSpartanV2_t payload. Each step records its outcome in blockIsValid and passes it
 * with the sub-block's flag to SetParseErrors before the next step. An OBA CRC mismatch keeps that
 * block from counting toward Success, but its data is still copied.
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
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist3)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV3 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns NoResult with no flags when record is not a SpartanRecord, and CriticalError
        /// with no flags when the manifest bounds do not fit. Otherwise it returns Success only
        /// when all five sub-blocks count.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult tempResult = ParseResult.NoResult;
            ParseError parseError = ParseError.None;
            // Shared by all five steps; it is set back to false after each SetParseErrors call, so
            // that a pass in one sub-block is not reported for the next.
            bool blockIsValid = false;

            if (record is SpartanRecord tsRecord)
            {
                long blockStart = manifestEntry.startOffset;
                long blockLength = manifestEntry.length;
                // Same bounds test as the V2 parser, but against the size of the V3 struct; a
                // block shorter than OverallDataFileSpartanV3_t or reaching past the stream's end
                // fails.
                if (blockStart < 0
                    || blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV3_t))
                    || blockLength > source.Length - blockStart)
                {
                    return (ParseResult.CriticalError, parseError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                byte[] blockBytes = new byte[manifestEntry.length];
                int bytesRead = source.Read(blockBytes, 0, blockBytes.Length);

                Int32 passedCountCheck = 0;
                OverallDataFileSpartanV3_t dataFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV3_t>(blockBytes);

                // The file name is copied before any check, so it is kept even when every
                // sub-block fails.
                tsRecord.DataFileName = dataFile.fileHeader.name;

                // Points past the file info header and the device info block header, at the device
                // info payload, which is the only span the CRC below covers.
                int currentOffset = Marshal.SizeOf(typeof(FileInfoHeaderSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.deviceInfoHeader.starttag == 730000012
                    && dataFile.deviceInfoFooter.endtag == -729999988
                    && dataFile.deviceInfoHeader.ver == 1
                    && dataFile.deviceInfoHeader.length > 0)
                {
                    // The CRC test is nested inside the tag, version and length test. blockIsValid
                    // becomes true only when all of them pass, the same as with a single combined
                    // condition.
                    if (Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(DeviceInfoSpartanV1_t))) == dataFile.deviceInfoFooter.crc)
                    {
                        tsRecord.DeviceInfo = (DeviceInfoSpartan_t)dataFile.deviceInfo;
                        tsRecord.Model = dataFile.deviceInfo.Model;
                        tsRecord.MeterType = LDConvert.GetMeterTypeFromModel(tsRecord.Model);
                        tsRecord.SerialNumber = dataFile.deviceInfo.SerialNumber;
                        tsRecord.FwVersion = dataFile.deviceInfo.FWVersion;
                        passedCountCheck++;
                        blockIsValid = true;
                    }
                }
                parseError = SetParseErrors(parseError, ParseError.DeviceInfo, blockIsValid);
                blockIsValid = false;

                // Each advance steps over the previous payload, its footer and the next block
                // header, matching the V3 struct's field order.
                currentOffset += Marshal.SizeOf(typeof(DeviceInfoSpartanV1_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.systemSettingsHeader.starttag == 730000001
                    && dataFile.systemSettingsFooter.endtag == -729999999
                    && dataFile.systemSettingsHeader.ver == 2
                    && dataFile.systemSettingsHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(SysSettingsSpartanNoAdmin_t))) == dataFile.systemSettingsFooter.crc)
                {
                    tsRecord.SysSettings = (SysSettingsSpartan_t)dataFile.systemSettings;
                    passedCountCheck++;
                    blockIsValid = true;
                }
                parseError = SetParseErrors(parseError, ParseError.SystemSettings, blockIsValid);
                blockIsValid = false;

                currentOffset += Marshal.SizeOf(typeof(SysSettingsSpartanNoAdmin_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                // Measurement settings expect header version 2 here, and the CRC length is the
                // size of MeasSettingsSpartanV2_t, which also sets the next offset advance.
                if (dataFile.measurementSettingsHeader.starttag == 730000002
                    && dataFile.measurementSettingsFooter.endtag == -729999998
                    && dataFile.measurementSettingsHeader.ver == 2
                    && dataFile.measurementSettingsHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(MeasSettingsSpartanV2_t))) == dataFile.measurementSettingsFooter.crc)
                {
                    tsRecord.MeasSettings = (MeasSettingsSpartan_t)dataFile.measurementSettings;  // super important
                    passedCountCheck++;
                    blockIsValid = true;
                }

                // These run whether or not measurement settings passed, and before that outcome
                // goes to SetParseErrors. AssignPropertiesFromStruct runs last so it sees
                // MeasSettings as the adjustments leave it.
                AdjustOddballSettings(tsRecord);
                ApplyCorrectOshaStandards(tsRecord);
                tsRecord.AssignPropertiesFromStruct(tsRecord.MeasSettings);

                parseError = SetParseErrors(parseError, ParseError.MeasSettings, blockIsValid);
                blockIsValid = false;

                currentOffset += Marshal.SizeOf(typeof(MeasSettingsSpartanV2_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.overallDataHeader.starttag == 730000004
                    && dataFile.overallDataFooter.endtag == -729999996
                    && dataFile.overallDataHeader.ver == 1
                    && dataFile.overallDataHeader.length > 0
                    && Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(OverallDataSpartanv1_t))) == dataFile.overallDataFooter.crc)
                {
                    tsRecord.AssignPropertiesFromStruct((OverallDataSpartan_t)dataFile.overallData);
                    passedCountCheck++;
                    blockIsValid = true;
                }
                parseError = SetParseErrors(parseError, ParseError.Overall, blockIsValid);
                blockIsValid = false;

                currentOffset += Marshal.SizeOf(typeof(OverallDataSpartanv1_t)) + Marshal.SizeOf(typeof(BlockFooterSpartan_t)) + Marshal.SizeOf(typeof(BlockHeaderSpartan_t));
                if (dataFile.obaDataHeader.starttag == 730000006
                    && dataFile.obaDataFooter.endtag == -729999994
                    && dataFile.obaDataHeader.ver == 1
                    && dataFile.obaDataHeader.length > 0)
                {
                    // Only the count and blockIsValid depend on the OBA CRC; the data below is
                    // copied whenever tags, version and length pass, so a CRC mismatch gives
                    // CriticalError with ObaData still set on the record.
                    if (Crc.Crc16(0, blockBytes, currentOffset, Marshal.SizeOf(typeof(ObaDataSpartan_t))) == dataFile.obaDataFooter.crc)
                    {
                        passedCountCheck++;
                        blockIsValid = true;
                    }

                    // Sized NumObaAllBins, but only the first NumOba entries come from the file;
                    // any entries past NumOba keep default values.
                    ObaData48Bins_t fNewObaData = new ObaData48Bins_t
                    {
                        oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
                    };
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        fNewObaData.oba[i] = dataFile.obaData.oba[i];
                    }
                    tsRecord.ObaData = fNewObaData;
                }

                // This is the last step, so blockIsValid needs no reset afterwards; if the tag
                // test failed, blockIsValid is still false and ObaData is left untouched.
                parseError = SetParseErrors(parseError, ParseError.OBA, blockIsValid);

                // All five sub-blocks must count; for example, four passing blocks and an OBA CRC
                // mismatch give a count of 4 and CriticalError.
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

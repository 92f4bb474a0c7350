/*
 * Reads one overall-data section of a Spartan file from a stream into a record. Parse checks that
 * the manifest entry's byte range holds the whole V7 struct and lies inside the stream. It then
 * reads those bytes and marshals them into one OverallDataFileSpartanV7_t. It walks the struct's
 * eight blocks in layout order and validates each by its start and end tags, its version, a
 * positive length and a CRC16 over its payload bytes. Each valid block is copied onto the record,
 * each block's outcome is merged into the returned ParseError, and the count of valid blocks picks
 * the ParseResult.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Tagged with the Overall section and the Overall7 block version. The class has no fields, so
    /// all state lives in Parse's locals and in the record it fills.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.Overall7)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    [ComVisible(true)]
    public class SpartanOverallParserV7 : SpartanRecordParser
    {
        /// <summary>
        /// A record that is not a SpartanRecord returns (NoResult, None). A short or out-of-range
        /// manifest entry returns CriticalError. Otherwise the record is filled block by block. A
        /// block that fails leaves its record properties as they were, and the result is Success
        /// only when all eight blocks pass.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = ParseError.None;
            // One success flag is shared by every block and reset to false after each one, so a
            // pass can't carry into the next block's error flag.
            bool success = false;

            if (record is SpartanRecord typedRecord)
            {
                // Size of the whole marshalled V7 layout. The entry must hold at least this many
                // bytes so the struct conversion has a full struct's worth of data.
                int structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV7_t));
                // The cast makes the end-offset sum 64-bit, so a large start plus length can't
                // wrap to a small value and slip past the stream-length check.
                if (manifestEntry.length < structSize
                    || (long)manifestEntry.startOffset + manifestEntry.length > source.Length)
                {
                    // parseError is still None here, so callers get CriticalError with no block
                    // flags set.
                    return (ParseResult.CriticalError, parseError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The buffer is sized from the manifest and may be longer than the struct. Only
                // the first structSize bytes are mapped and covered by the CRC checks.
                byte[] fileBytes = new byte[manifestEntry.length];
                source.Read(fileBytes, 0, fileBytes.Length);
                // Counts blocks that pass all five checks; it is compared with 8 at the end.
                int blocksParsed = 0;

                var overallFileData = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV7_t>(fileBytes, 0);

                // Assign the filename
                typedRecord.DataFileName = overallFileData.fileHeader.name;

                // Create an offset value
                int offSet = Marshal.SizeOf(overallFileData.fileHeader) + Marshal.SizeOf(overallFileData.deviceInfoHeader);

                // offSet is the first payload byte of device info, past the file header and this
                // block's header. The CRC covers only the payload, not the header or footer. For
                // example, a 40-byte file header and a 12-byte block header would start the CRC at
                // byte 52 and run for sizeof(deviceInfo) bytes. Every check must hold, and the CRC
                // is only computed if the earlier ones pass.
                if (overallFileData.deviceInfoHeader.starttag == 730000012                                                               // Check Start Block
                    && overallFileData.deviceInfoFooter.endtag == -729999988                                                                // Check End Block
                    && overallFileData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1                                          // Check Version
                    && overallFileData.deviceInfoHeader.length > 0                                                                          // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.deviceInfo)) == overallFileData.deviceInfoFooter.crc) // Check CRC
                {
                    typedRecord.DeviceInfo = (DeviceInfoSpartan_t)overallFileData.deviceInfo;

                    // The fixed char arrays are NUL-padded, and Trim('\0') strips the padding from
                    // both ends so only the text remains. Meter type is derived from the trimmed
                    // model, so the trim must come first.
                    typedRecord.Model = new string(overallFileData.deviceInfo.Model.value).Trim('\0');
                    typedRecord.MeterType = LDConvert.GetMeterTypeFromModel(typedRecord.Model);
                    typedRecord.SerialNumber = new string(overallFileData.deviceInfo.SerialNumber.value).Trim('\0');
                    typedRecord.FwVersion = new string(overallFileData.deviceInfo.FWVersion.value).Trim('\0');
                    blocksParsed++;
                    success = true;
                }
                // The outcome is merged on both pass and fail, so each block contributes its own
                // flag to parseError.
                parseError = SetParseErrors(parseError, (ParseError.DeviceInfo), success);
                success = false;

                // Moves past this block's payload and footer and the next block's header to reach
                // the system settings payload. The offset advances even when the previous block
                // failed, so later blocks are still checked at their fixed positions.
                offSet += Marshal.SizeOf(overallFileData.deviceInfo) + Marshal.SizeOf(overallFileData.deviceInfoFooter) + Marshal.SizeOf(overallFileData.systemSettingsHeader);
                if (overallFileData.systemSettingsHeader.starttag == 730000001                                                          // Check Start Block
                    && overallFileData.systemSettingsFooter.endtag == -729999999                                                            // Check End Block
                    && overallFileData.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3                                  // Check Version
                    && overallFileData.systemSettingsHeader.length > 0                                                                      // Length is positive
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.systemSettings)) == overallFileData.systemSettingsFooter.crc) // Check CRC
                {
                    typedRecord.SysSettings = (SysSettingsSpartan_t)overallFileData.systemSettings;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.SystemSettings), success);
                success = false;


                offSet += Marshal.SizeOf(overallFileData.systemSettings) + Marshal.SizeOf(overallFileData.systemSettingsFooter) + Marshal.SizeOf(overallFileData.measurementSettingsHeader);
                // The measurement settings version is compared with the literal 2, not with a
                // named constant.
                if (overallFileData.measurementSettingsHeader.starttag == 730000002                                                           // Check Start Block
                    && overallFileData.measurementSettingsFooter.endtag == -729999998                                                           // Check End Block
                    && overallFileData.measurementSettingsHeader.ver == 2                                                                       // Check Version
                    && overallFileData.measurementSettingsHeader.length > 0                                                                     // Length is positive
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.measurementSettings)) == overallFileData.measurementSettingsFooter.crc) // Check CRC
                {
                    // Dos1Enable is set on the local struct after the CRC check, so the CRC still
                    // reflects the file bytes. Every accepted measurement settings block reaches
                    // the record with it on, whatever value was stored.
                    overallFileData.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;
                    typedRecord.MeasSettings = (MeasSettingsSpartan_t)overallFileData.measurementSettings;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.MeasSettings), success);
                success = false;

                offSet += Marshal.SizeOf(overallFileData.measurementSettings) + Marshal.SizeOf(overallFileData.measurementSettingsFooter) + Marshal.SizeOf(overallFileData.overallDataHeader);
                // The overall data block is checked in the same way and converted to
                // OverallDataSpartan_t before it is stored.
                if (overallFileData.overallDataHeader.starttag == 730000004                                                            // Check Start Block
                    && overallFileData.overallDataFooter.endtag == -729999996                                                              // Check End Block
                    && overallFileData.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1                                     // Check Version
                    && overallFileData.overallDataHeader.length > 0                                                                       // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.overallData)) == overallFileData.overallDataFooter.crc) // Check CRC
                {
                    typedRecord.OverallData = (OverallDataSpartan_t)overallFileData.overallData;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.Overall), success);
                success = false;

                offSet += Marshal.SizeOf(overallFileData.overallData) + Marshal.SizeOf(overallFileData.overallDataFooter) + Marshal.SizeOf(overallFileData.obaDataHeader);
                // OBA uses version 1 as a literal, with its own tag pair.
                if (overallFileData.obaDataHeader.starttag == 730000006                                                                // Check Start Block
                    && overallFileData.obaDataFooter.endtag == -729999994                                                                  // Check End Block
                    && overallFileData.obaDataHeader.ver == 1                                                                               // Check Version
                    && overallFileData.obaDataHeader.length > 0                                                                             // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.obaData)) == overallFileData.obaDataFooter.crc)      // Check CRC
                {
                    // The record's array is sized to NumObaAllBins, but only the first NumOba
                    // entries come from the file. Entries beyond NumOba keep default DetectorTs_t
                    // values.
                    ObaData48Bins_t obaData48Bins = new ObaData48Bins_t();
                    obaData48Bins.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int j = 0; j < SpartanConstants.NumOba; j++)
                    {
                        obaData48Bins.oba[j] = overallFileData.obaData.oba[j];
                    }
                    typedRecord.ObaData = obaData48Bins;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.OBA), success);
                success = false;

                offSet += Marshal.SizeOf(overallFileData.obaData) + Marshal.SizeOf(overallFileData.obaDataFooter) + Marshal.SizeOf(overallFileData.excdDataHeader);
                if (overallFileData.excdDataHeader.starttag == 730000015                                                                // Check Start Block
                    && overallFileData.excdDataFooter.endtag == -729999985                                                                  // Check End Block
                    && overallFileData.excdDataHeader.ver == SpartanConstants.ExcdDataVersion                                               // Check Version
                    && overallFileData.excdDataHeader.length > 0                                                                            // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.excdData)) == overallFileData.excdDataFooter.crc)    // Check CRC
                {
                    // The excd, pre-cal and post-cal blocks are stored as read, with no
                    // conversion.
                    typedRecord.ExcdData = overallFileData.excdData;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.Excd), success);
                success = false;

                offSet += Marshal.SizeOf(overallFileData.excdData) + Marshal.SizeOf(overallFileData.excdDataFooter) + Marshal.SizeOf(overallFileData.preCalDataHeader);
                // Pre-cal and post-cal share PrePostCalVersion but have different tag pairs, so
                // each block is still matched to its own position.
                if (overallFileData.preCalDataHeader.starttag == 730000013                                                              // Check Start Block
                    && overallFileData.preCalDataFooter.endtag == -729999987                                                                // Check End Block
                    && overallFileData.preCalDataHeader.ver == SpartanConstants.PrePostCalVersion                                           // Check Version
                    && overallFileData.preCalDataHeader.length > 0                                                                          // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.preCalData)) == overallFileData.preCalDataFooter.crc) // Check CRC
                {
                    typedRecord.PreCal = overallFileData.preCalData;
                    blocksParsed++;
                    success = true;
                }
                parseError = SetParseErrors(parseError, (ParseError.PreCal), success);
                success = false;

                offSet += Marshal.SizeOf(overallFileData.preCalData) + Marshal.SizeOf(overallFileData.preCalDataFooter) + Marshal.SizeOf(overallFileData.postCalDataHeader);
                if (overallFileData.postCalDataHeader.starttag == 730000014                                                              // Check Start Block
                    && overallFileData.postCalDataFooter.endtag == -729999986                                                               // Check End Block
                    && overallFileData.postCalDataHeader.ver == SpartanConstants.PrePostCalVersion                                          // Check Version
                    && overallFileData.postCalDataHeader.length > 0                                                                         // Length is valid
                    && Crc.Crc16(0, fileBytes, offSet, Marshal.SizeOf(overallFileData.postCalData)) == overallFileData.postCalDataFooter.crc) // Check CRC
                {
                    typedRecord.PostCal = overallFileData.postCalData;
                    blocksParsed++;
                    success = true;
                }
                // This is the last block, so success is not reset.
                parseError = SetParseErrors(parseError, (ParseError.PostCal), success);

                // Eight counts every block: device info, system settings, measurement settings,
                // overall, OBA, excd, pre-cal and post-cal. For example, seven passing blocks give
                // ParseError, with the failing block's flag merged into parseError. Zero passing
                // blocks give CriticalError.
                if (blocksParsed == 8)
                {
                    result = ParseResult.Success;
                }
                else if (blocksParsed > 0)
                {
                    result = ParseResult.ParseError;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }
            // Reached with NoResult and None when the record type didn't match; otherwise it
            // carries the block-count result.
            return (result, parseError);
        }
    }
}

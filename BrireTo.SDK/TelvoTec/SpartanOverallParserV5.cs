/*
 * Reads the Overall block named by a manifest entry into a SpartanRecord. The block is copied from
 * the stream into a byte array and marshalled once into OverallDataFileSpartanV5_t. Eight sections
 * are then checked in file order, from device info to post-cal, and each one is copied onto the
 * record only if it passes. A running byte offset, built from the marshalled sizes of the struct
 * fields, tells each CRC where its section's payload starts. The result is Success only when all
 * eight sections pass.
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
    /// The FileSection and FileVersion attributes label this parser with the Overall block and the
    /// TimeHist5 version, and ComVisible(true) exposes the class to COM clients.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.Overall)]
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist5)]
    [ComVisible(true)]
    public class SpartanOverallParserV5 : SpartanRecordParser
    {

        /// <summary>
        /// blockVersion is not read here. A record that is not a SpartanRecord returns (NoResult,
        /// None) without touching the stream.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            bool sectionOkay = false;

            SpartanRecord SpartanRecord = record as SpartanRecord;
            if(SpartanRecord != null)
            {
                // Testing start > Length - length keeps a start + length sum out of the check. For
                // a 1000-byte stream and a 300-byte block, a start of 800 fails because 800 > 700.
                // The minimum length ensures the buffer is at least as large as the struct
                // marshalled from it. A failed check returns CriticalError with error still None.
                long blockStart = (long)manifestEntry.startOffset;
                long blockLength = (long)manifestEntry.length;
                if (blockStart < 0 ||
                    blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV5_t)) ||
                    blockStart > source.Length - blockLength)
                {
                    return (ParseResult.CriticalError, error);
                }

                // Together, the checks above keep the manifest length no larger than the stream,
                // so this buffer never outgrows the source.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                Byte[] data = new byte[manifestEntry.length];
                source.Read(data, 0, data.Length);

                // successCount counts the sections that pass every check. offset is the position
                // in data where the next payload begins, and the CRC calls read from there.
                int successCount = 0;
                int offset = 0;

                // The struct is marshalled from byte 0, so its field order must match the on-disk
                // layout. Every offset step below relies on that same order: file header, then
                // header, payload and footer for each section.
                var overallPart = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV5_t>(data, 0);
                // The file name is copied without any check, so it is set even when every section
                // fails.
                SpartanRecord.DataFileName = overallPart.fileHeader.name;
                // Moves offset past the file header and the first section header. With a 64-byte
                // file header and a 16-byte section header, for example, the device info CRC would
                // start at byte 80.
                offset += Marshal.SizeOf(overallPart.fileHeader) + Marshal.SizeOf(overallPart.deviceInfoHeader);
                // A section passes when its start and end tags match fixed values, its version
                // matches and its header length is positive. Its CRC-16, seeded with 0 over
                // exactly the payload bytes, must also equal the footer crc. The header length is
                // only tested for being positive, and the number of bytes checked comes from
                // Marshal.SizeOf.
                if (overallPart.deviceInfoHeader.starttag == 730000012 &&
                     overallPart.deviceInfoFooter.endtag == -729999988 &&
                     overallPart.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                     overallPart.deviceInfoHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.deviceInfo)) == overallPart.deviceInfoFooter.crc)
                {
                    SpartanRecord.DeviceInfo = (DeviceInfoSpartan_t)overallPart.deviceInfo;
                    // NUL characters are trimmed from both ends of each fixed char array. The
                    // meter type is derived from the trimmed model.
                    SpartanRecord.Model = (new string(overallPart.deviceInfo.Model.value)).Trim('\0');
                    SpartanRecord.MeterType = LDConvert.GetMeterTypeFromModel(SpartanRecord.Model);
                    SpartanRecord.SerialNumber = (new string(overallPart.deviceInfo.SerialNumber.value)).Trim('\0');
                    SpartanRecord.FwVersion = (new string(overallPart.deviceInfo.FWVersion.value)).Trim('\0');
                    successCount++;
                    sectionOkay = true;
                }
                // sectionOkay is reset after each SetParseErrors call so that one section's
                // outcome cannot carry into the next.
                error = SetParseErrors(error, ParseError.DeviceInfo, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.deviceInfo) + Marshal.SizeOf(overallPart.deviceInfoFooter) + Marshal.SizeOf(overallPart.systemSettingsHeader);
                if (overallPart.systemSettingsHeader.starttag == 730000001 &&
                     overallPart.systemSettingsFooter.endtag == -729999999 &&
                     overallPart.systemSettingsHeader.ver == 2 &&
                     overallPart.systemSettingsHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.systemSettings)) == overallPart.systemSettingsFooter.crc)
                {
                    SpartanRecord.SysSettings = (SysSettingsSpartan_t)overallPart.systemSettings;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.SystemSettings, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.systemSettings) + Marshal.SizeOf(overallPart.systemSettingsFooter) + Marshal.SizeOf(overallPart.measurementSettingsHeader);
                if (overallPart.measurementSettingsHeader.starttag == 730000002 &&
                     overallPart.measurementSettingsFooter.endtag == -729999998 &&
                     overallPart.measurementSettingsHeader.ver == 2 &&
                     overallPart.measurementSettingsHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.measurementSettings)) == overallPart.measurementSettingsFooter.crc)
                {
                    SpartanRecord.MeasSettings = (MeasSettingsSpartan_t)overallPart.measurementSettings;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.MeasSettings, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.measurementSettings) + Marshal.SizeOf(overallPart.measurementSettingsFooter) + Marshal.SizeOf(overallPart.overallDataHeader);
                if (overallPart.overallDataHeader.starttag == 730000004 &&
                     overallPart.overallDataFooter.endtag == -729999996 &&
                     overallPart.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                     overallPart.overallDataHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.overallData)) == overallPart.overallDataFooter.crc)
                {
                    SpartanRecord.OverallData = (OverallDataSpartan_t)overallPart.overallData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.Overall, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.overallData) + Marshal.SizeOf(overallPart.overallDataFooter) + Marshal.SizeOf(overallPart.obaDataHeader);
                if (overallPart.obaDataHeader.starttag == 730000006 &&
                     overallPart.obaDataFooter.endtag == -729999994 &&
                     overallPart.obaDataHeader.ver == 1 &&
                     overallPart.obaDataHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.obaData)) == overallPart.obaDataFooter.crc)
                {
                    // Room is made for NumObaAllBins entries, but only the first NumOba are
                    // copied, so the rest keep their default values.
                    ObaData48Bins_t oba = new ObaData48Bins_t();
                    oba.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        oba.oba[i] = overallPart.obaData.oba[i];
                    }
                    SpartanRecord.ObaData = oba;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.OBA, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.obaData) + Marshal.SizeOf(overallPart.obaDataFooter) + Marshal.SizeOf(overallPart.excdDataHeader);
                if (overallPart.excdDataHeader.starttag == 730000015 &&
                     overallPart.excdDataFooter.endtag == -729999985 &&
                     overallPart.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                     overallPart.excdDataHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.excdData)) == overallPart.excdDataFooter.crc)
                {
                    SpartanRecord.ExcdData = overallPart.excdData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.Excd, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.excdData) + Marshal.SizeOf(overallPart.excdDataFooter) + Marshal.SizeOf(overallPart.preCalDataHeader);
                if (overallPart.preCalDataHeader.starttag == 730000013 &&
                     overallPart.preCalDataFooter.endtag == -729999987 &&
                     overallPart.preCalDataHeader.ver == 1 &&
                     overallPart.preCalDataHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.preCalData)) == overallPart.preCalDataFooter.crc)
                {
                    // Only date and sensitivity are taken, and deviation stays at its default.
                    PrePostCalSpartan_v2_t calData = new PrePostCalSpartan_v2_t();
                    calData.date = overallPart.preCalData.date;
                    calData.sensitivity = overallPart.preCalData.sensitivity;
                    SpartanRecord.PreCal = calData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.PreCal, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.preCalData) + Marshal.SizeOf(overallPart.preCalDataFooter) + Marshal.SizeOf(overallPart.postCalDataHeader);
                if (overallPart.postCalDataHeader.starttag == 730000014 &&
                     overallPart.postCalDataFooter.endtag == -729999986 &&
                     overallPart.postCalDataHeader.ver == 1 &&
                     overallPart.postCalDataHeader.length > 0 &&
                     Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.postCalData)) == overallPart.postCalDataFooter.crc)
                {
                    PrePostCalSpartan_v2_t calData = new PrePostCalSpartan_v2_t();
                    calData.date = overallPart.postCalData.date;
                    calData.sensitivity = overallPart.postCalData.sensitivity;
                    // Deviation is the post-cal sensitivity minus the record's PreCal sensitivity.
                    // For example, 103 after 100 gives 3.
                    calData.deviation = calData.sensitivity - SpartanRecord.PreCal.sensitivity;
                    SpartanRecord.PostCal = calData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.PostCal, sectionOkay);
                
                // Any single failed section makes the whole result CriticalError, while error
                // still carries each section's outcome.
                if (successCount == 8)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }
            return (result, error);
        }
    }
}

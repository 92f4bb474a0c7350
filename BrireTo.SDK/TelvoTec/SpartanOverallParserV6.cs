/*
 * Parses the Overall block named by a manifest entry into a SpartanRecord. The block is read into
 * a byte array and marshalled once into OverallDataFileSpartanV6_t. Eight sections are then
 * validated in file order, each by tags, version, length and a CRC over its payload, and each one
 * that passes is copied onto the record. A running byte offset locates every payload for its CRC.
 * The result separates all passing, some passing and none passing.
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
    /// The attributes label this parser with the Overall block and the Overall6 version, and
    /// ComVisible(true) exposes it to COM clients.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.Overall)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall6)]
    [ComVisible(true)]
    public class SpartanOverallParserV6 : SpartanRecordParser
    {

        /// <summary>
        /// blockVersion is unused. A record that is not a SpartanRecord yields (NoResult, None) and
        /// the stream is left untouched.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            bool sectionOkay = false;

            SpartanRecord SpartanRecord = record as SpartanRecord;
            if (SpartanRecord != null)
            {
                // The block must start at or after 0, be at least the size of the marshalled
                // struct and end within the stream. Writing the test as start > Length - length
                // avoids a sum. For example, a 200-byte block at 900 in a 1000-byte stream fails,
                // because 900 > 800.
                long blockStart = (long)manifestEntry.startOffset;
                long blockLength = (long)manifestEntry.length;
                if (blockStart < 0
                    || blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV6_t))
                    || blockStart > source.Length - blockLength)
                {
                    return (ParseResult.CriticalError, error);
                }

                // The bounds checks above keep this buffer no larger than the stream. The read
                // begins at the block's absolute offset.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                Byte[] data = new byte[manifestEntry.length];
                source.Read(data, 0, data.Length);

                int successCount = 0;
                // preCalOkay becomes true only when pre-cal passes during this call, so a post-cal
                // deviation is never computed from a PreCal left over from earlier.
                bool preCalOkay = false;
                int offset = 0;

                // Marshalling starts at byte 0, so the struct's field order must mirror the block
                // layout that the offset arithmetic walks.
                var overallPart = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV6_t>(data, 0);
                SpartanRecord.DataFileName = overallPart.fileHeader.name;
                // offset now points at the device info payload. For example, a 64-byte file header
                // plus a 16-byte header puts it at 80.
                offset += Marshal.SizeOf(overallPart.fileHeader) + Marshal.SizeOf(overallPart.deviceInfoHeader);
                // Each section needs matching start and end tags, the expected version and a
                // positive header length. Its CRC-16, seeded with 0 over exactly Marshal.SizeOf of
                // the payload starting at offset, must also match the footer crc.
                if (overallPart.deviceInfoHeader.starttag == 730000012
                    && overallPart.deviceInfoFooter.endtag == -729999988
                    && overallPart.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1
                    && overallPart.deviceInfoHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.deviceInfo)) == overallPart.deviceInfoFooter.crc)
                {
                    SpartanRecord.DeviceInfo = (DeviceInfoSpartan_t)overallPart.deviceInfo;
                    // Trim('\0') strips NULs from both ends of the fixed char arrays. The meter
                    // type is derived from the trimmed model string.
                    SpartanRecord.Model = (new string(overallPart.deviceInfo.Model.value)).Trim('\0');
                    SpartanRecord.MeterType = LDConvert.GetMeterTypeFromModel(SpartanRecord.Model);
                    SpartanRecord.SerialNumber = (new string(overallPart.deviceInfo.SerialNumber.value)).Trim('\0');
                    SpartanRecord.FwVersion = (new string(overallPart.deviceInfo.FWVersion.value)).Trim('\0');
                    successCount++;
                    sectionOkay = true;
                }
                // After each section, the running error, that section's flag and its pass state go
                // to SetParseErrors. sectionOkay is then cleared for the next section.
                error = SetParseErrors(error, ParseError.DeviceInfo, sectionOkay);
                sectionOkay = false;

                // Every step skips the previous payload, its footer and the next header, leaving
                // offset on the next payload.
                offset += Marshal.SizeOf(overallPart.deviceInfo) + Marshal.SizeOf(overallPart.deviceInfoFooter) + Marshal.SizeOf(overallPart.systemSettingsHeader);
                if (overallPart.systemSettingsHeader.starttag == 730000001
                    && overallPart.systemSettingsFooter.endtag == -729999999
                    && overallPart.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3
                    && overallPart.systemSettingsHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.systemSettings)) == overallPart.systemSettingsFooter.crc)
                {
                    overallPart.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;
                    SpartanRecord.SysSettings = (SysSettingsSpartan_t)overallPart.systemSettings;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.SystemSettings, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.systemSettings) + Marshal.SizeOf(overallPart.systemSettingsFooter) + Marshal.SizeOf(overallPart.measurementSettingsHeader);
                if (overallPart.measurementSettingsHeader.starttag == 730000002
                    && overallPart.measurementSettingsFooter.endtag == -729999998
                    && overallPart.measurementSettingsHeader.ver == 2
                    && overallPart.measurementSettingsHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.measurementSettings)) == overallPart.measurementSettingsFooter.crc)
                {
                    // Dos1Enable is forced on after the CRC has already been checked against data.
                    // The stored measurement settings therefore always have it on, whatever the
                    // file held.
                    overallPart.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;
                    SpartanRecord.MeasSettings = (MeasSettingsSpartan_t)overallPart.measurementSettings;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.MeasSettings, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.measurementSettings) + Marshal.SizeOf(overallPart.measurementSettingsFooter) + Marshal.SizeOf(overallPart.overallDataHeader);
                if (overallPart.overallDataHeader.starttag == 730000004
                    && overallPart.overallDataFooter.endtag == -729999996
                    && overallPart.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1
                    && overallPart.overallDataHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.overallData)) == overallPart.overallDataFooter.crc)
                {
                    SpartanRecord.OverallData = (OverallDataSpartan_t)overallPart.overallData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.Overall, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.overallData) + Marshal.SizeOf(overallPart.overallDataFooter) + Marshal.SizeOf(overallPart.obaDataHeader);

                if (overallPart.obaDataHeader.starttag == 730000006
                    && overallPart.obaDataFooter.endtag == -729999994
                    && overallPart.obaDataHeader.ver == 1
                    && overallPart.obaDataHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.obaData)) == overallPart.obaDataFooter.crc)
                {
                    ObaData48Bins_t oba = new ObaData48Bins_t();
                    // Only the first NumOba of the NumObaAllBins slots are filled, and the
                    // remainder keep their default values.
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
                if (overallPart.excdDataHeader.starttag == 730000015
                    && overallPart.excdDataFooter.endtag == -729999985
                    && overallPart.excdDataHeader.ver == SpartanConstants.ExcdDataVersion
                    && overallPart.excdDataHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.excdData)) == overallPart.excdDataFooter.crc)
                {
                    SpartanRecord.ExcdData = overallPart.excdData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.Excd, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.excdData) + Marshal.SizeOf(overallPart.excdDataFooter) + Marshal.SizeOf(overallPart.preCalDataHeader);
                if (overallPart.preCalDataHeader.starttag == 730000013
                    && overallPart.preCalDataFooter.endtag == -729999987
                    && overallPart.preCalDataHeader.ver == 1
                    && overallPart.preCalDataHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.preCalData)) == overallPart.preCalDataFooter.crc)
                {
                    PrePostCalSpartan_v2_t calData = new PrePostCalSpartan_v2_t();
                    calData.date = overallPart.preCalData.date;
                    calData.sensitivity = overallPart.preCalData.sensitivity;
                    SpartanRecord.PreCal = calData;
                    preCalOkay = true;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.PreCal, sectionOkay);
                sectionOkay = false;

                offset += Marshal.SizeOf(overallPart.preCalData) + Marshal.SizeOf(overallPart.preCalDataFooter) + Marshal.SizeOf(overallPart.postCalDataHeader);
                if (overallPart.postCalDataHeader.starttag == 730000014
                    && overallPart.postCalDataFooter.endtag == -729999986
                    && overallPart.postCalDataHeader.ver == 1
                    && overallPart.postCalDataHeader.length > 0
                    && Crc.Crc16(0, data, offset, Marshal.SizeOf(overallPart.postCalData)) == overallPart.postCalDataFooter.crc)
                {
                    PrePostCalSpartan_v2_t calData = new PrePostCalSpartan_v2_t();
                    calData.date = overallPart.postCalData.date;
                    calData.sensitivity = overallPart.postCalData.sensitivity;
                    // Deviation is post-cal minus pre-cal sensitivity, for example 103 after 100
                    // gives 3. When pre-cal did not pass, deviation keeps its default.
                    if (preCalOkay)
                        calData.deviation = calData.sensitivity - SpartanRecord.PreCal.sensitivity;
                    SpartanRecord.PostCal = calData;
                    successCount++;
                    sectionOkay = true;
                }
                error = SetParseErrors(error, ParseError.PostCal, sectionOkay);
                
                // Eight passing sections give Success and one to seven give ParseError. For
                // example, seven sections with a bad post-cal CRC give ParseError, and none
                // passing gives CriticalError.
                if (successCount == 8)
                {
                    result = ParseResult.Success;
                }
                else if (successCount > 0)
                {
                    result = ParseResult.ParseError;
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

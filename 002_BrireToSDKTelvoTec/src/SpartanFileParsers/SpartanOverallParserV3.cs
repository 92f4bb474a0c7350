/*
 * Parses the V3 overall-data entry the same way as V2: five sections are checked in order with
 * tag, version, length and CRC-16 tests against the raw buffer at the running src_ptr offset. Each
 * section's tests are joined into one condition. A shared sectionSuccess flag records the outcome
 * and is passed to SetParseErrors, together with the current error set and that section's flag,
 * and the value it returns becomes the new error set. Measurement settings here require header
 * version 2, where V2 requires 1. The status is Success only when all five sections pass.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// Parses version 3 of the overall data block.
    /// </summary>
    /// <seealso cref="BrireTo.SDK.TelvoTec.SpartanFileParsers.SpartanOverallParserBase" />
    [FileVersion(Version = SpartanFileBlockVersion.V3)]
    [FileSection(Section = SpartanFileBlock.OverallFileType)]
    public class SpartanOverallParserV3 : SpartanOverallParserBase
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult status = ParseResult.NoResult;
            ParseError errors = ParseError.NoFail;
            // This flag is shared by all five sections. It must be reset to false after each
            // SetParseErrors call, or a section that passed would carry its true value into the
            // next section's check.
            bool sectionSuccess = false;

            if (record is SpartanRecord spartanRecord)
            {
                long entryOffset = (long)manifestEntry.startOffset;
                long entryLength = (long)manifestEntry.length;

                if (entryOffset < 0 ||
                    entryLength < Marshal.SizeOf<OverallDataFileSpartanV3_t>() ||
                    entryOffset > source.Length - entryLength)
                {
                    // The entry must hold the whole marshalled V3 struct and fit inside the
                    // stream; otherwise the method stops before any seek or read.
                    return (ParseResult.CriticalError, errors | ParseError.FailGenericError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                var srcArray = new byte[manifestEntry.length];

                source.Read(srcArray, 0, srcArray.Length);

                OverallDataFileSpartanV3_t dataRecord = srcArray.ByteArrayToStruct<OverallDataFileSpartanV3_t>();

                int successCount = 0;

                spartanRecord.DataFileName = dataRecord.fileHeader.name;

                //Markers for offset calculation
                int src_ptr = 0;
                // src_ptr starts at the device info payload, just past the file header and the
                // device info header.
                src_ptr = Marshal.SizeOf(dataRecord.fileHeader) + Marshal.SizeOf(dataRecord.deviceInfoHeader);

                //Device Info
                if (dataRecord.deviceInfoHeader.starttag == 730000012 &&
                    dataRecord.deviceInfoFooter.endtag == -729999988 &&
                    dataRecord.deviceInfoHeader.ver == 1 &&
                    dataRecord.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.deviceInfo)) == dataRecord.deviceInfoFooter.crc)
                {
                    spartanRecord.DeviceInfo = dataRecord.deviceInfo;
                    spartanRecord.Model = dataRecord.deviceInfo.Model;
                    spartanRecord.MeterType = spartanRecord.Model.GetMeterTypeFromModel();
                    spartanRecord.SerialNumber = dataRecord.deviceInfo.SerialNumber;
                    spartanRecord.FwVersion = dataRecord.deviceInfo.FWVersion;

                    successCount++;
                    sectionSuccess = true;
                }
                // Because && short-circuits, the CRC above is computed only when the tag, version
                // and length tests all pass. SetParseErrors receives only the combined outcome, so
                // it cannot tell which test failed.
                errors = SetParseErrors(errors, ParseError.DeviceInfoError, sectionSuccess);
                sectionSuccess = false;

                // This moves src_ptr past the device info payload, its footer and the system
                // settings header, landing on the system settings payload.
                src_ptr += Marshal.SizeOf(dataRecord.deviceInfo) +
                    Marshal.SizeOf(dataRecord.deviceInfoFooter) +
                    Marshal.SizeOf(dataRecord.systemSettingsHeader);

                //System Settings
                if (dataRecord.systemSettingsHeader.starttag == 730000001 &&
                    dataRecord.systemSettingsFooter.endtag == -729999999 &&
                    dataRecord.systemSettingsHeader.ver == 2 &&
                    dataRecord.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.systemSettings)) == dataRecord.systemSettingsFooter.crc)
                {
                    spartanRecord.SysSettings = dataRecord.systemSettings;
                    successCount++;
                    sectionSuccess = true;
                }
                errors = SetParseErrors(errors, ParseError.FailGenericError, sectionSuccess);
                sectionSuccess = false;

                src_ptr += Marshal.SizeOf(dataRecord.systemSettings) +
                    Marshal.SizeOf(dataRecord.systemSettingsFooter) +
                    Marshal.SizeOf(dataRecord.measurementSettingsHeader);

                //Measurement Settings
                if (dataRecord.measurementSettingsHeader.starttag == 730000002 &&
                    dataRecord.measurementSettingsFooter.endtag == -729999998 &&
                    dataRecord.measurementSettingsHeader.ver == 2 &&
                    dataRecord.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.measurementSettings)) == dataRecord.measurementSettingsFooter.crc)
                {
                    spartanRecord.MeasSettings = dataRecord.measurementSettings;
                    successCount++;
                    sectionSuccess = true;
                }

                // Here AdjustOddballSettings runs between the measurement check and its
                // SetParseErrors call. sectionSuccess still holds the measurement outcome when
                // that call is made.
                AdjustOddballSettings(record);

                errors = SetParseErrors(errors, ParseError.FailMeasurementSettings, sectionSuccess);
                sectionSuccess = false;

                src_ptr += Marshal.SizeOf(dataRecord.measurementSettings) +
                    Marshal.SizeOf(dataRecord.measurementSettingsFooter) +
                    Marshal.SizeOf(dataRecord.overallDataHeader);

                //Overall Data
                if (dataRecord.overallDataHeader.starttag == 730000004 &&
                    dataRecord.overallDataFooter.endtag == -729999996 &&
                    dataRecord.overallDataHeader.ver == 1 &&
                    dataRecord.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.overallData)) == dataRecord.overallDataFooter.crc)
                {
                    spartanRecord.OverallData = dataRecord.overallData;
                    successCount++;
                    sectionSuccess = true;
                }
                errors = SetParseErrors(errors, ParseError.FailOverallData, sectionSuccess);
                sectionSuccess = false;

                src_ptr += Marshal.SizeOf(dataRecord.overallData) +
                    Marshal.SizeOf(dataRecord.overallDataFooter) +
                    Marshal.SizeOf(dataRecord.obaDataHeader);

                if (dataRecord.obaDataHeader.starttag == 730000006 &&
                    dataRecord.obaDataFooter.endtag == -729999994 &&
                    dataRecord.obaDataHeader.ver == 1 &&
                    dataRecord.obaDataHeader.length > 0 &&
                    Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.obaData)) == dataRecord.obaDataFooter.crc)
                {
                    ObaData48Bins_t bins = new ObaData48Bins_t();

                    // Only the first NumOba bins are copied into an array sized for NumObaAllBins;
                    // the slots beyond them stay at their default values.
                    bins.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        bins.oba[i] = dataRecord.obaData.oba[i];
                    }

                    spartanRecord.ObaData = bins;
                    successCount++;
                    sectionSuccess = true;

                }

                // This is the last use of sectionSuccess, so it is not reset afterwards.
                errors = SetParseErrors(errors, ParseError.FailObaData, sectionSuccess);


                // Success requires all five sections, one count each. Any failed section gives
                // CriticalError, but the sections that passed remain stored on the record.
                if(successCount == 5)
                {
                    status = ParseResult.Success;
                }
                else
                {
                    status = ParseResult.CriticalError;
                }
            }
            return (status, errors);
        }
    }
}

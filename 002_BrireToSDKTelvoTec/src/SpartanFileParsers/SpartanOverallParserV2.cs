/*
 * Parses the V2 overall-data entry with the same bounds check and whole-entry read as V1, then
 * validates five sections in file order: device info, system settings, measurement settings,
 * overall data and OBA bins. A section is accepted only if its header start tag, footer end tag
 * and header version match fixed values, its header length is positive, and a CRC-16 over its
 * payload bytes equals the footer CRC. The running src_ptr offset marks where each payload begins
 * in the raw buffer, so the CRC is taken over the file bytes rather than the marshalled struct.
 * Unlike V1, the device identity fields come from the file. Every failing section adds its own
 * flag, and the status is Success only when all five pass.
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
    /// Parses version 2 of the overall data block.
    /// </summary>
    /// <seealso cref="BrireTo.SDK.TelvoTec.SpartanFileParsers.SpartanOverallParserBase" />
    [FileVersion(Version = SpartanFileBlockVersion.V2)]
    [FileSection(Section = SpartanFileBlock.OverallFileType)]
    public class SpartanOverallParserV2 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns NoResult with NoFail when record is not a SpartanRecord, because none of the
        /// parsing runs in that case.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult status = ParseResult.NoResult;
            ParseError errors = ParseError.NoFail;

            if (record is SpartanRecord spartanRecord)
            {
                long entryOffset = (long)manifestEntry.startOffset;
                long entryLength = (long)manifestEntry.length;

                // This requires the entry to hold at least the whole marshalled V2 struct and to
                // fit inside the stream. Comparing the offset with Length minus length avoids
                // adding offset and length together.
                if (entryOffset < 0 ||
                    entryLength < Marshal.SizeOf<OverallDataFileSpartanV2_t>() ||
                    entryOffset > source.Length - entryLength)
                {
                    return (ParseResult.CriticalError, errors | ParseError.FailGenericError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                var srcArray = new byte[manifestEntry.length];

                source.Read(srcArray, 0, srcArray.Length);

                OverallDataFileSpartanV2_t dataRecord = srcArray.ByteArrayToStruct<OverallDataFileSpartanV2_t>();

                int successCount = 0;

                spartanRecord.DataFileName = dataRecord.fileHeader.name;

                //Markers for offset calculation
                int src_ptr = 0;
                // src_ptr starts at the device info payload, past the file header and the device
                // info header. For example, with a 40-byte file header and a 12-byte block header,
                // the payload would start at offset 52.
                src_ptr = Marshal.SizeOf(dataRecord.fileHeader) + Marshal.SizeOf(dataRecord.deviceInfoHeader);

                //Device Info
                if (dataRecord.deviceInfoHeader.starttag == 730000012 &&
                    dataRecord.deviceInfoFooter.endtag == -729999988 &&
                    dataRecord.deviceInfoHeader.ver == 1 &&
                    dataRecord.deviceInfoHeader.length > 0)
                {
                    // The CRC is seeded with 0 and covers exactly the marshalled size of
                    // deviceInfo, starting at src_ptr. It is computed only after the tag, version
                    // and length tests pass. Both kinds of failure set the same DeviceInfoError
                    // flag.
                    if (Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.deviceInfo)) == dataRecord.deviceInfoFooter.crc)
                    {
                        spartanRecord.DeviceInfo = dataRecord.deviceInfo;
                        spartanRecord.Model = dataRecord.deviceInfo.Model;
                        // MeterType is derived from the model string read from the file, so it
                        // depends on the device info section having passed.
                        spartanRecord.MeterType = spartanRecord.Model.GetMeterTypeFromModel();
                        spartanRecord.SerialNumber = dataRecord.deviceInfo.SerialNumber;
                        spartanRecord.FwVersion = dataRecord.deviceInfo.FWVersion;

                        successCount++;
                    }
                    else
                    {
                        errors |= ParseError.DeviceInfoError;
                    }
                }
                else
                {
                    errors |= ParseError.DeviceInfoError;
                }

                // Each advance skips the payload just checked, its footer, and the next section's
                // header, so src_ptr lands on the next payload. The offsets match the buffer only
                // while the sections sit back to back in the same order and sizes as the struct
                // fields.
                src_ptr += Marshal.SizeOf(dataRecord.deviceInfo) +
                    Marshal.SizeOf(dataRecord.deviceInfoFooter) +
                    Marshal.SizeOf(dataRecord.systemSettingsHeader);

                //System Settings
                if (dataRecord.systemSettingsHeader.starttag == 730000001 &&
                    dataRecord.systemSettingsFooter.endtag == -729999999 &&
                    dataRecord.systemSettingsHeader.ver == 2 &&
                    dataRecord.systemSettingsHeader.length > 0)
                {
                    if (Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.systemSettings)) == dataRecord.systemSettingsFooter.crc)
                    {
                        spartanRecord.SysSettings = dataRecord.systemSettings;
                        successCount++;
                    }
                    else
                    {
                        // A system settings failure, whether from the tags or the CRC, sets only
                        // the generic flag.
                        errors |= ParseError.FailGenericError;
                    }
                }
                else
                {
                    errors |= ParseError.FailGenericError;
                }

                src_ptr += Marshal.SizeOf(dataRecord.systemSettings) +
                    Marshal.SizeOf(dataRecord.systemSettingsFooter) +
                    Marshal.SizeOf(dataRecord.measurementSettingsHeader);

                //Measurement Settings
                if (dataRecord.measurementSettingsHeader.starttag == 730000002 &&
                    dataRecord.measurementSettingsFooter.endtag == -729999998 &&
                    dataRecord.measurementSettingsHeader.ver == 1 &&
                    dataRecord.measurementSettingsHeader.length > 0)
                {
                    if (Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.measurementSettings)) == dataRecord.measurementSettingsFooter.crc)
                    {
                        spartanRecord.MeasSettings = dataRecord.measurementSettings;
                        successCount++;
                    }
                    else
                    {
                        errors |= ParseError.FailMeasurementSettings;
                    }
                }
                else
                {
                    errors |= ParseError.FailMeasurementSettings;
                }

                // This runs whether or not measurement settings validated, before any later
                // section is checked.
                AdjustOddballSettings(record);

                src_ptr += Marshal.SizeOf(dataRecord.measurementSettings) +
                    Marshal.SizeOf(dataRecord.measurementSettingsFooter) +
                    Marshal.SizeOf(dataRecord.overallDataHeader);

                //Overall Data
                if (dataRecord.overallDataHeader.starttag == 730000004 &&
                    dataRecord.overallDataFooter.endtag == -729999996 &&
                    dataRecord.overallDataHeader.ver == 1 &&
                    dataRecord.overallDataHeader.length > 0)
                {
                    if (Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.overallData)) == dataRecord.overallDataFooter.crc)
                    {
                        spartanRecord.OverallData = dataRecord.overallData;
                        successCount++;
                    }
                    else
                    {
                        errors |= ParseError.FailOverallData;
                    }
                }
                else
                {
                    errors |= ParseError.FailOverallData;
                }

                src_ptr += Marshal.SizeOf(dataRecord.overallData) +
                    Marshal.SizeOf(dataRecord.overallDataFooter) +
                    Marshal.SizeOf(dataRecord.obaDataHeader);

                if(dataRecord.obaDataHeader.starttag == 730000006 &&
                    dataRecord.obaDataFooter.endtag == -729999994 &&
                    dataRecord.obaDataHeader.ver == 1 &&
                    dataRecord.obaDataHeader.length > 0)
                {
                    if (Crc.Crc16(0, srcArray, src_ptr, Marshal.SizeOf(dataRecord.obaData)) == dataRecord.obaDataFooter.crc)
                    {
                        ObaData48Bins_t bins = new ObaData48Bins_t();

                        // Only the first NumOba of the NumObaAllBins slots are filled from the
                        // file; the rest keep default values.
                        bins.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

                        for (int i = 0; i < SpartanConstants.NumOba; i++)
                        {
                            bins.oba[i] = dataRecord.obaData.oba[i];
                        }

                        spartanRecord.ObaData = bins;
                        successCount++;
                    }
                    else
                    {
                        errors |= ParseError.FailObaData;
                    }
                }
                else
                {
                    errors |= ParseError.FailObaData;
                }

                // Five sections can each add one, so 5 means every section passed. Sections that
                // passed stay on the record even when the status is CriticalError.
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

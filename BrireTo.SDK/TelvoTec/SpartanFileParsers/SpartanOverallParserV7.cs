/*
 * Reads the fixed-layout overall block of a version-7 Spartan data file from a stream and copies
 * its validated sections into a SpartanRecord. The block is read once into a byte buffer and
 * marshalled into OverallDataFileSpartanV7_t. The parser then walks eight tagged sections in
 * layout order, each framed by a header and a footer. A section is accepted only when its start
 * tag, end tag, version, non-zero length and CRC-16 all match. A running byte offset locates each
 * payload for its CRC, so the checks must stay in that order, and the count of accepted sections
 * decides the returned ParseResult.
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
    /// <summary>
    /// These attributes tag the parser with the block version and the block section it handles.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.Overall7)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV7 : SpartanOverallParserBase
    {
        /// <summary>
        /// When the record is not a SpartanRecord, returns NoResult and None without touching the
        /// stream; otherwise fills that record in place and returns the result plus the accumulated
        /// section error flags.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var parseResult = ParseResult.NoResult;
            var parseError = ParseError.None;
            // parseSuccessful serves as a per-section flag and is cleared after each
            // SetParseErrors call, so one section's success never carries into the next.
            var parseSuccessful = false;

            if (record is SpartanRecord spartanRecord)
            {
                // The block starts at the manifest entry's offset, so the stream's position before
                // the call does not matter.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV7_t));
                var offsetInBytes = new byte[structSize];
                // Reads no more than the struct size and no more than the entry length, clamped at
                // zero. When the entry is shorter than the struct, the tail of the buffer stays
                // zero, and sections lying wholly in that tail fail their start-tag checks.
                var bytesToRead = (int) Math.Max(0L, Math.Min((long) manifestEntry.length, (long) structSize));
                source.Read(offsetInBytes, 0, bytesToRead);

                var numParsed = 0;
                // Marshals the buffer from index 0 into the struct, so field positions follow the
                // struct's layout and not any offsets stored in the file.
                var overallDataStruct = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV7_t>(offsetInBytes, 0);

                // The file header has no tags or CRC, so the name is set whatever the sections
                // below yield.
                spartanRecord.DataFileName = overallDataStruct.fileHeader.name;
                // total holds the buffer offset of the current section's payload: every byte
                // before it plus its own header. For example, a 64-byte file header and a 12-byte
                // section header would put the device-info CRC window at byte 76, running for the
                // size of the device-info struct.
                var total = Marshal.SizeOf(overallDataStruct.fileHeader) + Marshal.SizeOf(overallDataStruct.deviceInfoHeader);
                // All five conditions must hold; the CRC is computed over the payload bytes of the
                // raw buffer and compared with the value stored in the footer.
                if (overallDataStruct.deviceInfoHeader.starttag == 730000012 &&
                    overallDataStruct.deviceInfoFooter.endtag == -729999988 &&
                    overallDataStruct.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    overallDataStruct.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.deviceInfo)) == overallDataStruct.deviceInfoFooter.crc)
                {
                    var deviceInfo = (DeviceInfoSpartan_t) overallDataStruct.deviceInfo;
                    spartanRecord.DeviceInfo = deviceInfo;
                    spartanRecord.Model = overallDataStruct.deviceInfo.Model;
                    // The meter type is derived from the model just read, so it changes only when
                    // device info passes.
                    spartanRecord.MeterType = spartanRecord.Model.GetMeterTypeFromModel();
                    spartanRecord.SerialNumber = overallDataStruct.deviceInfo.SerialNumber;
                    spartanRecord.FwVersion = overallDataStruct.deviceInfo.FWVersion;
                    numParsed++;
                    parseSuccessful = true;
                }
                // Passes the running flags, this section's flag and its outcome to SetParseErrors,
                // whose result replaces the running flags.
                parseError = SetParseErrors(parseError, ParseError.DeviceInfo, parseSuccessful);
                parseSuccessful = false;

                // Skips the device-info payload and footer and adds the next header, so total
                // lands on the system-settings payload; each later section repeats this step with
                // its own sizes.
                total += Marshal.SizeOf(overallDataStruct.deviceInfo) + Marshal.SizeOf(overallDataStruct.deviceInfoFooter) + Marshal.SizeOf(overallDataStruct.systemSettingsHeader);
                if (overallDataStruct.systemSettingsHeader.starttag == 730000001 &&
                    overallDataStruct.systemSettingsFooter.endtag == -729999999 &&
                    overallDataStruct.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3 &&
                    overallDataStruct.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.systemSettings)) == overallDataStruct.systemSettingsFooter.crc)
                {
                    var sysSettings = (SysSettingsSpartan_t) overallDataStruct.systemSettings;
                    spartanRecord.SysSettings = sysSettings;
                    numParsed++;
                    parseSuccessful = true;
                }
                parseError = SetParseErrors(parseError, ParseError.SystemSettings, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.systemSettings) + Marshal.SizeOf(overallDataStruct.systemSettingsFooter) + Marshal.SizeOf(overallDataStruct.measurementSettingsHeader);
                if (overallDataStruct.measurementSettingsHeader.starttag == 730000002 &&
                    overallDataStruct.measurementSettingsFooter.endtag == -729999998 &&
                    overallDataStruct.measurementSettingsHeader.ver == SpartanConstants.MeasSettingsVersion2 &&
                    overallDataStruct.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.measurementSettings)) == overallDataStruct.measurementSettingsFooter.crc)
                {
                    // Dos1Enable is forced on in the parsed struct before it is converted and
                    // stored, whatever value the file held.
                    overallDataStruct.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;

                    var measSettings = (MeasSettingsSpartan_t) overallDataStruct.measurementSettings;
                    spartanRecord.MeasSettings = measSettings;
                    // Runs only after MeasSettings has been assigned from this file's data.
                    CopyOptionsToMeasProps(spartanRecord);
                    numParsed++;
                    parseSuccessful = true;
                }

                // These three calls run even when the measurement settings failed their checks,
                // and then act on whatever MeasSettings the record already held.
                AdjustOddballSettings(spartanRecord);
                ApplyCorrectOshaStandards(spartanRecord);
                spartanRecord.AssignPropertiesFromStruct(spartanRecord.MeasSettings);

                parseError = SetParseErrors(parseError, ParseError.MeasSettings, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.measurementSettings) + Marshal.SizeOf(overallDataStruct.measurementSettingsFooter) + Marshal.SizeOf(overallDataStruct.overallDataHeader);
                if (overallDataStruct.overallDataHeader.starttag == 730000004 &&
                    overallDataStruct.overallDataFooter.endtag == -729999996 &&
                    overallDataStruct.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    overallDataStruct.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.overallData)) == overallDataStruct.overallDataFooter.crc)
                {
                    var overallSettings = (OverallDataSpartan_t) overallDataStruct.overallData;
                    spartanRecord.AssignPropertiesFromStruct(overallSettings);
                    numParsed++;
                    parseSuccessful = true;
                }

                parseError = SetParseErrors(parseError, ParseError.Overall, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.overallData) + Marshal.SizeOf(overallDataStruct.overallDataFooter) + Marshal.SizeOf(overallDataStruct.obaDataHeader);
                // The OBA version is compared with the literal 1, and its CRC is tested
                // separately: the OBA values are stored whenever tags, version and length match,
                // but only a matching CRC counts the section as parsed.
                if (overallDataStruct.obaDataHeader.starttag == 730000006
                    && overallDataStruct.obaDataFooter.endtag == -729999994
                    && overallDataStruct.obaDataHeader.ver == 1
                    && overallDataStruct.obaDataHeader.length > 0)
                {
                    if (Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.obaData)) == overallDataStruct.obaDataFooter.crc)
                    {
                        numParsed++;
                        parseSuccessful = true;
                    }

                    // The stored array has NumObaAllBins entries, but only the first NumOba are
                    // copied from the file; the rest keep their default value.
                    var divedOba = new ObaData48Bins_t {oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]};
                    for (var i = 0; i < SpartanConstants.NumOba; i++)
                        divedOba.oba[i] = overallDataStruct.obaData.oba[i];
                    spartanRecord.ObaData = divedOba;
                }

                parseError = SetParseErrors(parseError, ParseError.OBA, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.obaData) + Marshal.SizeOf(overallDataStruct.obaDataFooter) + Marshal.SizeOf(overallDataStruct.excdDataHeader);
                if (overallDataStruct.excdDataHeader.starttag == 730000015 &&
                    overallDataStruct.excdDataFooter.endtag == -729999985 &&
                    overallDataStruct.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                    overallDataStruct.excdDataHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.excdData)) == overallDataStruct.excdDataFooter.crc)
                {
                    spartanRecord.ExcdData = overallDataStruct.excdData;
                    numParsed++;
                    parseSuccessful = true;
                }
                parseError = SetParseErrors(parseError, ParseError.Excd, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.excdData) + Marshal.SizeOf(overallDataStruct.excdDataFooter) + Marshal.SizeOf(overallDataStruct.preCalDataHeader);
                if (overallDataStruct.preCalDataHeader.starttag == 730000013 &&
                    overallDataStruct.preCalDataFooter.endtag == -729999987 &&
                    overallDataStruct.preCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    overallDataStruct.preCalDataHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.preCalData)) == overallDataStruct.preCalDataFooter.crc)
                {
                    spartanRecord.PreCal = overallDataStruct.preCalData;
                    numParsed++;
                    parseSuccessful = true;
                }
                parseError = SetParseErrors(parseError, ParseError.PreCal, parseSuccessful);
                parseSuccessful = false;

                total += Marshal.SizeOf(overallDataStruct.preCalData) + Marshal.SizeOf(overallDataStruct.preCalDataFooter) + Marshal.SizeOf(overallDataStruct.postCalDataHeader);
                if (overallDataStruct.postCalDataHeader.starttag == 730000014 &&
                    overallDataStruct.postCalDataFooter.endtag == -729999986 &&
                    overallDataStruct.postCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    overallDataStruct.postCalDataHeader.length > 0 &&
                    Crc.Crc16(0, offsetInBytes, total, Marshal.SizeOf(overallDataStruct.postCalData)) == overallDataStruct.postCalDataFooter.crc)
                {
                    // If the stored post-cal deviation differs from post sensitivity minus pre
                    // sensitivity by more than FloatFudgeFactor, it is rewritten to that
                    // difference. For example, a post sensitivity of -26.0 and a pre sensitivity
                    // of -26.4 give a deviation of 0.4. The pre-cal sensitivity is read from the
                    // struct even when the pre-cal section failed its own checks.
                    if (Math.Abs(overallDataStruct.postCalData.deviation - (overallDataStruct.postCalData.sensitivity - overallDataStruct.preCalData.sensitivity)) > GalneRo.FloatFudgeFactor)
                    {
                        overallDataStruct.postCalData.deviation = overallDataStruct.postCalData.sensitivity - overallDataStruct.preCalData.sensitivity;
                    }

                    spartanRecord.PostCal = overallDataStruct.postCalData;
                    numParsed++;
                    parseSuccessful = true;
                }

                parseError = SetParseErrors(parseError, ParseError.PostCal, parseSuccessful);

                // Each of the eight checks above can add one to numParsed: all eight gives
                // Success, one to seven gives ParseError, and none gives CriticalError.
                if (numParsed == 8)
                    parseResult = ParseResult.Success;
                else if (numParsed > 0)
                    parseResult = ParseResult.ParseError;
                else
                    parseResult = ParseResult.CriticalError;
            }

            return (parseResult, parseError);
        }

    }
}

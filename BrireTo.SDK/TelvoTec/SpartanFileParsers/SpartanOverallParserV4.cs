using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// Class SpartanOverallParserV4. Parses the file data for the Overall section and inserts it into the given meter data record
    /// </summary>
    /// <seealso cref="BrireTo.SDK.TelvoTec.SpartanFileParsers.SpartanOverallParserBase" />
    /// <remarks>This version can handle all the new time histograms and changes to MeasSettings to handle FFT1 and FFT2</remarks>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV4 : SpartanOverallParserBase
    {
        /// <summary>
        /// Parses the file block data, inserts it into the appropriate properties of the specified SpartanRecord object
        /// </summary>
        /// <inheritdoc />
        /// <returns>ParseResult.</returns>
        /// <remarks>
        ///        <para>
        /// The overall section consists of the following structures, contained under one block header and footer:</para>
        /// <list type="number">
        /// <item>File info header</item>
        /// <item>Device info header</item>
        /// <item>Device Info</item>
        /// <item>Device info footer</item>
        /// <item>System Settings header</item>
        /// <item>System Settings</item>
        /// <item>System Settings footer</item>
        /// <item>Measurement Settings header</item>
        /// <item>Measurement Settings</item>
        /// <item>Measurement Settings footer</item>
        /// <item>Overall data header</item>
        /// <item>Overall data</item>
        /// <item>Overall data footer</item>
        ///  <item>OBA data header</item>
        ///  <item>OBA data</item>
        ///  <item>OBA data footer</item>
        ///  <item>PreCal data header</item>
        ///  <item>PreCal data</item>
        ///  <item>PreCal data footer</item>
        ///  <item>PostCal data header</item>
        ///  <item>PostCal data</item>
        ///  <item>PostCal data footer</item>
        /// </list>
        /// </remarks>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult parseResult = ParseResult.NoResult;
            ParseError parseError = ParseError.None;
            bool parseResultFlag = false;
            if (record is SpartanRecord)
            {
                SpartanRecord meterRecord = (SpartanRecord)record;

                // The section must hold the whole overall structure and lie within the file
                int overallSize = Marshal.SizeOf<OverallDataFileSpartanV4_t>();
                // The bounds are checked as long values so that startOffset + length cannot wrap
                // around. A section shorter than the overall struct is rejected before the struct
                // is read from the buffer.
                if ((long)manifestEntry.length < overallSize ||
                    (long)manifestEntry.startOffset < 0 ||
                    (long)manifestEntry.startOffset + (long)manifestEntry.length > source.Length)
                {
                    // Returns before any record field is touched, so a rejected section leaves the
                    // record exactly as it was passed in.
                    return (ParseResult.CriticalError, parseError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // Read the whole overall section into memory
                byte[] buff = new byte[manifestEntry.length];
                // Read can return fewer bytes than requested. The return value is not checked, so
                // any unread tail of buff stays zero, which then fails the tag and CRC checks.
                source.Read(buff, 0, buff.Length);

                int blockCount = 0;
                // The whole section is mapped onto one struct starting at byte 0. Each block's CRC
                // below is computed over the raw bytes at a running offset, and that offset has to
                // line up with the struct layout.
                OverallDataFileSpartanV4_t overallData = buff.ByteArrayToStruct<OverallDataFileSpartanV4_t>(0);

                // The file name is taken without any validation, so it is set even when every
                // block below fails.
                meterRecord.DataFileName = overallData.fileHeader.name;

                // Store the offset to the next structure
                int offset = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);

                // Device Info
                // Validate tags and crc
                if (overallData.deviceInfoHeader.starttag == (int)BlockTagSpartan.DeviceInfo &&
                    overallData.deviceInfoFooter.endtag == (int)BlockTagSpartan.EndDeviceInfo &&
                    overallData.deviceInfoHeader.ver == (int)SpartanFileBlockVersion.All &&
                    overallData.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.deviceInfo)) == overallData.deviceInfoFooter.crc)
                {
                    // Every block is gated on its start tag, end tag, exact version, a nonzero
                    // length and a CRC16 over its payload bytes alone; the header and footer are
                    // not covered by the CRC. A block that fails keeps the record's earlier value
                    // for that field.
                    meterRecord.DeviceInfo = (DeviceInfoSpartan_t)overallData.deviceInfo;
                    //there is a bug where the model is getting lost in transfer, just collect it here
                    meterRecord.Model = overallData.deviceInfo.Model;
                    //set the meter type here as well
                    meterRecord.MeterType = meterRecord.Model.GetMeterTypeFromModel();

                    meterRecord.SerialNumber = overallData.deviceInfo.SerialNumber;
                    meterRecord.FwVersion = overallData.deviceInfo.FWVersion;
                    blockCount++;
                    parseResultFlag = true;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.DeviceInfo, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                // The offset now points past the device info payload and its footer to the start
                // of the system settings payload. Each step of offset skips payload, footer and
                // the next header, so these additions have to follow the block order listed in the
                // remarks.
                offset += Marshal.SizeOf(overallData.deviceInfo) + Marshal.SizeOf(overallData.deviceInfoFooter) + Marshal.SizeOf(overallData.systemSettingsHeader);

                // System settings
                // Validate tags and crc
                if (overallData.systemSettingsHeader.starttag == (int)BlockTagSpartan.SystemSettings &&
                    overallData.systemSettingsFooter.endtag == (int)BlockTagSpartan.EndSystemSettings &&
                    overallData.systemSettingsHeader.ver == (int)SpartanFileBlockVersion.SysSettingsV2 &&
                    overallData.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.systemSettings)) == overallData.systemSettingsFooter.crc)
                {
                    meterRecord.SysSettings = (SysSettingsSpartan_t)overallData.systemSettings;
                    blockCount++;
                    parseResultFlag = true;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.SystemSettings, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                offset += Marshal.SizeOf(overallData.systemSettings) + Marshal.SizeOf(overallData.systemSettingsFooter) + Marshal.SizeOf(overallData.measurementSettingsHeader);

                // Measurement settings
                // Validate tags and crc
                if (overallData.measurementSettingsHeader.starttag == (int)BlockTagSpartan.MeasgSettings &&
                    overallData.measurementSettingsFooter.endtag == (int)BlockTagSpartan.EndMeasgSettings &&
                    overallData.measurementSettingsHeader.ver == (int)SpartanFileBlockVersion.MeasSettingsV2 &&
                    overallData.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.measurementSettings)) == overallData.measurementSettingsFooter.crc)
                {
                    meterRecord.MeasSettings = (MeasSettingsSpartan_t)overallData.measurementSettings;
                    blockCount++;
                    parseResultFlag = true;
                }

                //Adjust surcharge for Overblast and Sq x
                AdjustOddballSettings(meterRecord);

                //Bogey on OSHA standards
                ApplyCorrectOshaStandards(meterRecord);

                //assign the properties to the record
                meterRecord.AssignPropertiesFromStruct(meterRecord.MeasSettings);

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.MeasSettings, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                offset += Marshal.SizeOf(overallData.measurementSettings) + Marshal.SizeOf(overallData.measurementSettingsFooter) + Marshal.SizeOf(overallData.overallDataHeader);

                //Overall
                //validate tags and crc
                if (overallData.overallDataHeader.starttag == (int)BlockTagSpartan.Overall &&
                    overallData.overallDataFooter.endtag == (int)BlockTagSpartan.EndOverall &&
                    overallData.overallDataHeader.ver == (int)SpartanFileBlockVersion.OverallV1 &&
                    overallData.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.overallData)) == overallData.overallDataFooter.crc)
                {
                    meterRecord.AssignPropertiesFromStruct((OverallDataSpartan_t)overallData.overallData);
                    blockCount++;
                    parseResultFlag = true;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.Overall, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                offset += Marshal.SizeOf(overallData.overallData) + Marshal.SizeOf(overallData.overallDataFooter) + Marshal.SizeOf(overallData.obaDataHeader);

                //OBA
                //validate tags and crc
                if (overallData.obaDataHeader.starttag == (int)BlockTagSpartan.OneFourthOctaveData &&
                    overallData.obaDataFooter.endtag == (int)BlockTagSpartan.EndOneFourthOctaveData &&
                    overallData.obaDataHeader.ver == (int)SpartanFileBlockVersion.OctaveBandv1 &&
                    overallData.obaDataHeader.length > 0)
                {
                    // Unlike the other blocks, a CRC mismatch here still stores the octave band
                    // data below, because only the tags, version and length gate the copy. The CRC
                    // result only decides whether the block counts and whether ParseError.OBA is
                    // raised.
                    if (Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.obaData)) == overallData.obaDataFooter.crc)
                    {
                        blockCount++;
                        parseResultFlag = true;
                    }

                    //New structure, we : may : get 48 bins instead of 42
                    ObaData48Bins_t obaData =  new ObaData48Bins_t();
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    // Only the first NumOba bins are copied from the file; the remaining bins of
                    // the NumObaAllBins array keep the default value of DetectorTs_t.
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        obaData.oba[i] = overallData.obaData.oba[i];
                    }
                    meterRecord.ObaData = obaData;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.OBA, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                offset += Marshal.SizeOf(overallData.obaData) + Marshal.SizeOf(overallData.obaDataFooter) + Marshal.SizeOf(overallData.preCalDataHeader);

                //PreCal
                //validate tags and crc
                if (overallData.preCalDataHeader.starttag == (int)BlockTagSpartan.PreCal &&
                    overallData.preCalDataFooter.endtag == (int)BlockTagSpartan.EndPreCal &&
                    overallData.preCalDataHeader.ver == (int)SpartanFileBlockVersion.PrePostV1 &&
                    overallData.preCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.preCalData)) == overallData.preCalDataFooter.crc)
                {
                    var tempPreCal = new PrePostCalSpartan_v2_t()
                    {
                        date = overallData.preCalData.date,
                        sensitivity = overallData.preCalData.sensitivity
                    };
                    meterRecord.PreCal = tempPreCal;
                    blockCount++;
                    parseResultFlag = true;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.PreCal, parseResultFlag);

                // Store the offset to the next structure and reset the flag
                parseResultFlag = false;
                offset += Marshal.SizeOf(overallData.preCalData) + Marshal.SizeOf(overallData.preCalDataFooter) + Marshal.SizeOf(overallData.postCalDataHeader);

                //PostCal
                //validate tags and crc
                if (overallData.postCalDataHeader.starttag == (int)BlockTagSpartan.PostCal &&
                    overallData.postCalDataFooter.endtag == (int)BlockTagSpartan.EndPostCal &&
                    overallData.postCalDataHeader.ver == (int)SpartanFileBlockVersion.PrePostV1 &&
                    overallData.postCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buff, offset, Marshal.SizeOf(overallData.postCalData)) == overallData.postCalDataFooter.crc)
                {
                    // The deviation is post-cal sensitivity minus pre-cal sensitivity, e.g. 50.2 -
                    // 50.0 gives 0.2. If the pre-cal block failed, meterRecord.PreCal holds
                    // whatever it held before this call, so the deviation is taken against that.
                    var tempPostCal = new PrePostCalSpartan_v2_t()
                    {
                        date = overallData.postCalData.date,
                        sensitivity = overallData.postCalData.sensitivity,
                        deviation = overallData.postCalData.sensitivity - meterRecord.PreCal.sensitivity
                    };
                    meterRecord.PostCal = tempPostCal;
                    blockCount++;
                    parseResultFlag = true;
                }

                // Is there actually an object here?
                parseError = SetParseErrors(parseError, ParseError.PostCal, parseResultFlag);

                // Determine if the data is completely read
                if (blockCount >= 6)
                    parseResult = ParseResult.Success;
                else
                    parseResult = ParseResult.CriticalError;
            }
            // If the record is not a SpartanRecord, nothing is read and the result is NoResult
            // with no parse error.
            return (parseResult, parseError);
        }
    }

}

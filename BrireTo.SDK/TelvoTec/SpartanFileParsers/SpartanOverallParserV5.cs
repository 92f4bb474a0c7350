using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;

using SpartanRecord = BrireTo.SDK.LorvaDex.Legacy.SpartanRecord;
using DetectorTs_t = BrireTo.SDK.LorvaDex.Legacy.DetectorTs_t;
using ISpartanRecord = BrireTo.SDK.LorvaDex.Interface.ISpartanRecord;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist5)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV5 : SpartanOverallParserBase
    {
        /// <summary>
        /// Validates and copies the eight blocks of the version 5 overall section into the record,
        /// one block after another. A failed block sets its flag in the returned errors and leaves
        /// its record fields untouched. Parsing still goes on with the next block.
        /// </summary>
        public override (ParseResult, ParseError) Parse(System.IO.Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult pResult = ParseResult.NoResult;
            ParseError pErrors = ParseError.None;
            bool validSection = false;

            // Any other record type is left untouched and the result is NoResult with no errors.
            if (record is SpartanRecord m730Rec)
            {
                // The checks run in long so that source.Length minus the offset is compared
                // without narrowing. The section must also be at least as large as the whole
                // struct, because the struct is read from offset 0 of the buffer.
                long entryOffset = (long)manifestEntry.startOffset;
                long entryLength = (long)manifestEntry.length;
                if (entryOffset < 0
                    || entryLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV5_t))
                    || entryLength > source.Length - entryOffset)
                {
                    return (ParseResult.CriticalError, pErrors);
                }

                // The bounds check above ensures the seek target and the whole entry lie inside
                // the stream.
                source.Seek(manifestEntry.startOffset, System.IO.SeekOrigin.Begin);

                byte[] byteArray = new byte[manifestEntry.length];
                int bytesRead = 0;
                // Stream.Read may return fewer bytes than asked for, so it loops until the buffer
                // is full or the stream ends. A count of zero means end of stream.
                while (bytesRead < byteArray.Length)
                {
                    int count = source.Read(byteArray, bytesRead, byteArray.Length - bytesRead);
                    if (count <= 0)
                        break;
                    bytesRead += count;
                }
                // A short read means the section is truncated and nothing is assigned.
                if (bytesRead < byteArray.Length)
                {
                    return (ParseResult.CriticalError, pErrors);
                }

                int validSections = 0;
                // GetData - yes, we are doing it this way because we can't guareantee the memory is going to be contigous between
                //  these is over an 8 year span and there is no gaurantee that they aren't separated by large chunks of null data
                OverallDataFileSpartanV5_t fileData = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV5_t>(byteArray, 0);
                // The file name is taken before any block check, so it is set even when every
                // block later fails.
                m730Rec.DataFileName = fileData.fileHeader.name;
                //offset through header
                int byteArrayCurrentIndex = Marshal.SizeOf(fileData.fileHeader) + Marshal.SizeOf(fileData.deviceInfoHeader);

                // Device Info
                if (fileData.deviceInfoHeader.starttag == 730000012 // check start tag
                && fileData.deviceInfoFooter.endtag == -729999988   // check end tag
                && fileData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 // check version
                && fileData.deviceInfoHeader.length > 0)
                {
                    // The CRC is seeded with 0 and runs over exactly the payload's marshalled
                    // size.
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.deviceInfo));
                    if (calcCrc == fileData.deviceInfoFooter.crc) // check checksum
                    {
                        m730Rec.DeviceInfo = (DeviceInfoSpartan_t)fileData.deviceInfo;
                        m730Rec.Model = fileData.deviceInfo.Model;
                        m730Rec.MeterType = LDConvert.GetMeterTypeFromModel(m730Rec.Model);
                        m730Rec.SerialNumber = fileData.deviceInfo.SerialNumber;
                        m730Rec.FwVersion = fileData.deviceInfo.FWVersion;
                        validSections++;
                        validSection = true;

                    }// end if data block checksum
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.DeviceInfo, validSection);
                // validSection is reset before each block so that one block's success never
                // carries into the next block's error flag.
                validSection = false;

                // System Settings
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.deviceInfo) + Marshal.SizeOf(fileData.deviceInfoFooter) + Marshal.SizeOf(fileData.systemSettingsHeader);
                if (fileData.systemSettingsHeader.starttag == 730000001   // check start tag
                    && fileData.systemSettingsFooter.endtag == -729999999  // check end tag
                    && fileData.systemSettingsHeader.ver == 2      // check version
                    && fileData.systemSettingsHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.systemSettings));
                    if (calcCrc == fileData.systemSettingsFooter.crc)// check checksum
                    {
                        m730Rec.SysSettings = (SysSettingsSpartan_t)fileData.systemSettings;
                        validSections++;
                        validSection = true;

                    }// end if data block checksum
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.SystemSettings, validSection);
                validSection = false;

                // Measurement Settings
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.systemSettings) + Marshal.SizeOf(fileData.systemSettingsFooter) + Marshal.SizeOf(fileData.measurementSettingsHeader);
                if (fileData.measurementSettingsHeader.starttag == 730000002 // check start tag
                    && fileData.measurementSettingsFooter.endtag == -729999998 // check end tag
                    && fileData.measurementSettingsHeader.ver == 2   // check version
                    && fileData.measurementSettingsHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.measurementSettings));
                    if (calcCrc == fileData.measurementSettingsFooter.crc) // check checksum
                    {
                        m730Rec.MeasSettings = (MeasSettingsSpartan_t)fileData.measurementSettings;
                        CopyOptionsToMeasProps(m730Rec);
                        validSections++;
                        validSection = true;

                    }// end if data block checksum
                }// end if data block size & version

                // Adjust hacks & bugfixes... with the resulting datasets 
                AdjustOddballSettings((ISpartanRecord)m730Rec);
                ApplyCorrectOshaStandards(m730Rec);

                // This assignment must be done after the correct Osha Standard is assigned, because it may change Duration
                m730Rec.AssignPropertiesFromStruct(m730Rec.MeasSettings);
                //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.MeasSettings, validSection);
                validSection = false;

                // Overall Data
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.measurementSettings) + Marshal.SizeOf(fileData.measurementSettingsFooter) + Marshal.SizeOf(fileData.overallDataHeader);
                if (fileData.overallDataHeader.starttag == 730000004     // check start tag
                    && fileData.overallDataFooter.endtag == -729999996     // check end tag
                    && fileData.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1        // check version
                    && fileData.overallDataHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.overallData));
                    if (calcCrc == fileData.overallDataFooter.crc)   // check checksum
                    {
                        m730Rec.AssignPropertiesFromStruct((OverallDataSpartan_t)fileData.overallData);
                        validSections++;
                        validSection = true;
                    }// end if data block checksum
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.Overall, validSection);
                validSection = false;

                // Oba Data
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.overallData) + Marshal.SizeOf(fileData.overallDataFooter) + Marshal.SizeOf(fileData.obaDataHeader);
                if (fileData.obaDataHeader.starttag == 730000006 // check start tag
                    && fileData.obaDataFooter.endtag == -729999994 // check end tag
                    && fileData.obaDataHeader.ver == 1        // check version
                    && fileData.obaDataHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.obaData));
                    if (calcCrc == fileData.obaDataFooter.crc)   // check checksum
                    {
                        validSections++;
                        validSection = true;
                    }// end if data block checksum
                    // The array is sized for all bins, but only the first NumOba entries are
                    // copied from the file. The remaining entries keep their default values.
                    ObaData48Bins_t ObaData48Bins = new ObaData48Bins_t
                    {
                        oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
                    };
                    for (int c = 0; c < SpartanConstants.NumOba; c++)
                        ObaData48Bins.oba[c] = fileData.obaData.oba[c];
                    m730Rec.ObaData = ObaData48Bins;
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.OBA, validSection);
                validSection = false;

                // Exceedance Summary
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.obaData) + Marshal.SizeOf(fileData.obaDataFooter) + Marshal.SizeOf(fileData.excdDataHeader);
                if (fileData.excdDataHeader.starttag == 730000015   // check start tag
                    && fileData.excdDataFooter.endtag == -729999985   // check end tag
                    && fileData.excdDataHeader.ver == SpartanConstants.ExcdDataVersion       // check version
                    && fileData.excdDataHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.excdData));
                    if (calcCrc == fileData.excdDataFooter.crc)  // check checksum
                    {
                        m730Rec.ExcdData = fileData.excdData;
                        validSections++;
                        validSection = true;
                    }// end if data block checksum
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.Excd, validSection);
                validSection = false;

                // Pre Cal Data
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.excdData) + Marshal.SizeOf(fileData.excdDataFooter) + Marshal.SizeOf(fileData.preCalDataHeader);
                if (fileData.preCalDataHeader.starttag == 730000013   // check start tag
                    && fileData.preCalDataFooter.endtag == -729999987   // check end tag
                    && fileData.preCalDataHeader.ver == 1     // check version
                    && fileData.preCalDataHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.preCalData));
                    if (calcCrc == fileData.preCalDataFooter.crc)   // check checksum
                    {
                        PrePostCalSpartan_v2_t preCalData = new PrePostCalSpartan_v2_t
                        {
                            date = fileData.preCalData.date,
                            sensitivity = fileData.preCalData.sensitivity
                        };
                        m730Rec.PreCal = preCalData;
                        validSections++;
                        validSection = true;
                    } // end if data block checksum
                }// end if data block size & version
                 //set parse error
                pErrors = SetParseErrors(pErrors, ParseError.PreCal, validSection);
                validSection = false;

                // Post Cal Data
                byteArrayCurrentIndex += Marshal.SizeOf(fileData.preCalData) + Marshal.SizeOf(fileData.preCalDataFooter) + Marshal.SizeOf(fileData.postCalDataHeader);
                if (fileData.postCalDataHeader.starttag == 730000014   // check start tag
                    && fileData.postCalDataFooter.endtag == -729999986   // check end tag
                    && fileData.postCalDataHeader.ver == 1       // check version
                    && fileData.postCalDataHeader.length > 0)
                {
                    ushort calcCrc = Utilities.Crc.Crc16(0, byteArray, byteArrayCurrentIndex, Marshal.SizeOf(fileData.postCalData));
                    if (calcCrc == fileData.postCalDataFooter.crc)   // check checksum
                    {
                        PrePostCalSpartan_v2_t postCalData = new PrePostCalSpartan_v2_t
                        {
                            date = fileData.postCalData.date,
                            sensitivity = fileData.postCalData.sensitivity,
                            deviation = (fileData.postCalData.sensitivity - m730Rec.PreCal.sensitivity)
                        };
                        m730Rec.PostCal = postCalData;
                        validSections++;
                        validSection = true;
                    } // end if data block checksum
                } // end if data block size & version

                pErrors = SetParseErrors(pErrors, ParseError.PostCal, validSection);
                // Success requires all eight blocks: device info, system settings, measurement
                // settings, overall, OBA, exceedance, pre-cal and post-cal. Any single failure
                // gives CriticalError, although fields from the blocks that passed stay assigned
                // on the record.
                if(8 == validSections)
                    pResult = ParseResult.Success;
                else
                    pResult = ParseResult.CriticalError;
            }

            // When the record is not a SpartanRecord, this returns NoResult with no error flags
            // set.
            return (pResult, pErrors);
        }
    }
}

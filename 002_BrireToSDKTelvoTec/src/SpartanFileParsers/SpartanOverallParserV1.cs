/*
 * Reads one overall-data entry that a manifest locates in the stream, maps its bytes onto the V1
 * overall-data struct, and copies each section that validates into a SpartanRecord. The entry's
 * bounds are checked against the stream before any seek. The bytes are then read in full and
 * converted in one step. A LINQ byte sequence is advanced past each section so that ValidateBlock
 * gets a payload slice for that section. Four sections are checked in file order: system settings,
 * measurement settings, overall data and OBA bins. Each failure ORs its own flag into the error
 * set, and the status is Success only when all four pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// Parses version 1 of the overall data block.
    /// </summary>
    /// <seealso cref="BrireTo.SDK.TelvoTec.SpartanFileParsers.SpartanOverallParserBase" />
    [FileVersion(Version = SpartanFileBlockVersion.V1)]
    [FileSection(Section = SpartanFileBlock.OverallFileType)]
    public class SpartanOverallParserV1 : SpartanOverallParserBase
    {
        /// <summary>
        /// If record is not a SpartanRecord, nothing inside the type check runs and the method
        /// returns NoResult with NoFail. Otherwise the status ends up as Success or CriticalError.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult status = ParseResult.NoResult;
            ParseError errors = ParseError.NoFail;

            if (record is SpartanRecord spartanRecord)
            {
                long entryOffset = (long)manifestEntry.startOffset;
                long entryLength = (long)manifestEntry.length;

                // The length must cover at least the whole marshalled V1 struct. The offset is
                // compared with Length minus length so that offset plus length is never formed.
                // For example, with a stream Length of 1000 and an entry length of 600, the
                // allowed offsets run from 0 to 400.
                if (entryOffset < 0 ||
                    entryLength < Marshal.SizeOf<OverallDataFileSpartanV1_t>() ||
                    entryOffset > source.Length - entryLength)
                {
                    return (ParseResult.CriticalError, errors | ParseError.FailGenericError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // The buffer spans the whole manifest entry, which the check above guarantees is
                // at least the struct size, so the conversion below always has enough bytes.
                var srcArray = new byte[manifestEntry.length];

                source.Read(srcArray, 0 , srcArray.Length);

                OverallDataFileSpartanV1_t dataRecord = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV1_t>(srcArray);

                int successCount = 0;

                spartanRecord.DataFileName = dataRecord.fileHeader.name;

                // DeviceInfo is no longer being read here

                spartanRecord.DeviceInfo = new DeviceInfoSpartan_t();
                // Model, serial number and firmware version are fixed strings here, and MeterType
                // is derived from that model. As a result, these fields come out the same for
                // every V1 entry.
                spartanRecord.Model = "Spartan 730";
                spartanRecord.MeterType = spartanRecord.Model.GetMeterTypeFromModel();
                spartanRecord.SerialNumber = "0000000";
                spartanRecord.FwVersion = "0.001";

                // This skips the file header plus one block header, so the sequence starts at the
                // system settings payload. Each later GetIncrement skip is what keeps the next
                // Take aligned with the next section's payload.
                var tmpBuffer = srcArray.Skip(Marshal.SizeOf(dataRecord.fileHeader) + Marshal.SizeOf(new BlockHeaderSpartan_t()));

                //System Settings
                if (ValidateBlock(
                    headerInfo: dataRecord.systemSettingsHeader,
                    footerInfo: dataRecord.systemSettingsFooter,
                    payload: tmpBuffer.Take(Marshal.SizeOf(dataRecord.systemSettings)),
                    blockTag: BlockTagSpartan.SystemSettings,
                    blockVersion: 2))
                {
                    spartanRecord.SysSettings = dataRecord.systemSettings;
                    successCount++;
                }
                else
                {
                    // System settings has no flag of its own, so on the flags alone this failure
                    // looks the same as the bounds failure above.
                    errors |= ParseError.FailGenericError;
                }
                tmpBuffer = tmpBuffer.Skip(GetIncrement(dataRecord.systemSettings));

                //Measurement Settings
                if (ValidateBlock(
                    headerInfo: dataRecord.measurementSettingsHeader,
                    footerInfo: dataRecord.measurementSettingsFooter,
                    payload: tmpBuffer.Take(Marshal.SizeOf(dataRecord.measurementSettings)),
                    blockTag: BlockTagSpartan.MeasurementSettings,
                    blockVersion: 1))
                {
                    spartanRecord.MeasSettings = dataRecord.measurementSettings;
                    successCount++;
                }
                else
                {
                    errors |= ParseError.FailMeasurementSettings;
                }

                // This runs after measurement settings whether or not they validated. It therefore
                // sees either the newly copied MeasSettings or whatever value the record already
                // held.
                AdjustOddballSettings(record);

                tmpBuffer = tmpBuffer.Skip(GetIncrement(dataRecord.measurementSettings));

                //Overall Data
                if (ValidateBlock(
                    headerInfo: dataRecord.overallDataHeader,
                    footerInfo: dataRecord.overallDataFooter,
                    payload: tmpBuffer.Take(Marshal.SizeOf(dataRecord.overallData)),
                    blockTag: BlockTagSpartan.OverallData,
                    blockVersion: 1))
                {
                    spartanRecord.OverallData = dataRecord.overallData;
                    successCount++;
                }
                else
                {
                    errors |= ParseError.FailOverallData;
                }
                tmpBuffer = tmpBuffer.Skip(GetIncrement(dataRecord.overallData));


                //OBA Data
                if (ValidateBlock(
                    headerInfo: dataRecord.obaDataHeader,
                    footerInfo: dataRecord.obaDataFooter,
                    payload: tmpBuffer.Take(Marshal.SizeOf(dataRecord.obaData)),
                    blockTag: BlockTagSpartan.ObaBins,
                    blockVersion: 1))
                {
                    ObaData48Bins_t bins = new ObaData48Bins_t();

                    // The array is sized for NumObaAllBins, but only the first NumOba entries are
                    // copied from the file. Any remaining slots keep default DetectorTs_t values.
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


                // Each of the four sections adds at most one, so 4 means all passed. Any failure
                // yields CriticalError, even though the sections that passed were already stored
                // on the record.
                if(successCount == 4)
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

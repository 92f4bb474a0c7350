/*
 * Reads the overall section of a Spartan data file from a stream into a SpartanRecord. Parse seeks
 * to the manifest entry's offset, reads a file header, then loops over tagged sub-blocks, each
 * made of a header, a payload and a footer carrying a CRC16, and a switch on the tag hands each
 * block to its matching Parse method. Every block parser checks the header, reads the payload into
 * one shared buffer, converts it to a struct, checks the footer against a CRC computed over the
 * bytes read, copies the values to the record on success and mirrors header, data and footer into
 * _overallFile. The block parsers read the version fields that Parse sets first, so Parse must set
 * them before any block is read. The count of passed blocks and the error flags gathered along the
 * way decide the returned ParseResult.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// The attributes declare the block versions and section this class is tied to. Parse still
    /// branches on the version it is actually given, using the older structure layouts for any
    /// version below Overall8 and for Overall738.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.Overall12)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall11)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall10)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall9)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall8)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV8 : SpartanOverallParserBase
    {
        /// <summary>
        /// Holds the header, payload struct and footer of each sub-block as last read. It is
        /// rebuilt at the start of every Parse call. Blocks are stored here whenever their header
        /// check passed, even if the footer check failed, so its contents can differ from what the
        /// record accepted.
        /// </summary>
        private OverallDataFileSpartan_t _overallFile;
        /// <summary>
        /// Receives the older-layout structs for device info, system settings, measurement settings
        /// and overall data, and only on the older-version branches of those parsers. Parse does
        /// not reassign it, so any field not written during a call keeps the value from an earlier
        /// call.
        /// </summary>
        private OverallDataFileSpartanV7_t _overallV7;
        /// <summary>
        /// True when the current block version is below Overall8 or is exactly Overall738. Parse
        /// sets it at the start of each call, and the device info, system settings and measurement
        /// settings parsers read it to decide whether to use the older layout.
        /// </summary>
        private bool _is730DataFile;
        /// <summary>
        /// The number of sections that should be successfully parsed in order for us to successfully parse the overall file section.
        /// </summary>
        private const int ExpectedSuccesses = 11;
        /// <summary>
        /// Version passed to the current Parse call. The overall data and measurement settings
        /// parsers switch on this field instead of taking the version as an argument, so it must be
        /// assigned before the block loop starts.
        /// </summary>
        private SpartanFileBlockVersion _blockVersion;

        /// <summary>
        /// Parses the overall file section block by block and stores what was read in the supplied record.
        /// </summary>
        /// <param name="source">Stream to read from</param>
        /// <param name="blockVersion">Version of the block we're trying to read. We may or may not need this.</param>
        /// <param name="manifestEntry">Manifest entry for this block. Start offset and length are important</param>
        /// <param name="record">The record where we will store the information we read</param>
        /// <returns>Whether or not the method succeeded</returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Both version fields are written before anything is read, because every block parser
            // called from the loop reads them instead of receiving the version as a parameter.
            _blockVersion = blockVersion;
            // Overall738 is treated as an older layout regardless of where it sits in the enum
            // order. For example, Overall9 gives false.
            _is730DataFile = _blockVersion < SpartanFileBlockVersion.Overall8 || _blockVersion == SpartanFileBlockVersion.Overall738;
            // The result starts as NoResult with no error flags. The early return below hands
            // these back unchanged.
            var retVal = ParseResult.NoResult;
            var parseError = ParseError.None;
            #region Argument checks
            // Only a SpartanRecord can be filled. A manifest entry with zero or negative length
            // has no block to read, so either case returns NoResult without moving the stream.
            if (!(record is SpartanRecord spartanRec) || manifestEntry.length <= 0)
            {
                return (retVal, parseError);
            }
            #endregion Argument checks

            // Seeking to the absolute manifest offset makes Parse independent of where the caller
            // left the stream.
            source.Position = manifestEntry.startOffset;
            // blockEnd is the start offset plus the manifest length. For example, offset 1000 with
            // length 4000 gives 5000. The loop only tests the position before each header, so a
            // block that starts before 5000 is read in full even if it runs past that point.
            var blockEnd = source.Position + manifestEntry.length;

            //Buffer to read various parts of the data into to save allocations and heap fragmentation.
            //It never needs to be larger than what is left in the stream.
            var available = Math.Max(0L, source.Length - source.Position);
            // The buffer is sized to the manifest length capped by what remains in the stream, but
            // is never smaller than one header plus one footer. For example, a length of 5000 with
            // 3000 bytes left gives a 3000-byte buffer, and with 10 bytes left it is still header
            // plus footer in size, so header and footer reads always fit. Every payload is read
            // into this one buffer, so its length also caps the largest block that can be parsed.
            var overallBytes = new byte[Math.Max(Math.Min(manifestEntry.length, available), SpartanRecordParser.BlockHeaderSize + SpartanRecordParser.BlockFooterSize)];

            //How many parse successes we've had. When this reaches ExpectedSuccesses, we don't need to keep going
            var parseSuccesses = 0;

            //Get the Overall Data structure setup if we haven't built it up before
            _overallFile = overallBytes.ByteArrayToStruct<OverallDataFileSpartan_t>();

            //Read the file header and copy the information into the Record structure
            _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
            
            // The file header is copied into the record as it was read. It has no footer or CRC
            // check and does not count toward parseSuccesses.
            spartanRec.AssignPropertiesFromStruct(_overallFile.fileHeader);


            //Iterate through the sub-blocks in the overall file until we reach the end of the file
            while (source.Position < blockEnd)
            {
                //Read a block header into a common buffer to reduce allocations
                if (source.Read(overallBytes, 0, SpartanRecordParser.BlockHeaderSize) == 0)
                {
                    // A read of zero bytes means the stream ended before blockEnd. Stopping here
                    // keeps the loop from spinning at the same position forever.
                    break;
                }

                //Convert the block header to a struct
                var blockHeader = overallBytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

                //A block that cannot fit in the buffer cannot be read, so step past it like an unknown block
                if (blockHeader.length < 0 || blockHeader.length > overallBytes.Length)
                {
                    // Moving one byte rather than by the claimed length avoids seeking backwards
                    // on a negative length. The next header is then read starting one byte past
                    // the end of the rejected one.
                    source.Seek(1, SeekOrigin.Current);
                    continue;
                }

                // The position after the header is remembered so the check after the switch can
                // tell whether the chosen parser consumed anything.
                var payloadStart = source.Position;
                //Depending on what the high word of the BlockHeaderTag says, we know what to do with the rest of the block
                switch (GetBlockTagFromStartTag(blockHeader.starttag))
                {
                    // Every case follows the same shape. It passes the shared buffer and the
                    // current count to its parser, takes back the updated count, and on failure
                    // ORs that block's flag into parseError. A tag that appears twice is parsed
                    // twice and can raise the count twice, while its flag is set only once.
                    case BlockTagSpartan.DeviceInfo:
                        var (val, succeeded) = ParseDeviceInfo(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            // A single flag can stand for several failures of the same block type,
                            // because flags are only ever OR-ed in.
                            parseError |= ParseError.DeviceInfo;
                        }
                        break;

                    case BlockTagSpartan.SystemSettings:
                        (val, succeeded) = ParseSysSettings(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.SystemSettings;
                        }
                        break;

                    case BlockTagSpartan.MeasSettings:
                        (val, succeeded) = ParseMeasSettings(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.MeasSettings;
                        }
                        break;

                    case BlockTagSpartan.CustomReportSettings:
                        (val, succeeded) = ParseCustomReportSettings(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.CustomReportSettings;
                        }
                        break;

                    // Overall data is the only case whose parser also depends on _blockVersion
                    // through a switch, not just on _is730DataFile.
                    case BlockTagSpartan.Overall:
                        (val, succeeded) = ParseOverallData(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.Overall;
                        }
                        break;

                    case BlockTagSpartan.OBA:
                        (val, succeeded) = ParseOba(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.OBA;
                        }
                        break;
                    case BlockTagSpartan.Excd:
                        (val, succeeded) = ParseExcd(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.Excd;
                        }
                        break;

                    case BlockTagSpartan.LnConfig:
                        (val, succeeded) = ParseLnConfigData(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.LnConfig;
                        }
                        break;

                    case BlockTagSpartan.Ln:
                        (val, succeeded) = ParseLnData(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.Ln;
                        }
                        break;

                    // The daily, LN, EXCD, OBA and room blocks all go through the same header, CRC
                    // and footer sequence. They differ only in the struct read and in how the
                    // result reaches the record.
                    case BlockTagSpartan.Daily:
                        (val, succeeded) = ParseDaily(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.Daily;
                        }
                        break;

                    case BlockTagSpartan.ProfileData:
                        (val, succeeded) = ParseProfile(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.ProfileData;
                        }
                        break;

                    // PreCal is mirrored into _overallFile before PostCal reads its sensitivity,
                    // provided it comes first in the stream.
                    case BlockTagSpartan.PreCal:
                        (val, succeeded) = ParsePreCal(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.PreCal;
                        }
                        break;

                    case BlockTagSpartan.PostCal:
                        (val, succeeded) = ParsePostCal(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.PostCal;
                        }
                        break;

                    case BlockTagSpartan.RangeData:
                        (val, succeeded) = ParseRange(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.RangeData;
                        }
                        break;

                    case BlockTagSpartan.DeviceDesc:
                        (val, succeeded) = ParseDeviceDesc(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.DeviceDesc;
                        }
                        break;

                    case BlockTagSpartan.AgencyApproval:
                        (val, succeeded) = ParseAgencyApproval(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.AgencyApproval;
                        }
                        break;

                    case BlockTagSpartan.RoomsOba:
                        (val, succeeded) = ParseRoomsOba(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.RoomsOba;
                        }
                        break;

                    case BlockTagSpartan.RoomsNc:
                        (val, succeeded) = ParseRoomsNc(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.RoomsNc;
                        }
                        break;

                    case BlockTagSpartan.RoomsRc:
                        (val, succeeded) = ParseRoomsRc(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.RoomsRc;
                        }
                        break;

                    case BlockTagSpartan.RoomsNr:
                        (val, succeeded) = ParseRoomsNr(source, spartanRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = val;
                        if (!succeeded)
                        {
                            parseError |= ParseError.RoomsNr;
                        }
                        break;

                    // An unknown tag is skipped. When its length is positive and smaller than the
                    // whole manifest entry, the stream moves past the payload plus a footer. For
                    // example, a length of 200 moves 200 bytes plus the footer size. Any other
                    // length moves the stream one byte.
                    default:
                        if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
                        {
                            // The footer size used here is the marshalled size of the type of
                            // _overallFile.deviceInfoFooter, not BlockFooterSize.
                            source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
                        }
                        else
                        {
                            source.Seek(1, SeekOrigin.Current);
                        }
                        break;
                }

                // A block whose header check failed is stepped over, payload and footer.
                if (source.Position == payloadStart)
                {
                    // Every known parser reads both payload and footer whenever its header passes,
                    // so an unmoved position can only mean its header check failed. The default
                    // branch always moves the stream, so it never reaches this step. For example,
                    // a rejected block of length 64 moves 64 plus BlockFooterSize bytes forward
                    // from the payload start.
                    source.Seek(blockHeader.length + SpartanRecordParser.BlockFooterSize, SeekOrigin.Current);
                }
            }

            // For SoundExpert X21 meters, the agency info is built after all blocks have been
            // read. It uses the Approval flag of the first options bank, and is false when no
            // banks were added.
            if (spartanRec.MeterType.IsSoundExpertX21())
            {
                // record and spartanRec are the same object here, so Options[0] is the first entry
                // in the list that ParseDeviceInfo appends to.
                bool agencyApproval = spartanRec.Options.Count > 0 && ((SpartanOption)record.Options[0]).HasFlag(SpartanOption.Approval);
                // This runs whatever the result of the agency approval block was, and replaces
                // whatever AgencyInfo held before.
                spartanRec.AgencyInfo = new AgencyApprovalInfo(spartanRec, agencyApproval);
            }

            // With 11 or more passes, the result is Success if no flag was set and PartialSuccess
            // otherwise. For example, 12 passes plus one failed duplicate block gives
            // PartialSuccess. From 4 to 10 passes gives ParseError, and 3 or fewer gives
            // CriticalError.
            if (parseSuccesses >= ExpectedSuccesses)
            {
                retVal = (parseError == ParseError.None) ? ParseResult.Success : ParseResult.PartialSuccess;
            }
            else if (parseSuccesses > 3)
            {
                retVal = ParseResult.ParseError;
            }
            else
            {
                retVal = ParseResult.CriticalError;
            }

            // The flags are returned alongside the result so a caller can see which block types
            // failed, even when the result is Success-level.
            return (retVal, parseError);
        }

        /// <summary>
        /// Parses a device description section
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads a free-text block. It is the only parser that passes 0 as the last
            // VerifyBlockHeader argument, where every other block passes 1. The entire payload is
            // decoded as UTF-8 with nothing trimmed, and the text reaches the record only after
            // the footer CRC matches.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceDesc, 0);
            if (isSuccess)
            {
                // The payload always fits, because Parse rejects any block longer than the buffer
                // before dispatching.
                source.Read(overallBytes, 0, blockHeader.length);
                // Decoding happens before the footer read because that read overwrites the first
                // bytes of the shared buffer.
                var deviceDesc = Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                //BlockDesc record does not have any trailing spaces
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The footer lands at offset zero of the shared buffer, replacing payload bytes
                // already used for the string and the CRC.
                var deviceDescFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, deviceDescFooter, BlockTagSpartan.DeviceDesc, calcCrc);
                if (isSuccess)
                {
                    dataRec.DeviceDesc = deviceDesc;
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    // On a CRC mismatch the description is dropped, while the header and footer
                    // are still mirrored below.
                    dataRec.Issues.Add(errorMessage);
                }

                // The header and footer are mirrored on both footer outcomes. Only the text is
                // withheld on failure.
                _overallFile.deviceDescHeader = blockHeader;
                _overallFile.deviceDescFooter = deviceDescFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses a range data section
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Keeps the raw payload as dataRec.RangeData and, when the footer passes, walks it as
            // a run of typed records that fill the noise-floor and range-limit arrays on the
            // record. Each record is a 2-byte leading value, a 2-byte type and then a
            // type-dependent run of 32-bit floats. The walk stops at sliceLength bytes, or once
            // fewer than 4 bytes remain in the buffer.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RangeData, 1);
            if (isSuccess)
            {
                // buf is a separate copy because the footer read overwrites the start of
                // overallBytes before the records are decoded.
                var buf = new byte[blockHeader.length];

                //V7 code filled the buffer with 210 4 byte values, while V8 code runs 204, even though the length says it should
                //be 210. This loop goes to the length in weird units of size to make this work.
                var sliceLength = SpartanConstants.RangeDataSize * 4;

                source.Read(overallBytes, 0, blockHeader.length);
                // The copy covers exactly the block length, so buf.Length is the payload size used
                // by every bounds check below.
                System.Buffer.BlockCopy(overallBytes, 0, buf, 0, buf.Length);

                //Calculate Crc16 on what was read.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The CRC was computed over the payload just before this read replaced the front
                // of the shared buffer.
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RangeData, calcCrc);
                if (isSuccess)
                {
                    // The raw bytes reach the record only when the CRC matches. The decoded arrays
                    // follow the same rule, since they are filled inside this branch.
                    dataRec.RangeData = buf;
                    //V8 code runs to the wrong place in the buffer as seen above. Actual length is fine.
                    for (var i = 0; i < sliceLength && i + 4 <= buf.Length;)
                    {
                        // Example: in a 12-byte buffer starting with a type 1 record, the type is
                        // read from bytes 2 to 3 and the float from 4 to 7, leaving i at 8. Since
                        // 8 plus 4 does not exceed 12, one more record header is read from offset
                        // 8.
                        var tmpVal = BitConverter.ToUInt16(buf, i);
                        i += 2;
                        var recordType = BitConverter.ToUInt16(buf, i);
                        i += 2;
                        // A type that matches no case consumes only its 4-byte header, so the walk
                        // continues with the next 4 bytes.
                        switch (recordType)
                        {
                            case 1:
                                // When the payload would run past buf, setting i to sliceLength
                                // ends the loop. The break only leaves the switch.
                                if (i + 4 > buf.Length)
                                {
                                    i = sliceLength;
                                    break;
                                }
                                dataRec.NFOverload = BitConverter.ToSingle(buf, i);
                                i += 4;
                                break;
                            // Type 2 carries one float per weighting, so it needs NumWeightings
                            // times 4 bytes after its header.
                            case 2:
                                if (i + SpartanConstants.NumWeightings * 4 > buf.Length)
                                {
                                    i = sliceLength;
                                    break;
                                }
                                dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                                for (var j = 0; j < SpartanConstants.NumWeightings; j++)
                                {
                                    dataRec.NFUnderNoiseFloor[j] = BitConverter.ToSingle(buf, i);
                                    i += 4;
                                }
                                break;
                            // Type 3 holds two consecutive arrays of NumWeightings floats, RMS
                            // first and then peak. It therefore needs twice as many bytes as type
                            // 2. If NumWeightings were 3, its payload would be 24 bytes.
                            case 3:
                                if (i + 2 * SpartanConstants.NumWeightings * 4 > buf.Length)
                                {
                                    i = sliceLength;
                                    break;
                                }
                                dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                                for (var j = 0; j < SpartanConstants.NumWeightings; j++)
                                {
                                    dataRec.NFUnderRangeLimitsRms[j] = BitConverter.ToSingle(buf, i);
                                    i += 4;
                                }

                                dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                                for (var j = 0; j < SpartanConstants.NumWeightings; j++)
                                {
                                    dataRec.NFUnderRangeLimitsPeak[j] = BitConverter.ToSingle(buf, i);
                                    i += 4;
                                }
                                break;
                            // Type 4 holds all octave thresholds followed by all third-octave
                            // thresholds. It needs both bin counts together times 4 bytes, and is
                            // checked in full before any array is allocated.
                            case 4:
                                if (i + (SpartanConstants.Num821OctaveBins + SpartanConstants.Num821ThirdBins) * 4 > buf.Length)
                                {
                                    i = sliceLength;
                                    break;
                                }
                                dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                                dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                                dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                                dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                                for (var j = 0; j < SpartanConstants.Num821OctaveBins; j++)
                                {
                                    // Each threshold is stored unchanged as the under-range limit,
                                    // and with 6.94 subtracted as the noise floor. For example, a
                                    // threshold of 30.0 gives a limit of 30.0 and a noise floor of
                                    // 23.06.
                                    var thresh = BitConverter.ToSingle(buf, i);
                                    dataRec.NoiseFloorOctave[j] = thresh - 6.94f;
                                    dataRec.UnderRangeLimitsOctave[j] = thresh;
                                    i += 4;
                                }
                                for (var j = 0; j < SpartanConstants.Num821ThirdBins; j++)
                                {
                                    var thresh = BitConverter.ToSingle(buf, i);
                                    dataRec.NoiseFloorThirdOctave[j] = thresh - 6.94f;
                                    dataRec.UnderRangeLimitsThirdOctave[j] = thresh;
                                    i += 4;
                                }
                                break;
                        }
                    }
                    // The block counts once as a success whatever record types were found,
                    // including when none were.
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    // On a CRC mismatch, none of the range properties on the record are touched.
                    dataRec.Issues.Add(errorMessage);
                }


                //We just need a float[] here to maintain compatibility with V7 code, so where the block2 length should be 210 * 4,
                //since only 204 values are filled in, we need to actually replicate the V7 code. Don't fix. Really.
                var rangeArr = new float[buf.Length / 4];
                // Integer division drops any trailing partial float. For example, an 842-byte
                // buffer gives 210 floats and copies 840 bytes.
                System.Buffer.BlockCopy(buf, 0, rangeArr, 0, rangeArr.Length * 4);
                // The header, float array and footer are mirrored whether or not the footer check
                // passed.
                _overallFile.rangeDataHeader = blockHeader;
                _overallFile.rangeData = rangeArr;
                _overallFile.rangeDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses a Post-cal section
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads a calibration record in the same struct layout as pre-cal. After the footer
            // passes, it checks the stored deviation against the change in sensitivity since
            // pre-cal, then stores the record.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PostCal, 1);
            if (isSuccess)
            {
                var postCalData = new PrePostCalSpartan_v2_t();
                var postCalDataSize = Marshal.SizeOf(postCalData);

                source.Read(overallBytes, 0, blockHeader.length);
                // The struct is taken from the buffer before the footer read overwrites its first
                // bytes.
                postCalData = overallBytes.ByteArrayToStruct<PrePostCalSpartan_v2_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The footer struct read here is also what ends up in
                // _overallFile.postCalDataFooter.
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PostCal, calcCrc);
                if (isSuccess)
                {
                    // The stored deviation is replaced when it differs by more than
                    // GalneRo.FloatFudgeFactor from post sensitivity minus the pre-cal sensitivity
                    // already mirrored in _overallFile. For example, pre 10.0 and post 10.3 with a
                    // stored deviation of 0.0 becomes 0.3. This relies on the PreCal block
                    // appearing earlier in the same Parse call.
                    if (Math.Abs(postCalData.deviation - (postCalData.sensitivity - _overallFile.preCalData.sensitivity)) > GalneRo.FloatFudgeFactor)
                    {
                        postCalData.deviation = postCalData.sensitivity - _overallFile.preCalData.sensitivity;
                    }

                    // The record receives the corrected struct, with any deviation rewrite already
                    // applied.
                    dataRec.PostCal = postCalData;
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The mirror receives postCalData after any correction, so it matches the record
                // on success. On failure it holds the bytes exactly as read.
                _overallFile.postCalDataHeader = blockHeader;
                _overallFile.postCalData = postCalData;
                _overallFile.postCalDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses a Pre-cal section
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads the pre-calibration record and assigns it to dataRec.PreCal once the footer
            // CRC matches.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PreCal, 1);
            if (isSuccess)
            {
                var preCalData = new PrePostCalSpartan_v2_t();
                var preCalDataSize = Marshal.SizeOf(preCalData);

                source.Read(overallBytes, 0, blockHeader.length);
                // The conversion uses the buffer start, where this block's payload was just
                // placed.
                preCalData = overallBytes.ByteArrayToStruct<PrePostCalSpartan_v2_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PreCal, calcCrc);
                if (isSuccess)
                {
                    // PreCal is assigned as a whole struct here, not through
                    // AssignPropertiesFromStruct.
                    dataRec.PreCal = preCalData;
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The mirror is written even on a footer failure, and ParsePostCal later takes its
                // sensitivity from _overallFile.preCalData. A failed pre-cal can therefore still
                // affect the post-cal deviation.
                _overallFile.preCalDataHeader = blockHeader;
                _overallFile.preCalData = preCalData;
                _overallFile.preCalDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the day/night profile block
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Fills a fixed-size array of ProfileGraphPoints floats from the payload, so the
            // record always gets the same length whatever the block length was.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.ProfileData, 1);
            if (isSuccess)
            {
                //We don't have a good struct for this, so for right now, just read in the array of floats
                var profileArray = new float[SpartanConstants.ProfileGraphPoints];
                var sliceLength = SpartanConstants.ProfileGraphPoints * 4;



                source.Read(overallBytes, 0, blockHeader.length);
                // Only the smaller of the block length and sliceLength is copied. For example,
                // with 100 points (400 bytes), a 320-byte block fills 80 floats and leaves the
                // last 20 at zero. A longer block has its extra bytes ignored for the values, but
                // they are still covered by the CRC.
                System.Buffer.BlockCopy(overallBytes, 0, profileArray, 0, Math.Min(blockHeader.length, sliceLength));

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.ProfileData, calcCrc);
                if (isSuccess)
                {
                    // The record takes this array only when the CRC matches.
                    dataRec.ProfileData = profileArray;
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                _overallFile.profileDataHeader = blockHeader;
                // On success, the record and _overallFile hold the same array instance, so a
                // change through one is visible through the other.
                _overallFile.profileData = profileArray;
                _overallFile.profileDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses a daily block
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads a DailyNoise_t payload and, once the CRC matches, copies its values onto the
            // record through AssignPropertiesFromStruct.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Daily, 1);
            if (isSuccess)
            {
                var dailyData = new DailyNoise_t();
                var dailyDataSize = Marshal.SizeOf(dailyData);

                source.Read(overallBytes, 0, blockHeader.length);
                // The struct has to be taken before the footer read, which reuses the start of the
                // buffer.
                dailyData = overallBytes.ByteArrayToStruct<DailyNoise_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Daily, calcCrc);
                if (isSuccess)
                {
                    // Property assignment happens only on a passing footer, so a corrupt daily
                    // block leaves the record's earlier values in place.
                    dataRec.AssignPropertiesFromStruct(dailyData);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The header, struct and footer are mirrored on both footer outcomes.
                _overallFile.dailyDataHeader = blockHeader;
                _overallFile.dailyData = dailyData;
                _overallFile.dailyDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the LN configuration data
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseLnConfigData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an LnStatConfig_t payload and copies it onto the record only when the footer
            // CRC matches. Header, struct and footer are mirrored on every path where the header
            // check passed.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.LnConfig, 1);
            if (isSuccess)
            {
                var lnConfig = new LnStatConfig_t();
                var lnConfigSize = Marshal.SizeOf(lnConfig);

                source.Read(overallBytes, 0, blockHeader.length);
                // The conversion and the CRC below both read the payload from the buffer start, so
                // they must come before the footer read.
                lnConfig = overallBytes.ByteArrayToStruct<LnStatConfig_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.LnConfig, calcCrc);
                if (isSuccess)
                {
                    // On failure the record keeps whatever LN configuration values it had before.
                    dataRec.AssignPropertiesFromStruct(lnConfig);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                _overallFile.lnConfigHeader = blockHeader;
                _overallFile.lnConfig = lnConfig;
                _overallFile.lnConfigFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the LN data
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an LnDataSpartan_t payload. A passing footer copies its values to the record
            // and counts one success. A failing one adds the verifier's message to Issues, and
            // Parse then sets the Ln flag.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Ln, 1);
            if (isSuccess)
            {
                var lnData = new LnDataSpartan_t();
                var lnDataSize = Marshal.SizeOf(lnData);

                source.Read(overallBytes, 0, blockHeader.length);
                lnData = overallBytes.ByteArrayToStruct<LnDataSpartan_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // After this read, the first BlockFooterSize bytes of the shared buffer no longer
                // hold payload data.
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var lnFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, lnFooter, BlockTagSpartan.Ln, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(lnData);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // These assignments run on both footer outcomes, so the mirror reflects what was
                // read rather than what was accepted.
                _overallFile.lnDataHeader = blockHeader;
                _overallFile.lnData = lnData;
                _overallFile.lnDataFooter = lnFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the EXCD block
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an ExcdDataSpartan_t payload and assigns its values to the record once the
            // footer CRC matches. On a mismatch it reports through Issues and leaves the record's
            // earlier values in place.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Excd, 1);
            if (isSuccess)
            {
                var excdData = new ExcdDataSpartan_t();
                var excdDataSize = Marshal.SizeOf(excdData);

                source.Read(overallBytes, 0, blockHeader.length);
                // The struct comes from the shared buffer while it still holds this block's
                // payload.
                excdData = overallBytes.ByteArrayToStruct<ExcdDataSpartan_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Excd, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(excdData);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The EXCD mirror is written whether or not the footer passed.
                _overallFile.excdDataHeader = blockHeader;
                _overallFile.excdData = excdData;
                _overallFile.excdDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the original OBA block
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads OBA data into an ObaData48Bins_t. Unlike most blocks, the record receives this
            // data whatever the footer outcome; only the success count and the error flag depend
            // on the CRC.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.OBA, 1);
            if (isSuccess)
            {
                var obaData48Bins = new ObaData48Bins_t();
                var obaData48BinsSize = Marshal.SizeOf(obaData48Bins);

                source.Read(overallBytes, 0, blockHeader.length);
                // Conversion precedes the footer read, which reuses the start of the buffer.
                obaData48Bins = overallBytes.ByteArrayToStruct<ObaData48Bins_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.OBA, calcCrc);
                if (isSuccess)
                {
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // This sits outside the success branch, so a CRC mismatch is reported through
                // Issues and the OBA flag while the values stay on the record.
                dataRec.ObaData = obaData48Bins;
                //OBA needs to be saved for EXCD blocks
                _overallFile.obaDataHeader = blockHeader;
                _overallFile.obaData = obaData48Bins;
                _overallFile.obaDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out overall data
        /// Versions before v8, and v738, use the older overall data structure, which is converted
        /// to the current one and also kept in the v7 overall file.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads the overall data block. For older layouts the payload is converted from the
            // older struct, and the unconverted struct is also kept in _overallV7.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Overall, 1);
            if (isSuccess)
            {
                var overallData = new OverallDataSpartan_t();
                var overallDataSize = Marshal.SizeOf(overallData);

                source.Read(overallBytes, 0, blockHeader.length);
                switch(_blockVersion)
                {
                    // This test is the same as the one behind _is730DataFile, written as a pattern
                    // on _blockVersion.
                    case var overall when overall < SpartanFileBlockVersion.Overall8
                    || overall == SpartanFileBlockVersion.Overall738:
                        var v7Overall = overallBytes.ByteArrayToStruct<OverallDataSpartanv1_t>();
                        // The explicit conversion turns the older layout into the current struct,
                        // so everything after the switch handles a single type.
                        overallData = (OverallDataSpartan_t)v7Overall;
                        _overallV7.overallData = v7Overall;
                        break;
                    default:
                        // All newer versions read the current layout straight from the buffer.
                        overallData = overallBytes.ByteArrayToStruct<OverallDataSpartan_t>();
                        break;
                }

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var overallFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, overallFooter, BlockTagSpartan.Overall, calcCrc);

                // Values reach the record before the footer result is checked, so a CRC failure
                // still leaves them there.
                dataRec.AssignPropertiesFromStruct(overallData);

                if (isSuccess)
                {
                    // Only the success count and the returned flag depend on the CRC here.
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The mirror stores the converted current-layout struct, even for older files.
                _overallFile.overallDataHeader = blockHeader;
                _overallFile.overallData = overallData;
                _overallFile.overallDataFooter = overallFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses measurement settings out of the record
        /// For versions 721 and up, these will look like the SoundExpert units
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads measurement settings in the older or the current layout, depending on
            // _blockVersion. On a passing footer it applies a firmware default and stores the
            // settings, and for older files it also copies options into measurement properties.
            // Three follow-up steps then run on whatever settings the record holds.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1);
            if (isSuccess)
            {
                var measSettings = new MeasSettingsSpartan_t();
                var measSettingsSize = Marshal.SizeOf(measSettings);

                source.Read(overallBytes, 0, blockHeader.length);
                switch (_blockVersion)
                {
                    case var overall when overall < SpartanFileBlockVersion.Overall8
                    || overall == SpartanFileBlockVersion.Overall738:
                        var v7Meas = overallBytes.ByteArrayToStruct<MeasSettingsSpartanV2_t>();
                        // The older struct is converted to the current type, and the unconverted
                        // copy is kept in _overallV7.
                        measSettings = (MeasSettingsSpartan_t)v7Meas;
                        _overallV7.measurementSettings = v7Meas;
                        break;
                    default:
                        // Newer versions read the current layout directly.
                        measSettings = overallBytes.ByteArrayToStruct<MeasSettingsSpartan_t>();
                        break;
                }

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The CRC has already been taken over the payload, which this footer read partly
                // overwrites.
                var measFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, measFooter, BlockTagSpartan.MeasSettings, calcCrc);
                if (isSuccess)
                {
                    //Firmware without RA-NR support gets the default room acoustics flags
                    if (!dataRec.FwVersion.VersionGreaterOrEqualTo(SpartanConstants.RoomsNrAvailableVersion))
                    {
                        // The default is written into the local struct before it is stored, so
                        // both dataRec.MeasSettings and the _overallFile copy carry it.
                        measSettings.RoomAcousticsEnableFlags = 7u;
                    }

                    // The settings struct replaces whatever was on the record, but only on a
                    // passing footer.
                    dataRec.MeasSettings = measSettings;

                    //We need to look at options structure to determine what features are available and enabled on v7 Sound Expert
                    if (_is730DataFile)
                    {
                        // This runs only for older layouts, where _is730DataFile was set at the
                        // start of Parse.
                        CopyOptionsToMeasProps(dataRec);
                    }

                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // These three steps run whether or not the footer passed. On failure they act on
                // whatever dataRec.MeasSettings already held, since this block's settings were not
                // stored.
                AdjustOddballSettings(dataRec);
                ApplyCorrectOshaStandards(dataRec);
                // Properties are assigned from the record's settings, not from the local struct,
                // so any changes made by the two calls above are included.
                dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);
                _overallFile.measurementSettingsHeader = blockHeader;
                // The mirror gets the local struct, including the firmware default when it was
                // applied.
                _overallFile.measurementSettings = measSettings;
                _overallFile.measurementSettingsFooter = measFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out custom report settings section
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseCustomReportSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Stores the custom report struct directly as dataRec.CustomReportSettings, rather
            // than through AssignPropertiesFromStruct, and only when the footer passes.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.CustomReportSettings, 1);
            if (isSuccess)
            {
                var customSettings = new CustomReportSettingsSpartan_t();
                var customSettingsSize = Marshal.SizeOf(customSettings);

                source.Read(overallBytes, 0, blockHeader.length);
                // The struct is read from the buffer start, where the payload was just placed.
                customSettings = overallBytes.ByteArrayToStruct<CustomReportSettingsSpartan_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var customSettingsFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, customSettingsFooter, BlockTagSpartan.CustomReportSettings, calcCrc);
                if (isSuccess)
                {
                    // On a CRC mismatch, the record's previous custom report settings stay
                    // untouched.
                    dataRec.CustomReportSettings = customSettings;
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The header, struct and footer are mirrored even when the footer check failed.
                _overallFile.customReportSettingsHeader = blockHeader;
                _overallFile.customReportSettings = customSettings;
                _overallFile.customReportSettingsFooter = customSettingsFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses system settings out of the record
        /// For v7 data files the older system settings structure is kept as well
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads system settings. For older layouts it additionally keeps an older-layout copy
            // in _overallV7, while the record always receives the current layout.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.SystemSettings, 1);
            if (isSuccess)
            {
                var sysSettings = new SysSettingsSpartan_t();
                var sysSettingsSize = Marshal.SizeOf(sysSettings);

                source.Read(overallBytes, 0, blockHeader.length);
                if (_is730DataFile)
                {
                    // The same payload bytes are read twice for older layouts: once as the V3
                    // struct kept here, and once below as the current struct.
                    var sysSettingsV7 = overallBytes.ByteArrayToStruct<SysSettingsSpartanV3_t>();
                    _overallV7.systemSettings = sysSettingsV7;
                }
                // This conversion runs for every version, so the record and _overallFile always
                // hold the current layout.
                sysSettings = overallBytes.ByteArrayToStruct<SysSettingsSpartan_t>();


                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The CRC compared below was computed before this read replaced the front of the
                // buffer.
                var sysSettingsFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();
                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, sysSettingsFooter, BlockTagSpartan.SystemSettings, calcCrc);
                if (isSuccess)
                {
                    // The values are copied onto the record only on a passing footer.
                    dataRec.AssignPropertiesFromStruct(sysSettings);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                _overallFile.systemSettingsHeader = blockHeader;
                _overallFile.systemSettings = sysSettings;
                _overallFile.systemSettingsFooter = sysSettingsFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses device info out of the overall file section
        /// There should also be an options block present in the device info block
        /// If so, extract it and use it to decide which options are available on
        /// the unit.
        /// </summary>
        /// <param name="source">DataStream</param>
        /// <param name="dataRec">Record to write into</param>
        /// <param name="overallBytes">Buffer to put bytes in to save allocs</param>
        /// <param name="blockHeader">The block header read just before this was called</param>
        /// <param name="parseSuccesses">Number of blocks successfully parsed so far</param>
        private (int parseSuccesses, bool succeeded) ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads device info. For older layouts it also keeps an older-layout copy. On a
            // passing footer it collects the options banks that later feed the measurement
            // settings step and the agency info built at the end of Parse.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceInfo, 1);
            if (isSuccess)
            {
                var devInfo = new DeviceInfoSpartan_t();
                var devInfoSize = Marshal.SizeOf(devInfo);

                //Get the device info out
                source.Read(overallBytes, 0, blockHeader.length);

                if (_is730DataFile)
                {
                    // The older-layout struct is stored only for the mirror, while the record is
                    // filled from the current layout read next.
                    var devInfoV7 = overallBytes.ByteArrayToStruct<DeviceInfoSpartanV1_t>();
                    _overallV7.deviceInfo = devInfoV7;
                }
                // This conversion runs for every version, over the same payload bytes.
                devInfo = overallBytes.ByteArrayToStruct<DeviceInfoSpartan_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // The CRC was computed first because this footer read overwrites the front of the
                // buffer.
                var deviceInfoFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, deviceInfoFooter, BlockTagSpartan.DeviceInfo, calcCrc);
                if (isSuccess)
                {
                    //Options are only valid when the block is long enough to contain them
                    dataRec.IsOptionsValid = false;
                    // The options sit at a fixed marshalled offset inside DeviceInfoSpartan_t, and
                    // a block no longer than that offset carries none. For example, with the field
                    // at offset 40, a 40-byte block leaves IsOptionsValid false and adds nothing.
                    // A 44-byte block adds all NumOptionsBanks entries from the converted struct.
                    var optionsOffset = Marshal.OffsetOf(typeof(DeviceInfoSpartan_t), nameof(DeviceInfoSpartan_t.Options));
                    var optionsOffsetBytes = optionsOffset.ToInt32();

                    if (blockHeader.length > optionsOffsetBytes)
                    {
                        for (var i = 0; i < SpartanConstants.NumOptionsBanks; i++)
                        {
                            // Banks are appended to the record's existing list, so each DeviceInfo
                            // block that passes adds another full set.
                            dataRec.Options.Add(devInfo.Options[i]);
                        }

                        dataRec.IsOptionsValid = true;
                    }

                    // Property assignment happens after the options are collected and only on a
                    // passing footer.
                    dataRec.AssignPropertiesFromStruct(devInfo);

                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }
                // These mirror assignments run on both footer outcomes.
                _overallFile.deviceInfoHeader = blockHeader;
                _overallFile.deviceInfo = devInfo;
                _overallFile.deviceInfoFooter = deviceInfoFooter;

            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out PTB factors and data. We only care about the factors<br />
        /// Introduced in v721
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseAgencyApproval(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads a PTBInfo_t payload and, on a passing footer, assigns its values to the
            // record. For SoundExpert X21 meters, Parse sets AgencyInfo separately after the loop
            // from the options flag.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.AgencyApproval, 1);
            if (isSuccess)
            {
                var ptbData = new PTBInfo_t();
                var ptbDataSize = Marshal.SizeOf(ptbData);

                source.Read(overallBytes, 0, blockHeader.length);
                // The conversion uses the buffer while it still holds this block's payload.
                ptbData = overallBytes.ByteArrayToStruct<PTBInfo_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.AgencyApproval, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(ptbData);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The mirror is filled whether or not the CRC matched.
                _overallFile.agencyApprovalHeader = blockHeader;
                _overallFile.agencyApprovalData = ptbData;
                _overallFile.agencyApprovalFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the RA-OBA workbook that was used to generate the results
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseRoomsOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an RaObaResult_t payload and copies it onto the record only when the CRC
            // matches. Its header, data and footer are mirrored into the raOba fields either way.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsOba, 1);
            if (isSuccess)
            {
                var roomsOba = new RaObaResult_t();
                var roomsObaSize = Marshal.SizeOf(roomsOba);

                source.Read(overallBytes, 0, blockHeader.length);
                roomsOba = overallBytes.ByteArrayToStruct<RaObaResult_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // Like every block, the footer is read into the start of the shared buffer after
                // the struct and CRC have been taken.
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsOba, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(roomsOba);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                _overallFile.raObaHeader = blockHeader;
                _overallFile.raOba = roomsOba;
                _overallFile.raObaFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the RA-NC workbook that was used to generate the results
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseRoomsNc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an RaNcResult_t payload in the same sequence: header check, payload, CRC,
            // footer check, and property assignment only on a match.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsNc, 1);
            if (isSuccess)
            {
                var roomsNc = new RaNcResult_t();
                var roomsNcSize = Marshal.SizeOf(roomsNc);

                source.Read(overallBytes, 0, blockHeader.length);
                roomsNc = overallBytes.ByteArrayToStruct<RaNcResult_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsNc, calcCrc);
                if (isSuccess)
                {
                    // On a mismatch, the record keeps any RA-NC values it already held.
                    dataRec.AssignPropertiesFromStruct(roomsNc);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                _overallFile.raNcHeader = blockHeader;
                _overallFile.raNc = roomsNc;
                _overallFile.raNcFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the RA-RC workbook that was used to generate the results
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseRoomsRc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an RaRcResult_t payload. A passing footer assigns its values and counts one
            // success, and a failing one adds the verifier's message to Issues.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsRc, 1);
            if (isSuccess)
            {
                var roomsRc = new RaRcResult_t();
                var roomsRcSize = Marshal.SizeOf(roomsRc);

                source.Read(overallBytes, 0, blockHeader.length);
                roomsRc = overallBytes.ByteArrayToStruct<RaRcResult_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsRc, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(roomsRc);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The mirror reflects what was read, not what the record accepted.
                _overallFile.raRcHeader = blockHeader;
                _overallFile.raRc = roomsRc;
                _overallFile.raRcFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }

        /// <summary>
        /// Parses out the RA-NR workbook that was used to generate the results
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dataRec"></param>
        /// <param name="overallBytes"></param>
        /// <param name="parseSuccesses"></param>
        /// <param name="blockHeader"></param>
        /// <returns></returns>
        private (int parseSuccesses, bool succeeded) ParseRoomsNr(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Reads an RaNrResult_t payload and copies it onto the record once the footer CRC
            // matches. This is separate from the firmware check in ParseMeasSettings, which only
            // sets default flags.
            bool succeeded = false;
            var (isSuccess, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsNr, 1);
            if (isSuccess)
            {
                var roomsNr = new RaNrResult_t();
                var roomsNrSize = Marshal.SizeOf(roomsNr);

                source.Read(overallBytes, 0, blockHeader.length);
                roomsNr = overallBytes.ByteArrayToStruct<RaNrResult_t>();

                //Calculate Crc16.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (isSuccess, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsNr, calcCrc);
                if (isSuccess)
                {
                    dataRec.AssignPropertiesFromStruct(roomsNr);
                    parseSuccesses++;
                    succeeded = true;
                }
                else
                {
                    dataRec.Issues.Add(errorMessage);
                }

                // The header, struct and footer are kept in _overallFile whether or not the footer
                // check passed.
                _overallFile.raNrHeader = blockHeader;
                _overallFile.raNr = roomsNr;
                _overallFile.raNrFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(errorMessage);
            }

            return (parseSuccesses, succeeded);
        }
    }
}

/*
 * Reads one overall-data block of a Spartan file from a stream and fills a SpartanRecord with it.
 * Parse seeks to the manifest entry's offset, reads a file header, then loops over tagged blocks
 * until the entry's end. Each known tag goes to its own Parse* method, and unknown data is
 * skipped. The class field _overallFile keeps every header, payload and footer seen, and one
 * scratch buffer, sized to the entry, is passed to every block method. Each method verifies a CRC
 * and an end tag before copying data into the record. The count of verified blocks and the
 * accumulated error flags decide the returned ParseResult.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace BrireTo.SDK.TelvoTec
{
    [FileSection(Section = SpartanFileBlock.Overall)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall8)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall9)]
    [FileVersion(Version = SpartanFileBlockVersion.Overall10)]
    [ComVisible(true)]
    public partial class SpartanOverallParserV8 : SpartanRecordParser
    {
        // The mother calls it a "file" but I'll struct it up
        protected OverallDataFileSpartan_t _overallFile;

        /// <summary>
        /// Number of verified blocks at or above which the parse counts as complete. Below it, the
        /// result falls to ParseError or CriticalError in Parse.
        /// </summary>
        private const int ExpectedSuccesses = 11;

        /// <summary>
        /// Returns NoResult with no errors, and leaves the stream untouched, when the record is not
        /// a SpartanRecord. Otherwise it reads up to startOffset + length and grades the outcome
        /// from parseSuccesses and parseErrors.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var parseResult = ParseResult.NoResult;
            var parseErrors = ParseError.None;

            // The pattern match both rejects other ISpartanRecord types and binds dataRec, which
            // every block method writes into.
            if (!(record is SpartanRecord dataRec))
                return (parseResult, parseErrors);

            // Every later read is relative to this position, so the stream must be seekable.
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            // Exclusive end of this entry. The block loop stops once the stream position reaches
            // it.
            var dataRecClosingOffset = manifestEntry.startOffset + manifestEntry.length;

            // Shared scratch buffer for every block in this entry. Its length is the upper bound
            // that most block methods check a header's length against before reading a payload
            // into it.
            var overallBytes = new byte[manifestEntry.length];

            // Incremented once per block whose footer verifies. A block that appears twice and
            // verifies twice counts twice.
            var parseSuccesses = 0;

            // Overall file so overwrite each time
            _overallFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartan_t>(overallBytes, 0);

            // The file header is read straight from the stream, advancing past it, so the first
            // block header starts right after it.
            _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

            // Taken from the header before any block is parsed, so the name is set even if every
            // block later fails.
            dataRec.DataFileName = _overallFile.fileHeader.name;

            // Each pass consumes at least the header bytes it reads, so the loop always moves
            // forward even when a block method rejects its header.
            while (source.Position < dataRecClosingOffset)
                {
                // Get the block header so we can skip around if necessary
                source.Read(overallBytes, 0, BlockHeaderSize);
                // The header bytes stay at the front of overallBytes. Several block methods
                // re-read their header from offset 0 of the buffer, so nothing may write to the
                // buffer between this read and the dispatch.
                var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);

                // Start tags that GetBlockTagFromStartTag does not map to one of the cases below
                // fall to the default branch and are skipped.
                switch (GetBlockTagFromStartTag(blockHeader.starttag))
                {
                    case BlockTagSpartan.DeviceInfo:
                        // Every case follows the same contract: pass the running count in, take
                        // back the updated count, and OR the block's flag into parseErrors on
                        // failure. For example, a failed OBA block and a failed Ln block leave
                        // parseErrors equal to OBA | Ln.
                        var devInfoSuccess = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = devInfoSuccess.parseSuccesses;
                        if (!devInfoSuccess.success)
                            parseErrors |= ParseError.DeviceInfo;
                        break;

                    case BlockTagSpartan.SystemSettings:
                        var sysSettingsSuccess = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = sysSettingsSuccess.parseSuccesses;
                        if (!sysSettingsSuccess.success)
                            parseErrors |= ParseError.SystemSettings;
                        break;

                    case BlockTagSpartan.MeasSettings:
                        // The already decoded header is passed in, so the method does not re-read
                        // it from the buffer.
                        var measSettingsSuccess = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = measSettingsSuccess.parseSuccesses;
                        if (!measSettingsSuccess.success)
                            parseErrors |= ParseError.MeasSettings;
                        break;

                    case BlockTagSpartan.Overall:
                        var overallDataSuccess = ParseOverallData(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = overallDataSuccess.parseSuccesses;
                        if (!overallDataSuccess.success)
                            parseErrors |= ParseError.Overall;
                        break;

                    case BlockTagSpartan.OBA:
                        var obaDataSuccess = ParseOba(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = obaDataSuccess.parseSuccesses;
                        if (!obaDataSuccess.success)
                            parseErrors |= ParseError.OBA;
                        break;

                    case BlockTagSpartan.Excd:
                        var excdDataSuccess = ParseExcd(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = excdDataSuccess.parseSuccesses;
                        if (!excdDataSuccess.success)
                            parseErrors |= ParseError.Excd;
                        break;

                    case BlockTagSpartan.Ln:
                        var lnDataSuccess = ParseLnData(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = lnDataSuccess.parseSuccesses;
                        if (!lnDataSuccess.success)
                            parseErrors |= ParseError.Ln;
                        break;

                    case BlockTagSpartan.Daily:
                        var dailySuccess = ParseDaily(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = dailySuccess.parseSuccesses;
                        if (!dailySuccess.success)
                            parseErrors |= ParseError.Daily;
                        break;

                    case BlockTagSpartan.ProfileData:
                        var profileDataSuccess = ParseProfile(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = profileDataSuccess.parseSuccesses;
                        if (!profileDataSuccess.success)
                            parseErrors |= ParseError.ProfileData;
                        break;

                    case BlockTagSpartan.PreCal:
                        // Read the data
                        var preCalDataSuccess = ParsePreCal(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = preCalDataSuccess.parseSuccesses;
                        if (!preCalDataSuccess.success)
                            parseErrors |= ParseError.PreCal;
                        break;

                    case BlockTagSpartan.PostCal:
                        // Read the data
                        var postCalDataSuccess = ParsePostCal(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = postCalDataSuccess.parseSuccesses;
                        if (!postCalDataSuccess.success)
                            parseErrors |= ParseError.PostCal;
                        break;

                    case BlockTagSpartan.RangeData:
                        var rangeDataSuccess = ParseRange(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = rangeDataSuccess.parseSuccesses;
                        if (!rangeDataSuccess.success)
                            parseErrors |= ParseError.RangeData;
                        break;

                    case BlockTagSpartan.DeviceDesc:
                        // Like MeasSettings, DeviceDesc gets the decoded header rather than
                        // re-reading it from the buffer.
                        var deviceDescSuccess = ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = deviceDescSuccess.parseSuccesses;
                        if (!deviceDescSuccess.success)
                            parseErrors |= ParseError.DeviceDesc;
                        break;
                    case BlockTagSpartan.AgencyApproval:
                        var agencyApprovalSuccess = ParseAgencyApproval(source, dataRec, overallBytes, parseSuccesses);
                        parseSuccesses = agencyApprovalSuccess.parseSuccesses;
                        if (!agencyApprovalSuccess.success)
                            parseErrors |= ParseError.AgencyApproval;
                        break;

                    default:
                        // Seek over the data or random byte
                        if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
                        {
                            // A plausible length skips the payload plus one footer, whose size is
                            // taken from the stored device-info footer struct, since the header
                            // has already been read. For example, a length of 100 skips 100 bytes
                            // plus the footer size.
                            source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
                        }
                        else
                        {
                            // A zero, negative or oversized length is treated as noise. Moving one
                            // byte lets the next pass try a header at the following offset instead
                            // of jumping by an untrusted amount.
                            source.Seek(1, SeekOrigin.Current);
                        }
                        break;
                }
            }

            // Assign Preamp Name from SLMLegacy using MeterType and PreampType
            dataRec.PreampName = SlmLegacy.GetPreampName(dataRec.MeterType, dataRec.OverallData.preampType, false);

            // Determine parse result
            if (parseSuccesses >= ExpectedSuccesses)
                parseResult = parseErrors == ParseError.None ? ParseResult.Success : ParseResult.FailedIntegrityCheck;

            else if (parseSuccesses > 3) // MeterType, SerialNumber, FirmwareVersion
                parseResult = ParseResult.ParseError;

            else
                parseResult = ParseResult.CriticalError;

            // For example, 11 or more successes with any error flag set gives
            // FailedIntegrityCheck, 7 successes give ParseError, and 2 give CriticalError.
            return (parseResult, parseErrors);
        }

        /// <summary>
        /// Rebuilds the block header from the front of the buffer, where Parse left it, and
        /// delegates to the overload that takes the header.
        /// </summary>
        private (int parseSuccesses, bool success) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            return ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
        }
        /// <summary>
        /// Reads the device description as UTF-8 text and assigns it only when the footer's CRC and
        /// tag verify. The header and footer are stored in _overallFile either way.
        /// </summary>
        private (int parseSuccesses, bool success) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            // Device Description Tag
            var success = false;

            // VerifyBlockHeader does the tag and version checks. The extra bound keeps the payload
            // read inside the scratch buffer.
            if (VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceDesc, 0, SpartanConstants.DeviceDescVersion, VerCompare.GreaterOrEqual) &&
                blockHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, blockHeader.length);
                // The text is decoded from the same raw bytes that the CRC on the next line
                // covers.
                var deviceDesc = System.Text.Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);
                ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                
                // Reading the footer overwrites the front of the buffer. The description and CRC
                // have already been taken from it, so this order must hold.
                source.Read(overallBytes, 0, BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                // Verify Footer
                if (VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceDesc, crc))
                {
                    // Only a verified footer lets the description reach the record and count as a
                    // success.
                    dataRec.DeviceDesc = deviceDesc;
                    parseSuccesses++;
                    success = true;
                }
                // Stored even on a failed footer check, so _overallFile reflects what was read
                // rather than what was accepted.
                _overallFile.deviceDescHeader = blockHeader;
                _overallFile.deviceDescFooter = blockFooter;
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads the range block as a list of tag/size/value entries. It keeps the raw bytes, fills
        /// typed fields on the record for the known tags, and counts a success only when the CRC
        /// and end tag match.
        /// </summary>
        private (int parseSuccesses, bool success) ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            // Range data is parsed differently from other tags because it's a list
            var success = false;

            // Get rangeDataHeader_t
            _overallFile.rangeDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            // The start tag and end tag literals here are the only identity check for this block,
            // and both must match the ones in the file.
            if (_overallFile.rangeDataHeader.starttag == 730000022 &&
                _overallFile.rangeDataHeader.ver >= SpartanConstants.RangeDataVersion &&
                _overallFile.rangeDataHeader.length > 0 &&
                _overallFile.rangeDataHeader.length <= overallBytes.Length)
            {
                var idx = 0;
                // Tag scanning stops at the smaller of the fixed range size and the block length.
                // For example, a length of 300 with a RangeDataSize of 256 scans only 256 bytes,
                // while the CRC below still covers all 300.
                var rangeDataEnd = Math.Min(SpartanConstants.RangeDataSize, _overallFile.rangeDataHeader.length);

                // Read remaining block length into overallBytes
                source.Read(overallBytes, 0, _overallFile.rangeDataHeader.length);
                // The raw copy goes to the record before the CRC check, so RangeData holds the
                // block's bytes even when the footer later fails.
                dataRec.RangeData = new byte[_overallFile.rangeDataHeader.length];
                Buffer.BlockCopy(overallBytes, 0, dataRec.RangeData, 0, dataRec.RangeData.Length);

                // Requires room for the 4-byte tag id and size before each entry is read.
                while (idx + 4 <= rangeDataEnd)
                {
                    // Get the tag id
                    var tagId = BitConverter.ToUInt16(overallBytes, idx);
                    idx += 2;

                    // Get the size
                    var tagSz = BitConverter.ToUInt16(overallBytes, idx);
                    idx += 2;

                    // Grab the data
                    switch (tagId)
                    {
                        // Known tags read a fixed payload size and ignore tagSz. Each payload is
                        // read only if it fits before rangeDataEnd.
                        case (int)RangeDataTag.Overload:
                            if (idx + 4 <= rangeDataEnd)
                            {
                                // Only idx advances the cursor. BitConverter reads from the buffer
                                // without consuming the stream.
                                dataRec.NFOverload = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                            }
                            break;

                        // Three floats fill indexes 0 to 2 of an array sized NumWeightings.
                        case (int)RangeDataTag.NFUnderNoiseFloor:
                            if (idx + 12 <= rangeDataEnd)
                            {
                                dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                                dataRec.NFUnderNoiseFloor[0] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderNoiseFloor[1] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderNoiseFloor[2] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                            }
                            break;

                        // 24 bytes: three RMS floats followed by three peak floats, filling two
                        // separate arrays.
                        case (int)RangeDataTag.NFUnderLimitsWeighted:
                            if (idx + 24 <= rangeDataEnd)
                            {
                                dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                                dataRec.NFUnderRangeLimitsRms[0] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderRangeLimitsRms[1] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderRangeLimitsRms[2] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;

                                dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                                dataRec.NFUnderRangeLimitsPeak[0] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderRangeLimitsPeak[1] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                                dataRec.NFUnderRangeLimitsPeak[2] = BitConverter.ToSingle(overallBytes, idx);
                                idx += 4;
                            }
                            break;

                        case (int)RangeDataTag.UnderLimitsOctave:
                            // Needs four bytes per bin for both the octave and third-octave sets
                            // before any bin is read.
                            if (idx + (SpartanConstants.Num821OctaveBins + SpartanConstants.Num821ThirdBins) * 4 <= rangeDataEnd)
                            {
                                dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                                dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                                dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                                dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];

                                for (var iBin = 0; iBin < SpartanConstants.Num821OctaveBins; iBin++)
                                {
                                    // Each stored value feeds two arrays: the noise floor is the
                                    // value minus 6.94 and the under-range limit is the value as
                                    // is. For example, 20.0 gives 13.06 and 20.0.
                                    dataRec.NoiseFloorOctave[iBin] = BitConverter.ToSingle(overallBytes, idx) - 6.94F;
                                    dataRec.UnderRangeLimitsOctave[iBin] = BitConverter.ToSingle(overallBytes, idx);
                                    idx += 4;
                                }

                                // Third-octave bins start right after the last octave bin, at the
                                // idx the octave loop left.
                                for (var iBin = 0; iBin < SpartanConstants.Num821ThirdBins; iBin++)
                                {
                                    dataRec.NoiseFloorThirdOctave[iBin] = BitConverter.ToSingle(overallBytes, idx) - 6.94F;
                                    dataRec.UnderRangeLimitsThirdOctave[iBin] = BitConverter.ToSingle(overallBytes, idx);
                                    idx += 4;
                                }
                            }
                            break;

                        default:
                            // Unknown tags are skipped by their declared size. For example, an
                            // unknown tag with size 8 moves idx 4 + 8 = 12 bytes from its start.
                            idx += tagSz;
                            break;
                    }
                }

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.rangeDataHeader.length);

                // Overwrites the front of the buffer, which is why the CRC had to be computed
                // first.
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.rangeDataFooter));
                _overallFile.rangeDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                // Check checksum and closing tag
                if (crc == _overallFile.rangeDataFooter.crc && _overallFile.rangeDataFooter.endtag == -729999978)
                {
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads a post-calibration struct after the header checks and copies it to the record only
        /// when the CRC and end tag match.
        /// </summary>
        private (int parseSuccesses, bool success) ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            // PostCal data is an array
            var success = false;

            // Get block header
            _overallFile.postCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.postCalDataHeader.starttag == 730000014 &&
                _overallFile.postCalDataHeader.ver >= SpartanConstants.PrePostCalVersion &&
                _overallFile.postCalDataHeader.length > 0 &&
                _overallFile.postCalDataHeader.length <= overallBytes.Length)
            {
                // The stream advances by the struct's marshalled size. The header's length only
                // gates entry and sets the CRC span on the next step.
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.postCalData));
                _overallFile.postCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.postCalDataHeader.length);

                // Check checksum
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.postCalDataFooter));
                _overallFile.postCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                //If valid, copy to slmrec
                if (crc == _overallFile.postCalDataFooter.crc && _overallFile.postCalDataFooter.endtag == -729999986)
                {
                    // The record gets the struct only after verification, while _overallFile keeps
                    // it regardless.
                    dataRec.PostCal = _overallFile.postCalData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Mirrors ParsePostCal with its own start tag, end tag and fields. The stream advances by
        /// the struct size, and the CRC spans the header length.
        /// </summary>
        private (int parseSuccesses, bool success) ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            // PreCal data is an array
            var success = false;

            // Get block header
            _overallFile.preCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.preCalDataHeader.starttag == 730000013 &&
                _overallFile.preCalDataHeader.ver >= SpartanConstants.PrePostCalVersion &&
                _overallFile.preCalDataHeader.length > 0 &&
                _overallFile.preCalDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.preCalData));
                // Decoded from the buffer front before the footer read reuses those bytes.
                _overallFile.preCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.preCalDataHeader.length);

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.preCalDataFooter));
                _overallFile.preCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                // Check checksum
                if (crc == _overallFile.preCalDataFooter.crc && _overallFile.preCalDataFooter.endtag == -729999987)
                {
                    // PreCal on the record changes only when both the CRC and the end tag match.
                    dataRec.PreCal = _overallFile.preCalData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads ProfileGraphPoints floats into _overallFile.profileData and hands the array to the
        /// record when the footer verifies.
        /// </summary>
        private (int parseSuccesses, bool success) ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            // Get block header
            _overallFile.profileDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.profileDataHeader.starttag == 730000020 &&
                _overallFile.profileDataHeader.ver >= SpartanConstants.ProfileDataVersion &&
                _overallFile.profileDataHeader.length > 0 &&
                _overallFile.profileDataHeader.length <= overallBytes.Length)
            {
                // The array is allocated only when the field is null. A non-null array is
                // overwritten in place.
                if (_overallFile.profileData == null)
                    _overallFile.profileData = new float[SpartanConstants.ProfileGraphPoints];

                // Each point is four bytes. For example, point 3 is decoded from buffer bytes 12
                // to 15.
                source.Read(overallBytes, 0, SpartanConstants.ProfileGraphPoints * 4);
                for (var i = 0; i < SpartanConstants.ProfileGraphPoints; i++)
                    _overallFile.profileData[i] = BitConverter.ToSingle(overallBytes, i * 4);


                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.profileDataHeader.length);

                // Check checksum
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.profileDataFooter));
                _overallFile.profileDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                // If valid, copy to slmrec
                if (crc == _overallFile.profileDataFooter.crc && _overallFile.profileDataFooter.endtag == -729999980)
                {
                    // float[] is a reference type, so the record shares the same array object as
                    // _overallFile rather than a copy.
                    dataRec.ProfileData = _overallFile.profileData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads a DailyNoise_t struct by its marshalled size, then CRC-checks it over the header's
        /// length before copying it to the record.
        /// </summary>
        private (int parseSuccesses, bool success) ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            // There are no arrays for DailyNoise_t
            var success = false;

            // Get block header
            _overallFile.dailyDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.dailyDataHeader.starttag == 730000017 &&
                _overallFile.dailyDataHeader.ver >= SpartanConstants.DailyDataVersion &&
                _overallFile.dailyDataHeader.length > 0 &&
                _overallFile.dailyDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.dailyData));
                // Converted before the footer read, which reuses the same bytes at the front of
                // the buffer.
                _overallFile.dailyData = LDConvert.ByteArrayToStruct<DailyNoise_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.dailyDataHeader.length);

                // Check checksum
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.dailyDataFooter));
                _overallFile.dailyDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.dailyDataFooter.crc && _overallFile.dailyDataFooter.endtag == -729999983)
                {
                    // Assigned only when the CRC and end tag both match.
                    dataRec.DailyNoise = _overallFile.dailyData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads LnDataSpartan_t by its marshalled size and copies it to the record after footer
        /// verification.
        /// </summary>
        private (int parseSuccesses, bool success) ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.lnDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.lnDataHeader.starttag == 730000016 &&
                _overallFile.lnDataHeader.ver >= SpartanConstants.LnDataVersion &&
                _overallFile.lnDataHeader.length > 0)
            {
                // The header's length is not compared with the buffer here. The read is sized by
                // the struct.
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.lnData));
                _overallFile.lnData = LDConvert.ByteArrayToStruct<LnDataSpartan_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, Marshal.SizeOf(_overallFile.lnData));

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.lnDataFooter));
                _overallFile.lnDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.lnDataFooter.crc && _overallFile.lnDataFooter.endtag == -729999984)
                {
                    // LnData may arrive before or after MeasSettings. ParseMeasSettings checks
                    // IsLnAvailable so the percentiles can be set when both are present.
                    dataRec.LnData = _overallFile.lnData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads ExcdDataSpartan_t by its marshalled size and copies it to the record once the CRC
        /// and end tag verify.
        /// </summary>
        private (int parseSuccesses, bool success) ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.excdDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.excdDataHeader.starttag == 730000015 &&
                _overallFile.excdDataHeader.ver >= SpartanConstants.ExcdDataVersion &&
                _overallFile.excdDataHeader.length > 0 &&
                _overallFile.excdDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.excdData));
                _overallFile.excdData = LDConvert.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.excdDataHeader.length);

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.excdDataFooter));
                _overallFile.excdDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.excdDataFooter.crc && _overallFile.excdDataFooter.endtag == -729999985)
                {
                    // Assigned only on a verified footer, and the success count rises by one.
                    dataRec.ExcdData = _overallFile.excdData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads the ObaData48Bins_t struct by its marshalled size and hands it to the record after
        /// the footer check.
        /// </summary>
        private (int parseSuccesses, bool success) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.obaDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.obaDataHeader.starttag == 730000006 &&
                _overallFile.obaDataHeader.ver >= SpartanConstants.ObaDataVersion &&
                _overallFile.obaDataHeader.length > 0 &&
                _overallFile.obaDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.obaData));
                _overallFile.obaData = LDConvert.ByteArrayToStruct<ObaData48Bins_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.obaDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.obaDataFooter));
                _overallFile.obaDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.obaDataFooter.crc && _overallFile.obaDataFooter.endtag == -729999994)
                {
                    // Both the CRC and the end tag must match for the record to receive the data.
                    dataRec.ObaData = _overallFile.obaData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads exactly the header's length into the buffer and decodes OverallDataSpartan_t from
        /// its front. The record gets it after the footer verifies.
        /// </summary>
        private (int parseSuccesses, bool success) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.overallDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.overallDataHeader.starttag == 730000004 &&
                _overallFile.overallDataHeader.ver >= SpartanConstants.OverallDataVersion &&
                _overallFile.overallDataHeader.length > 0 &&
                _overallFile.overallDataHeader.length <= overallBytes.Length)
            {
                // Reading by header length, not struct size, keeps the stream aligned with the
                // footer that follows.
                source.Read(overallBytes, 0, _overallFile.overallDataHeader.length);
                _overallFile.overallData = LDConvert.ByteArrayToStruct<OverallDataSpartan_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.overallDataHeader.length);

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.overallDataFooter));
                _overallFile.overallDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.overallDataFooter.crc && _overallFile.overallDataFooter.endtag == -729999996)
                {
                    // OverallData is later read by Parse to look up the preamp name, so a failure
                    // here affects that lookup.
                    dataRec.OverallData = _overallFile.overallData;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Rebuilds the block header from the front of the buffer and delegates to the overload
        /// that takes the header.
        /// </summary>
        private (int parseSuccesses, bool success) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            return ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
        }
        /// <summary>
        /// Reads measurement settings of the header's length and applies them to the record only on
        /// a verified footer. Header, payload and footer are stored in _overallFile either way.
        /// </summary>
        private (int parseSuccesses, bool success) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            var success = false;

            // Open with 1 because an earlier modification used 0x7531 with some stuff in it
            if (VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1, SpartanConstants.MeasSettingsVersion, VerCompare.GreaterOrEqual) &&
                blockHeader.length <= overallBytes.Length)
            {
                // Replaced by the decoded value two lines down. It only gives the variable its
                // type and a default.
                var meassettings = new MeasSettingsSpartan_t();

                // Reads the header's length, so the stream lands on the footer regardless of the
                // struct size.
                source.Read(overallBytes, 0, blockHeader.length);
                meassettings = LDConvert.ByteArrayToStruct<MeasSettingsSpartan_t>(overallBytes, 0);

                // Compute CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                // Verify Footer
                if (VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.MeasSettings, crc))
                {
                    // Settings are assigned before the Ln percentile step, which runs only when Ln
                    // data is available and needs these settings.
                    dataRec.MeasSettings = meassettings;
                    if (dataRec.IsLnAvailable()) dataRec.SetLnPercentiles();                       // Ln's require some math before being considered valid

                    parseSuccesses++;
                    success = true;
                }

                // These three assignments run whether or not the footer verified.
                _overallFile.measurementSettingsHeader = blockHeader;
                _overallFile.measurementSettings = meassettings;
                _overallFile.measurementSettingsFooter = blockFooter;
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Reads system settings of the header's length and copies them to the record when the CRC
        /// and end tag match.
        /// </summary>
        private (int parseSuccesses, bool success) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.systemSettingsHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.systemSettingsHeader.starttag == 730000001 && 
                _overallFile.systemSettingsHeader.ver >= SpartanConstants.SystemSettingsVersion && 
                _overallFile.systemSettingsHeader.length > 0 &&
                _overallFile.systemSettingsHeader.length <= overallBytes.Length)
            {
                // Reading by header length keeps the following footer read aligned.
                source.Read(overallBytes, 0, _overallFile.systemSettingsHeader.length);
                _overallFile.systemSettings = LDConvert.ByteArrayToStruct<SysSettingsSpartan_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.systemSettingsHeader.length);

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.systemSettingsFooter));
                _overallFile.systemSettingsFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.systemSettingsFooter.crc && _overallFile.systemSettingsFooter.endtag == -729999999)
                {
                    // Only verified system settings replace what the record held.
                    dataRec.SysSettings = _overallFile.systemSettings;
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }

        /// <summary>
        /// Rebuilds the block header from the front of the buffer and delegates to the overload
        /// that takes the header.
        /// </summary>
        private (int parseSuccesses, bool success) ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            return ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses, blockHeader);
        }

        /// <summary>
        /// Reads PTBInfo_t by its marshalled size and copies it to the record when the footer
        /// verifies, then calls SetPreampName.
        /// </summary>
        private (int parseSuccesses, bool success) ParseAgencyApproval(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            var success = false;

            _overallFile.agencyApprovalHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.agencyApprovalHeader.starttag == 730000024 &&
                _overallFile.agencyApprovalHeader.ver >= SpartanConstants.AgencyApprovalParserVersion &&
                _overallFile.agencyApprovalHeader.length > 0 &&
                _overallFile.agencyApprovalHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.agencyApprovalData));
                _overallFile.agencyApprovalData = LDConvert.ByteArrayToStruct<PTBInfo_t>(overallBytes, 0);

                // CRC
                ushort crc = Crc.Crc16(0, overallBytes, 0, _overallFile.agencyApprovalHeader.length);

                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.agencyApprovalFooter));
                _overallFile.agencyApprovalFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);

                if (crc == _overallFile.agencyApprovalFooter.crc && _overallFile.agencyApprovalFooter.endtag == -729999976)
                {
                    // PTBInfo is set before SetPreampName is called, and only after both footer
                    // checks pass.
                    dataRec.PTBInfo = _overallFile.agencyApprovalData;
                    // Parse's final step after the block loop also writes PreampName, and that
                    // call comes after this one.
                    dataRec.SetPreampName();
                    parseSuccesses++;
                    success = true;
                }
            }

            return (parseSuccesses, success);
        }
    }
}

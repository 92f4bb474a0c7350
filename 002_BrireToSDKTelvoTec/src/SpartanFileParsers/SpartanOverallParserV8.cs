/*
 * Reads the overall section of a Spartan file, which is a run of tagged blocks, each made of a
 * header, a payload and a footer carrying a CRC, found at the offset and length given by a
 * manifest entry. Parse walks the blocks in stream order and hands each known tag to a handler.
 * The handler checks the header version, reads the payload into one scratch buffer shared by every
 * step, checks the footer CRC and copies accepted values onto the record. Each handler also stores
 * its header, payload and footer in _overallFile, which Parse applies to the record once the loop
 * ends. Handlers pass back a running success count and a pass flag, which Parse folds into error
 * bits and a graded result.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers {
    /// <summary>
    /// Registers this one parser for the overall section of block versions 4x through 8x. Whether a
    /// given block is accepted is then decided per block by the version checks inside each handler.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.SpartanOverall8x)]
    [FileVersion(Version = SpartanFileBlockVersion.SpartanOverall7x)]
    [FileVersion(Version = SpartanFileBlockVersion.SpartanOverall6x)]
    [FileVersion(Version = SpartanFileBlockVersion.SpartanOverall5x)]
    [FileVersion(Version = SpartanFileBlockVersion.SpartanOverall4x)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV8 : SpartanOverallParserBase {
        /// <summary>
        /// Aggregate of every block's header, payload and footer for one Parse call. It is rebuilt
        /// at the start of each call and read by ParsePostCal for the pre-calibration sensitivity.
        /// It is applied to the record after the block loop ends.
        /// </summary>
        protected OverallDataFileSpartan_t _overallFile;
        /// <summary>
        /// Accepted-block count at or above which Parse reports Success or SuccessWithError. The
        /// switch dispatches sixteen tags, so a complete file can exceed this number.
        /// </summary>
        const int ExpectedSuccesses = 11;
        /// <summary>
        /// Returns a graded result together with the OR of the error bits of every block whose
        /// checks failed. An input that is not a SpartanRecord, or a manifest length of zero or
        /// less, returns NoResult with no flags before the stream is touched.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry,
            ISpartanRecord record) {
            // NoResult survives only the two early exits below; every path through the block loop
            // ends in one of the three grades set after it.
            ParseResult returnValue = ParseResult.NoResult;
            ParseError errorFlags = ParseError.None;

            if (!(record is SpartanRecord dataRec)) return (returnValue, errorFlags);

            if (manifestEntry.length <= 0) return (returnValue, errorFlags);

            // Stream positions are absolute: the section starts at the manifest offset, and
            // endPosition bounds the block loop.
            source.Position = manifestEntry.startOffset;

            long endPosition = source.Position + manifestEntry.length;
            // One scratch buffer, as large as the whole section, is reused for every block header,
            // payload and footer. Each handler reads into it from index 0 and decodes the bytes
            // before the next read overwrites them.
            byte[] overallBytes = new byte[manifestEntry.length];
            // Counts blocks whose header and footer checks both passed. Each handler returns this
            // value, incremented by one when it succeeds.
            int parseSuccesses = 0;
            // Builds the aggregate from the freshly allocated buffer, so no field carries over
            // from an earlier Parse call.
            _overallFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartan_t>(overallBytes);
            // The file info header comes before the first block. Reading it advances the stream so
            // that the loop starts on a block header.
            _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

            while (source.Position < endPosition) { // until we reach the end of the file...
                                                    // read in the next block
                source.Read(overallBytes, 0, SpartanRecordParser.BlockHeaderSize);
                // Decodes the block header from the first BlockHeaderSize bytes of the buffer. Its
                // tag selects the handler and its length gives the payload size.
                var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
                // Remembers where the payload begins, so the check after the switch can tell
                // whether the handler consumed anything.
                var payloadStart = source.Position;
                // Each handler returns the new success count and whether both of its checks
                // passed; false sets that block's bit in errorFlags. A tag that appears twice in
                // the section is parsed twice and counted twice.
                switch (GetBlockTagFromStartTag(blockHeader.starttag)) {
                    case BlockTagSpartan.DeviceInfo:
                        var versionOk = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOk.Item1;
                        if (!versionOk.Item2) errorFlags |= ParseError.DeviceInfo;
                        break;

                    case BlockTagSpartan.SysSettings:
                        var versionOkS1 = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkS1.Item1;
                        if (!versionOkS1.Item2) errorFlags |= ParseError.SysSettings;
                        break;

                    case BlockTagSpartan.MeasSettings:
                        var versionOkM2 = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkM2.Item1;
                        if (!versionOkM2.Item2) errorFlags |= ParseError.MeasSettings;
                        break;

                    case BlockTagSpartan.CustomReportSettings:
                        var versionOkM3 = ParseCustomReportSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkM3.Item1;
                        if (!versionOkM3.Item2) {
                            errorFlags |= ParseError.MeasurementReportSettings;
                        }
                        break;

                    case BlockTagSpartan.OverallData:
                        var versionOkM4 = ParseOverallData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkM4.Item1;
                        if (!versionOkM4.Item2) {
                            errorFlags |= ParseError.OverallData;
                        }
                        break;

                    case BlockTagSpartan.Oba:
                        // Reuses the tuple variable from the OverallData case; it holds only the
                        // result of this call.
                        versionOkM4 = ParseOba(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkM4.Item1;
                        if (!versionOkM4.Item2) errorFlags |= ParseError.Oba;
                        break;

                    case BlockTagSpartan.ExcdData:
                        var versionOkM5 = ParseExcd(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = versionOkM5.Item1;
                        if (!versionOkM5.Item2) {
                            errorFlags |= ParseError.Excd;
                        }
                        break;

                    case BlockTagSpartan.LnConfigData:
                        var lnConfigResults = ParseLnConfigData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = lnConfigResults.Item1;
                        if (!lnConfigResults.Item2) {
                            errorFlags |= ParseError.LnConfigData;
                        }
                        break;

                    case BlockTagSpartan.LnData:
                        var lnResults = ParseLnData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = lnResults.Item1;
                        if (!lnResults.Item2) {
                            errorFlags |= ParseError.LnData;
                        }
                        break;

                    case BlockTagSpartan.DailyData:
                        var dailyResults = ParseDaily(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = dailyResults.Item1;
                        if (!dailyResults.Item2) {
                            errorFlags |= ParseError.Daily;
                        }
                        break;

                    case BlockTagSpartan.Profile:
                        var profileResults = ParseProfile(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = profileResults.Item1;
                        if (!profileResults.Item2) {
                            errorFlags |= ParseError.Profile;
                        }
                        break;

                    case BlockTagSpartan.PreCal:
                        var preCalResults = ParsePreCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = preCalResults.Item1;
                        if (!preCalResults.Item2) {
                            errorFlags |= ParseError.PreCal;
                        }
                        break;

                    case BlockTagSpartan.PostCal:
                        var postCalResults = ParsePostCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = postCalResults.Item1;
                        if (!postCalResults.Item2) {
                            errorFlags |= ParseError.PostCal;
                        }
                        break;

                    case BlockTagSpartan.RangeData:
                        var rangeResults = ParseRange(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = rangeResults.Item1;
                        if (!rangeResults.Item2) {
                            errorFlags |= ParseError.RangeData;
                        }
                        break;

                    case BlockTagSpartan.DeviceDesc:
                        var descResults = ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = descResults.Item1;
                        if (!descResults.Item2) {
                            errorFlags |= ParseError.DeviceDesc;
                        }
                        break;

                    case BlockTagSpartan.AgencyApproval:
                        var agencyResults = ParseAgencyApproval(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        parseSuccesses = agencyResults.Item1;
                        if (!agencyResults.Item2) {
                            errorFlags |= ParseError.AgencyApproval;
                        }
                        break;

                    // Unknown tag. A header length that is positive and smaller than the whole
                    // section is trusted, so the payload plus a footer-sized gap is skipped.
                    // Otherwise the stream moves on by one byte, and the next pass tries a header
                    // one byte later. For example, a length of 40 skips 40 bytes plus the footer
                    // size, while a length of 0 advances by 1.
                    default:
                        if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length) {
                            _ = source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
                        }
                        else {
                            _ = source.Seek(1, SeekOrigin.Current);
                        }
                        break;
                }
                // A block whose header check failed is stepped over, payload and footer.
                if (source.Position == payloadStart) {
                    // Without this step the loop would decode the first payload bytes as the next
                    // block header and lose its place in the section.
                    _ = source.Seek(blockHeader.length + SpartanRecordParser.BlockFooterSize, SeekOrigin.Current);
                }
            }

            // Applies the aggregate after all per-block assignments. It includes blocks whose
            // footer CRC failed, because every handler stores those too.
            dataRec.AssignPropertiesFromStruct(_overallFile);

            // For this meter type the agency info is built from the first options bank. The Count
            // check covers a DeviceInfo block that was missing or too short to carry options; in
            // that case purchasedWithAgency stays false.
            if (record.MeterType.IsSoundExpertX21()) {
                var purchasedWithAgency = record.Options.Count > 0 && ((SpartanOption)record.Options[0]).HasFlag(SpartanOption.Agency);
                dataRec.AgencyInfo = new AgencyApprovalInfo(dataRec, purchasedWithAgency);
            }

            // Grades by the number of accepted blocks. 11 or more gives Success, or
            // SuccessWithError when any error bit is set. 4 to 10 gives ParseError, and 0 to 3
            // gives CriticalError. For example, 12 accepted blocks with one CRC failure yields
            // SuccessWithError, while 3 accepted blocks yields CriticalError whatever the flags
            // are.
            if (parseSuccesses >= ExpectedSuccesses) {
                returnValue = errorFlags == ParseError.None ? ParseResult.Success : ParseResult.SuccessWithError;
            }
            else if (parseSuccesses > 3) {
                returnValue = ParseResult.ParseError;
            }
            else {
                returnValue = ParseResult.CriticalError;
            }


            return (returnValue, errorFlags);
        }


        /// <summary>
        /// Reads a free-text device description. Unlike the other handlers, it checks the header
        /// version at index 0. The payload is decoded as UTF-8 over exactly blockHeader.length
        /// bytes, so any padding bytes inside the payload stay in the string.
        /// </summary>
        private (int successes, bool versionOk) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes,
                                                                int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            // A failed header check skips the read entirely and only records the issue. This
            // leaves the stream at the payload start, which is what lets Parse step over the
            // block.
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.DeviceDesc,
                                                                 versionIndex: 0, expectedVersion: SpartanConstants.DeviceDescVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                _ = source.Read(overallBytes, 0, blockHeader.length);
                string descValue = Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);
                // The CRC is taken over the raw payload bytes before the footer read reuses the
                // buffer. VerifyBlockFooter then compares it against the footer.
                var calculatedDescCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceDesc, calculatedDescCrc);
                if (validVersion) {
                    // The description reaches the record only when the footer check passes. The
                    // header and footer go into the aggregate either way.
                    dataRec.DeviceDesc = descValue;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.deviceDescHeader = blockHeader;
                _overallFile.deviceDescFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Reads the range block, a list of tagged entries, into typed fields on the record and
        /// into a float view kept in the aggregate. The payload is first copied out of the shared
        /// buffer, because the footer read overwrites the buffer's start.
        /// </summary>
        private (int successes, bool versionOk) ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.RangeData, versionIndex: 1, expectedVersion: SpartanConstants.RangeDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                byte[] rangeData = new byte[blockHeader.length];
                // Upper bound on the byte offset the entry loop may reach, counted as
                // RangeDataSize times four.
                var numRangeShorts = SpartanConstants.RangeDataSize * 4;
                var numBytes = numRangeShorts;
                var rangeLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                Buffer.BlockCopy(overallBytes, 0, rangeData, 0, rangeData.Length);
                var rangeCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RangeData, rangeCrc);
                if (validVersion) {
                    // The raw bytes are stored on the record before decoding, so RangeData is set
                    // even when a later entry turns out to be cut short.
                    dataRec.RangeData = rangeData;

                    // Each entry is two skipped bytes, a two-byte tag and a payload that depends
                    // on the tag. rangeIndex is a byte offset that advances past whatever was
                    // read, and an unrecognised tag consumes only its four leading bytes. Example:
                    // at offset 0 with an NFOverload tag in bytes 2-3, the float comes from bytes
                    // 4-7 and the next entry starts at byte 8.
                    for (var rangeIndex = 0; rangeIndex < numRangeShorts && rangeIndex + 4 <= rangeData.Length;) {
                        rangeIndex += 2;
                        var rangeValueIndex = BitConverter.ToUInt16(rangeData, rangeIndex);
                        rangeIndex += 2;
                        switch (rangeValueIndex) {
                            case (ushort)RangeDataIndex.RangeDataNFOverload:
                                // Each case first checks that its whole payload fits in the bytes
                                // that remain. If it does not, setting the index to the loop bound
                                // ends decoding without reading past the array.
                                if (rangeData.Length - rangeIndex < 4) {
                                    rangeIndex = numRangeShorts;
                                    break;
                                }
                                dataRec.NFOverload = BitConverter.ToSingle(rangeData, rangeIndex);
                                rangeIndex += 4;
                                break;

                            case (ushort)RangeDataIndex.RangeDataNFA:
                            // This entry holds one float per weighting.
                            if (rangeData.Length - rangeIndex < SpartanConstants.NumWeightings * 4) {
                                rangeIndex = numRangeShorts;
                                break;
                            }
                            dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; i++) {
                                dataRec.NFUnderNoiseFloor[i] = BitConverter.ToSingle(rangeData, rangeIndex);
                                rangeIndex += 4;
                            }
                            break;

                            case (ushort)RangeDataIndex.RangeDataNFRange:
                            // This entry holds two arrays of NumWeightings floats, RMS values
                            // first and then peak values, hence eight bytes per weighting.
                            if (rangeData.Length - rangeIndex < SpartanConstants.NumWeightings * 8) {
                                rangeIndex = numRangeShorts;
                                break;
                            }
                            dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; i++) {
                                dataRec.NFUnderRangeLimitsRms[i] = BitConverter.ToSingle(rangeData, rangeIndex);
                                rangeIndex += 4;
                            }
                            dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; i++) {
                                dataRec.NFUnderRangeLimitsPeak[i] = BitConverter.ToSingle(rangeData, rangeIndex);
                                rangeIndex += 4;
                            }
                            break;

                            case (ushort)RangeDataIndex.RangeDataOB:
                            // Octave values come first, then third-octave values, one float each.
                            if (rangeData.Length - rangeIndex < (SpartanConstants.Num821OctaveBins + SpartanConstants.Num821ThirdBins) * 4) {
                                rangeIndex = numRangeShorts;
                                break;
                            }
                            // All four arrays are allocated fresh, replacing any set by an earlier
                            // entry with the same tag.
                            dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            float temp1;
                            for (int i = 0; i < SpartanConstants.Num821OctaveBins; i++) {
                                temp1 = BitConverter.ToSingle(rangeData, rangeIndex);
                                // Each stored value goes unchanged into the under-range limit and,
                                // lowered by 6.94, into the noise floor. A stored 50.0 gives a
                                // limit of 50.0 and a noise floor of 43.06.
                                dataRec.NoiseFloorOctave[i] = temp1 - 6.94f;
                                dataRec.UnderRangeLimitsOctave[i] = temp1;
                                rangeIndex += 4;
                            }
                            for (int i = 0; i < SpartanConstants.Num821ThirdBins; i++) {
                                temp1 = BitConverter.ToSingle(rangeData, rangeIndex);
                                dataRec.NoiseFloorThirdOctave[i] = temp1 - 6.94f;
                                dataRec.UnderRangeLimitsThirdOctave[i] = temp1;
                                rangeIndex += 4;
                            }
                            break;
                        }
                    }
                    // Runs after every entry has been decoded, and only when the footer check
                    // passed.
                    AdjustOddballSettings(dataRec);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                // Reinterprets the raw bytes as floats for the aggregate. Integer division drops a
                // trailing partial float, so a 50-byte block gives 12 floats from its first 48
                // bytes. This runs whether or not the footer passed.
                var tempRangeData = new float[rangeData.Length / 4];
                Buffer.BlockCopy(rangeData, 0, tempRangeData, 0, tempRangeData.Length * 4);
                _overallFile.rangeDataHeader = blockHeader;
                _overallFile.rangeData = tempRangeData;
                _overallFile.rangeDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Reads the post-calibration block using the same struct as pre-calibration. It derives
        /// the deviation from the pre-calibration sensitivity already held in the aggregate, so the
        /// result depends on a PreCal block appearing earlier in the stream.
        /// </summary>
        private (int successes, bool versionOk) ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.PostCal, versionIndex: 1, expectedVersion: SpartanConstants.PrePostCalVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
                var precalLength = Marshal.SizeOf(postCal);
                var postcalLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                postCal = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);
                var postCalCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PostCal, postCalCrc);
                if (validVersion) {
                    dataRec.PostCal = postCal;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }

                // Rewrites the deviation whenever it differs from post sensitivity minus pre
                // sensitivity; with pre 10 and post 12 the deviation becomes 2. This happens after
                // the footer check, whatever its outcome, and before the value goes into the
                // aggregate.
                if (postCal.deviation != (postCal.sensitivity - _overallFile.preCalData.sensitivity)) {
                    postCal.deviation = postCal.sensitivity - _overallFile.preCalData.sensitivity;
                }
                _overallFile.postCalDataHeader = blockHeader;
                _overallFile.postCalData = postCal;
                _overallFile.postCalDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Reads the pre-calibration block. Its store into _overallFile.preCalData is what
        /// ParsePostCal later subtracts, and that store happens even when the footer CRC fails.
        /// </summary>
        private (int successes, bool versionOk) ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.PreCal, versionIndex: 1, expectedVersion: SpartanConstants.PrePostCalVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                PrePostCalSpartan_v2_t preCal = new PrePostCalSpartan_v2_t();
                var precalLength = Marshal.SizeOf(preCal);
                var precalLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                preCal = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);
                var precalCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PreCal, precalCrc);
                if (validVersion) {
                    dataRec.PreCal = preCal;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.preCalDataHeader = blockHeader;
                _overallFile.preCalData = preCal;
                _overallFile.preCalDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Reads up to ProfileGraphPoints floats into a fixed-size array. The number read is the
        /// smaller of that constant and the payload length divided by four, and unfilled points
        /// stay zero. For example, a 12-byte payload fills three points.
        /// </summary>
        private (int successes, bool versionOk) ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.Profile, versionIndex: 1, expectedVersion: SpartanConstants.ProfileDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                float[] profileData = new float[SpartanConstants.ProfileGraphPoints];
                var floatLength = SpartanConstants.ProfileGraphPoints * 4;
                var profileLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                var numProfilePoints = blockHeader.length / 4;
                for (int profileIndex = 0;
                     profileIndex < SpartanConstants.ProfileGraphPoints && profileIndex < numProfilePoints;
                     profileIndex++) {
                    profileData[profileIndex] = BitConverter.ToSingle(overallBytes, profileIndex * 4);
                }
                // The CRC covers the whole payload, including any bytes beyond the points that
                // were decoded.
                var profileCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Profile, profileCrc);
                if (validVersion) {
                    // ProfileData on the record is set only after the footer check passes; the
                    // aggregate receives the same array either way.
                    dataRec.ProfileData = profileData;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.profileDataHeader = blockHeader;
                _overallFile.profileData = profileData;
                _overallFile.profileDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Maps the daily-noise payload onto DailyNoise_t and, once the footer CRC matches, sets it
        /// on the record.
        /// </summary>
        private (int successes, bool versionOk) ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.DailyData, versionIndex: 1, expectedVersion: SpartanConstants.DailyDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                DailyNoise_t dailyNoise = new DailyNoise_t();
                var dailyNoiseLength = Marshal.SizeOf(dailyNoise);
                var dailyNoiseLengthCurrent = blockHeader.length;
                // The whole payload is read whatever the struct size is. This keeps the stream
                // aligned on the footer even when the block is longer or shorter than
                // DailyNoise_t.
                _ = source.Read(overallBytes, 0, blockHeader.length);
                dailyNoise = LDConvert.ByteArrayToStruct<DailyNoise_t>(overallBytes);
                var dailyNoiseCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DailyData, dailyNoiseCrc);
                if (validVersion) {
                    dataRec.DailyNoise = dailyNoise;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.dailyDataHeader = blockHeader;
                _overallFile.dailyData = dailyNoise;
                _overallFile.dailyDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Reads the Ln statistics configuration. The record receives it wrapped in an
        /// LnStatConfig, while the aggregate keeps the raw struct.
        /// </summary>
        private (int successes, bool versionOk) ParseLnConfigData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.LnConfigData, versionIndex: 1, expectedVersion: SpartanConstants.LnConfigVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                LnStatConfig_t lnConfigData = new LnStatConfig_t();
                var configLength = Marshal.SizeOf(lnConfigData);
                var configLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                lnConfigData = LDConvert.ByteArrayToStruct<LnStatConfig_t>(overallBytes);
                var lnConfigCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.LnConfigData, lnConfigCrc);
                if (validVersion) {
                    dataRec.LnStatConfig = new LnStatConfig(lnConfigData);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.lnConfigHeader = blockHeader;
                _overallFile.lnConfig = lnConfigData;
                _overallFile.lnConfigFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Maps the Ln data payload onto LnDataSpartan_t. The header check accepts LnDataVersion or
        /// any newer version at index 1.
        /// </summary>
        private (int successes, bool versionOk) ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.LnData, versionIndex: 1, expectedVersion: SpartanConstants.LnDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                LnDataSpartan_t lnData = new LnDataSpartan_t();
                var lnDataLength = Marshal.SizeOf(lnData);
                var lnDataLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                lnData = LDConvert.ByteArrayToStruct<LnDataSpartan_t>(overallBytes);
                var lnDataCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.LnData, lnDataCrc);
                if (validVersion) {
                    dataRec.LnData = lnData;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.lnDataHeader = blockHeader;
                _overallFile.lnData = lnData;
                _overallFile.lnDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Follows the shared handler shape: check the header, read the payload, CRC it, read and
        /// check the footer, then publish to the record on success and store in the aggregate
        /// either way.
        /// </summary>
        private (int successes, bool versionOk) ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.ExcdData, versionIndex: 1, expectedVersion: SpartanConstants.ExcdDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                ExcdDataSpartan_t excdData = new ExcdDataSpartan_t();
                var excdDataLength = Marshal.SizeOf(excdData);
                var excdDataLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                excdData = LDConvert.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes);
                var excdDataCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.ExcdData, excdDataCrc);
                if (validVersion) {
                    dataRec.ExcdData = excdData;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.excdDataHeader = blockHeader;
                _overallFile.excdData = excdData;
                _overallFile.excdDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Maps the payload onto ObaData48Bins_t. The record receives it only after the footer CRC
        /// matches the payload.
        /// </summary>
        private (int successes, bool versionOk) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.Oba, versionIndex: 1, expectedVersion: SpartanConstants.ObaDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                ObaData48Bins_t obaData = new ObaData48Bins_t();
                var obaDataLength = Marshal.SizeOf(obaData);
                var obaDataLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                obaData = LDConvert.ByteArrayToStruct<ObaData48Bins_t>(overallBytes);
                var obaCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Oba, obaCrc);
                if (validVersion) {
                    dataRec.ObaData = obaData;
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.obaDataHeader = blockHeader;
                _overallFile.obaData = obaData;
                _overallFile.obaDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Copies the overall measurement values onto the record through AssignPropertiesFromStruct
        /// when the footer passes. The struct is also kept in the aggregate that Parse applies
        /// after the loop.
        /// </summary>
        private (int successes, bool versionOk) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.OverallData, versionIndex: 1, expectedVersion: SpartanConstants.OverallDataVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                OverallDataSpartan_t overallData = new OverallDataSpartan_t();
                var overallDataLength = Marshal.SizeOf(overallData);
                var overallDataLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                overallData = LDConvert.ByteArrayToStruct<OverallDataSpartan_t>(overallBytes);
                var overallDataCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.OverallData, overallDataCrc);
                if (validVersion) {
                    dataRec.AssignPropertiesFromStruct(overallData);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.overallDataHeader = blockHeader;
                _overallFile.overallData = overallData;
                _overallFile.overallDataFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Accepts MeasSettingsVersion3 or newer at version index 1. An older measurement settings
        /// block fails the header check and is stepped over by Parse.
        /// </summary>
        private (int successes, bool versionOk) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.MeasSettings, versionIndex: 1, expectedVersion: SpartanConstants.MeasSettingsVersion3,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                MeasSettingsSpartan_t measSettings = new MeasSettingsSpartan_t();
                var measSettingsLength = Marshal.SizeOf(measSettings);
                var measSettingsLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                measSettings = LDConvert.ByteArrayToStruct<MeasSettingsSpartan_t>(overallBytes);
                var measSettingsCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.MeasSettings, measSettingsCrc);
                if (validVersion) {
                    dataRec.AssignPropertiesFromStruct(measSettings);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.measurementSettingsHeader = blockHeader;
                _overallFile.measurementSettings = measSettings;
                _overallFile.measurementSettingsFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }


        /// <summary>
        /// The CRC variable here carries the measurement-settings name, but it covers this block's
        /// own payload.
        /// </summary>
        private (int successes, bool versionOk) ParseCustomReportSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.CustomReportSettings, versionIndex: 1, expectedVersion: SpartanConstants.CustomReportSettingsVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                CustomReportSettingsSpartan_t customReportSettings = new CustomReportSettingsSpartan_t();
                var customReportSettingsLength = Marshal.SizeOf(customReportSettings);
                var customReportSettingsLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                customReportSettings = LDConvert.ByteArrayToStruct<CustomReportSettingsSpartan_t>(overallBytes);
                var measSettingsCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.CustomReportSettings, measSettingsCrc);
                if (validVersion) {
                    dataRec.CustomReportSettings = customReportSettings;
                    // Percentiles are set only when the record reports Ln enabled, and only after
                    // this block's settings have been stored on it.
                    if (dataRec.IsLnEnabled()) {
                        dataRec.SetLnPercentiles();
                    }
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.customReportSettingsHeader = blockHeader;
                _overallFile.customReportSettings = customReportSettings;
                _overallFile.customReportSettingsFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Unlike most handlers, the header must match SystemSettingsVersion3 exactly. Both older
        /// and newer system settings blocks are rejected and stepped over by Parse.
        /// </summary>
        private (int successes, bool versionOk) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.SysSettings, versionIndex: 1, expectedVersion: SpartanConstants.SystemSettingsVersion3,
                                                                 verifyType: VerCompare.Equal);
            if (validVersion) {
                SysSettingsSpartan_t sysSettings = new SysSettingsSpartan_t();
                var sysSettingsLength = Marshal.SizeOf(sysSettings);
                var sysSettingsLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                sysSettings = LDConvert.ByteArrayToStruct<SysSettingsSpartan_t>(overallBytes);
                var sysSettingsCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.SysSettings, sysSettingsCrc);
                if (validVersion) {
                    dataRec.AssignPropertiesFromStruct(sysSettings);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.systemSettingsHeader = blockHeader;
                _overallFile.systemSettings = sysSettings;
                _overallFile.systemSettingsFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }

        /// <summary>
        /// Also requires an exact header version match. Besides the struct fields, it fills the
        /// record's options banks, which Parse later reads for the agency decision.
        /// </summary>
        private (int successes, bool versionOk) ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes,
                                                                int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.DeviceInfo, versionIndex: 1,
                                                                 expectedVersion: SpartanConstants.DeviceInfoVersion1,
                                                                 verifyType: VerCompare.Equal);
            if (validVersion) {
                DeviceInfoSpartan_t deviceInfo = new DeviceInfoSpartan_t();
                var deviceInfoLength = Marshal.SizeOf(deviceInfo);
                var deviceInfoLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                deviceInfo = LDConvert.ByteArrayToStruct<DeviceInfoSpartan_t>(overallBytes);
                var deviceInfoCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceInfo, deviceInfoCrc);
                if (validVersion) {
                    // Options are marked invalid until the payload is shown to reach the Options
                    // field.
                    dataRec.IsOptionsValid = false;
                    var optionsOffset = Marshal.OffsetOf<DeviceInfoSpartan_t>("Options").ToInt32();
                    // A payload that ends at or before the Options offset is too short to carry
                    // options, so no banks are copied and the flag stays false. Options.Add
                    // appends, so a second DeviceInfo block would add another NumOptionsBanks
                    // entries after the first set.
                    if (blockHeader.length > optionsOffset) {
                        for (var i = 0; i < SpartanConstants.NumOptionsBanks; i++) {
                            dataRec.Options.Add(deviceInfo.Options[i]);
                        }
                        dataRec.IsOptionsValid = true;
                        // The first bank is taken as the purchased options.
                        dataRec.PurOptions = dataRec.Options[0];
                    }
                    dataRec.AssignPropertiesFromStruct(deviceInfo);
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.deviceInfoHeader = blockHeader;
                _overallFile.deviceInfo = deviceInfo;
                _overallFile.deviceInfoFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }
        /// <summary>
        /// Maps the payload onto PTBInfo_t. Once the footer passes, it assigns the struct to the
        /// record and then calls SetPreampName, which therefore sees the newly assigned values.
        /// </summary>
        private (int successes, bool versionOk) ParseAgencyApproval(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader) {
            bool versionOk = false;
            var (validVersion, errorMessage) = VerifyBlockHeader(dataRec, blockHeader, blockTag: BlockTagSpartan.AgencyApproval, versionIndex: 1, expectedVersion: SpartanConstants.AgencyApprovalParserVersion,
                                                                 verifyType: VerCompare.GreaterThanOrEqual);
            if (validVersion) {
                PTBInfo_t ptbData = new PTBInfo_t();
                var ptbDataLength = Marshal.SizeOf(ptbData);
                var ptbDataLengthCurrent = blockHeader.length;
                _ = source.Read(overallBytes, 0, blockHeader.length);
                ptbData = LDConvert.ByteArrayToStruct<PTBInfo_t>(overallBytes);
                var ptbDataCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                // read in the next block
                _ = source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                (validVersion, errorMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.AgencyApproval, ptbDataCrc);
                if (validVersion) {
                    dataRec.AssignPropertiesFromStruct(ptbData);
                    dataRec.SetPreampName();
                    parseSuccesses++;
                    versionOk = true;
                }
                else {
                    dataRec.Issues.Add(errorMessage);
                }
                _overallFile.agencyApprovalHeader = blockHeader;
                _overallFile.agencyApprovalData = ptbData;
                _overallFile.agencyApprovalFooter = blockFooter;
            }
            else {
                dataRec.Issues.Add(errorMessage);
            }
            return (parseSuccesses, versionOk);
        }
    }
}

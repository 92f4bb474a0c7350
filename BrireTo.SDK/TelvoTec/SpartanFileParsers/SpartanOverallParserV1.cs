/*
 * Reads the overall section of a Spartan data file from a stream into a SpartanRecord and reports
 * how well that went. Parse seeks to the manifest entry's offset, reads a file header, then walks
 * tagged blocks until the entry's length is used up. Each known tag goes to a helper that checks
 * the block header, reads the body and footer, compares a CRC and copies values onto the record.
 * All helpers share one byte buffer sized to the manifest entry and the _overallFile field, and
 * their success counts and error flags decide the returned result.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// The attributes pair this parser with the TimeHist1 block version and the Overall file
    /// section.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV1 : SpartanOverallParserBase
    {
        #region Instance Variables

        /// <summary>
        /// Collects the file header plus the raw header, body and footer of each block as the
        /// helpers read them; it is rebuilt at the start of every Parse call.
        /// </summary>
        protected OverallDataFileSpartanV1_t _overallFile;

        private const int ExpectedSuccesses = 4;

        #endregion Instance Variables

        #region Public Interface

        /// <summary>
        /// Returns (NoResult, None) when the record is not a SpartanRecord or the entry length is
        /// zero; otherwise the loop only ends once the stream sits at or past the entry's end.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var parseResult = ParseResult.NoResult;
            var overallParseError = ParseError.None;

            if (record is SpartanRecord dataRec && manifestEntry.length > 0)
            {
                // The position is set absolutely, so earlier reads on the stream do not matter,
                // and Parse does not restore it afterwards.
                source.Position = manifestEntry.startOffset;

                // record the end of this record's data block
                long endPosition = source.Position + manifestEntry.length;

                // This one buffer is reused for every header, body and footer in the section, so
                // each struct must be converted before the next read overwrites offset 0.
                var overallBytes = new byte[manifestEntry.length];
                var parseSuccesses = 0;

                // The buffer has just been allocated and nothing has been read into it yet, so
                // this only gives _overallFile a starting value before the header and block fields
                // are filled in.
                _overallFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV1_t>(overallBytes, 0);
                // The file header is read straight from startOffset, before the block loop, so the
                // first block header is expected directly after it; endPosition already includes
                // these bytes.
                _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                DeviceInfoSpartan_t deviceInfo = new()
                {
                    SerialNumber = "0000000",
                    Model = "Spartan 730",
                    FWVersion = "0.001"
                };

                dataRec.IsOptionsValid = false; // force initialization of OptionsValid during AssignPropertiesFromStruct
                dataRec.AssignPropertiesFromStruct(deviceInfo); // device info and options already parsed, so
                                                                // this will provide OptionsValid values

                while (source.Position < endPosition)
                {
                    // Each pass begins by reading one block header at the current position; the
                    // helpers then consume the body and footer that follow it.
                    source.Read(overallBytes, 0, SpartanRecordParser.BlockHeaderSize);
                    var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);

                    switch (GetBlockTagFromStartTag(blockHeader.starttag))
                    {
                        case BlockTagSpartan.SystemSettings:
                            {
                                // The helpers take the count by value and return the updated
                                // count, so storing item1 back is what makes the count grow.
                                var (item1, item2) = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader); parseSuccesses = item1;
                                if (!item2)
                                {
                                    // Flags are combined with OR, so several failing blocks are
                                    // all reported, and a flag set by one copy of a block stays
                                    // set even if a later duplicate parses.
                                    overallParseError |= ParseError.SystemSettings;
                                }
                                break;
                            }
                        case BlockTagSpartan.MeasSettings:
                            {
                                var (item1, item2) = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader); parseSuccesses = item1;
                                if (!item2)
                                {
                                    overallParseError |= ParseError.MeasSettings;
                                }
                                break;
                            }
                        case BlockTagSpartan.Overall:
                            {
                                var (item1, item2) = ParseOverallData(source, dataRec, overallBytes, parseSuccesses, blockHeader); parseSuccesses = item1;
                                if (!item2)
                                {
                                    overallParseError |= ParseError.Overall;
                                }
                                break;
                            }
                        case BlockTagSpartan.OBA:
                            {
                                var (item1, item2) = ParseOba(source, dataRec, overallBytes, parseSuccesses, blockHeader); parseSuccesses = item1;
                                if (!item2)
                                {
                                    overallParseError |= ParseError.OBA;
                                }
                                break;
                            }
                        default:
                            // For example, with a manifest length of 500 and an unknown block of
                            // length 40, the stream skips 40 bytes plus the footer; a length of
                            // zero or of 500 or more falls through to the one-byte step.
                            if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
                            {
                                source.Seek(blockHeader.length + SpartanRecordParser.BlockFooterSize, SeekOrigin.Current);
                            }
                            else
                            {
                                // This moves one byte past the position reached after reading the
                                // header, so the loop always makes progress towards endPosition
                                // even when the length field cannot be used.
                                source.Seek(1, SeekOrigin.Current);
                            }
                            break;
                    }
                }

                // The name comes from the file header read before the loop; no block helper
                // changes fileHeader.
                dataRec.DataFileName = _overallFile.fileHeader.name;

                // The threshold is 4 and is reached only when all four known blocks parse, so a
                // duplicate block that parses twice can also count toward it. The branch that
                // follows tests "> 0", so a count of one to three gives ParseError and only a
                // count of zero gives CriticalError.
                if (parseSuccesses >= ExpectedSuccesses)
                {
                    // For example, if Overall appears twice and parses both times while
                    // MeasSettings and OBA parse and SystemSettings fails, the count is 4 but the
                    // SystemSettings flag is set, giving PartialSuccess.
                    parseResult = overallParseError == ParseError.None ? ParseResult.FullSuccess : ParseResult.PartialSuccess;
                }
                else if (parseSuccesses > 0)
                {
                    parseResult = ParseResult.ParseError;
                }
                else
                {
                    parseResult = ParseResult.CriticalError;
                }
            }

            return (parseResult, overallParseError);
        }

        #endregion Public Interface

        #region Private methods

        /// <summary>
        /// Returns the updated success count and whether this block parsed. A failed header check
        /// adds an issue and reads nothing past the header, so the loop's next header read starts
        /// there.
        /// </summary>
        private (int pSuccess, bool parseSuccess) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            var parseSuccess = false;
            (var valid, var issue) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.SystemSettings, 1, SpartanConstants.SystemSettingsVersion2, VerCompare.Same);
            
            if (valid)
            {
                SysSettingsSpartanNoAdmin_t readSettings = new();
                var readSettingsSize = System.Runtime.InteropServices.Marshal.SizeOf(readSettings);

                var length = blockHeader.length;
                // A failed size check returns without reading the body or footer and without
                // adding an issue, leaving the stream right after the header.
                if (!IsBlockWithinBuffer(overallBytes, length, readSettingsSize))
                {
                    return (parseSuccesses, parseSuccess);
                }
                source.Read(overallBytes, 0, blockHeader.length);
                readSettings = LDConvert.ByteArrayToStruct<SysSettingsSpartanNoAdmin_t>(overallBytes, 0);

                // The CRC must be computed here, because the footer read that follows reuses the
                // buffer from offset 0 and overwrites the start of the body.
                var calcBlockCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

                (valid, issue) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.SystemSettings, calcBlockCrc);
                if (valid)
                {
                    // The record is only updated when the footer check passes; a failed check adds
                    // the issue instead.
                    dataRec.AssignPropertiesFromStruct((SysSettingsSpartan_t)readSettings);
                    ++parseSuccesses;
                    parseSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(issue);
                }
                // The raw header, body and footer are kept in _overallFile whether or not the
                // footer check passed.
                _overallFile.systemSettingsHeader = blockHeader;
                _overallFile.systemSettings = readSettings;
                _overallFile.systemSettingsFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(issue);
            }

            return (parseSuccesses, parseSuccess);
        }

        /// <summary>
        /// Follows the same read, CRC and footer order as ParseSysSettings, but stores the settings
        /// in dataRec.MeasSettings instead of assigning them directly.
        /// </summary>
        private (int pSuccess, bool parseSuccess) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            var parseSuccess = false;
            (var valid, var issue) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1, 
                SpartanConstants.MeasSettingsVersion1, VerCompare.Same);

            if (valid)
            {
                MeasSettingsSpartanV1_t readSettings = new();
                var readSettingsSize = System.Runtime.InteropServices.Marshal.SizeOf(readSettings);
                var length = blockHeader.length;
                if (!IsBlockWithinBuffer(overallBytes, length, readSettingsSize))
                {
                    return (parseSuccesses, parseSuccess);
                }
                source.Read(overallBytes, 0, blockHeader.length);
                readSettings = LDConvert.ByteArrayToStruct<MeasSettingsSpartanV1_t>(overallBytes, 0);

                var calcBlockCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

                (valid, issue) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.MeasSettings, calcBlockCrc);
                if (valid)
                {
                    dataRec.MeasSettings = (MeasSettingsSpartan_t)readSettings;
                    ++parseSuccesses;
                    parseSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(issue);
                }
                
                // These calls run whether or not the footer check passed; after a failed check
                // they work on whatever MeasSettings the record already held.
                AdjustOddballSettings(dataRec);

                ApplyCorrectOshaStandards(dataRec);

                // The adjustments above change dataRec.MeasSettings, and this assignment copies
                // the result onto the record's properties, so it has to come after them.
                dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);

                _overallFile.measurementSettingsHeader = blockHeader;
                _overallFile.measurementSettings = readSettings;
                _overallFile.measurementSettingsFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(issue);
            }

            return (parseSuccesses, parseSuccess);
        }

        /// <summary>
        /// The same header, body, CRC and footer steps as the other helpers, for the overall data
        /// block; the record is only updated when the footer check passes.
        /// </summary>
        private (int pSuccess, bool parseSuccess) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            var parseSuccess = false;
            (var valid, var issue) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Overall, 1, 
                SpartanConstants.OverallDataVersionV1, VerCompare.Same);
            
            if (valid)
            {
                OverallDataSpartanv1_t readSettings = new();
                var readSettingsSize = System.Runtime.InteropServices.Marshal.SizeOf(readSettings);
                
                var length = blockHeader.length;
                if (!IsBlockWithinBuffer(overallBytes, length, readSettingsSize))
                {
                    return (parseSuccesses, parseSuccess);
                }
                source.Read(overallBytes, 0, blockHeader.length);
                readSettings = LDConvert.ByteArrayToStruct<OverallDataSpartanv1_t>(overallBytes, 0);
               
                var calcBlockCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

                (valid, issue) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Overall, calcBlockCrc);
                if (valid)
                {
                    dataRec.AssignPropertiesFromStruct((OverallDataSpartan_t)readSettings);
                    ++parseSuccesses;
                    parseSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(issue);
                }
                _overallFile.overallDataHeader = blockHeader;
                _overallFile.overallData = readSettings;
                _overallFile.overallDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(issue);
            }

            return (parseSuccesses, parseSuccess);
        }

        /// <summary>
        /// Unlike the other helpers, ObaData is assigned to the record even when the footer check
        /// fails; only the success count and flag depend on that check.
        /// </summary>
        private (int pSuccess, bool parseSuccess) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            var parseSuccess = false;
            (var valid, var issue) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.OBA, 1, SpartanConstants.ObaDataVersion1, VerCompare.Same);
            if (valid)
            {
                ObaDataSpartan_t readObaData = new();
                var readObaDataSize = System.Runtime.InteropServices.Marshal.SizeOf(readObaData);

                var length = blockHeader.length;
                if (!IsBlockWithinBuffer(overallBytes, length, readObaDataSize))
                {
                    return (parseSuccesses, parseSuccess);
                }
                source.Read(overallBytes, 0, blockHeader.length);
                readObaData = LDConvert.ByteArrayToStruct<ObaDataSpartan_t>(overallBytes, 0);
                var calCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                var footer = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

                (valid, issue) = VerifyBlockFooter(dataRec, footer, BlockTagSpartan.OBA, calCrc);
                if (valid)
                {
                    ++parseSuccesses;
                    parseSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(issue);
                }
                ObaData48Bins_t obaData48Bins = new();
                // The new array has NumObaAllBins slots, and only the first NumOba are copied in,
                // so the loop assumes NumOba is no larger than NumObaAllBins and that
                // readObaData.oba holds at least NumOba entries. Any slots past NumOba keep their
                // default values.
                obaData48Bins.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                for (var indx = 0; indx < SpartanConstants.NumOba; ++indx)
                {
                    obaData48Bins.oba[indx] = readObaData.oba[indx];
                }
                dataRec.ObaData = obaData48Bins;

                _overallFile.obaDataHeader = blockHeader;
                _overallFile.obaData = readObaData;
                _overallFile.obaDataFooter = footer;
            }
            else
            {
                dataRec.Issues.Add(issue);
            }

            return (parseSuccesses, parseSuccess);
        }

        /// <summary>
        /// The checks let the later reads and struct conversions at offset 0 stay inside the shared
        /// buffer. For example, with a 500-byte buffer a block length of 600 or -1 fails. The block
        /// length and the struct size are each compared with the buffer, not with each other.
        /// </summary>
        private static bool IsBlockWithinBuffer(byte[] buffer, int blockLength, int structSize)
        {
            return blockLength >= 0
                && blockLength <= buffer.Length
                && structSize <= buffer.Length
                && SpartanRecordParser.BlockFooterSize <= buffer.Length;
        }

        #endregion  Private methods

    }
}

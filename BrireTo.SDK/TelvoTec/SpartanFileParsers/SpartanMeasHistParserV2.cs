using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// SpartanMeasHistParserV2
    /// a measurement history parser that will parse the v2 measurement history blocks
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist2)]
    [FileSection(Section = SpartanFileBlock.MeasHist)]
    public class SpartanMeasHistParserV2 : SpartanRecordParser
    {
        /// <summary>
        /// Parse the measurement history block of the OM7 file
        /// </summary>
        /// <param name="source">Input stream to read from for parsing</param>
        /// <param name="manifestEntry">Data about size and location of data section header in the input stream</param>
        /// <param name="record">The data object to fill with measurement history intervals</param>
        /// <returns>Returns the parse result and the parse error flags.</returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Stays NoResult when the record is not a SpartanRecord, the section is empty, or the
            // file header tag does not match; none of these set an error flag.
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = ParseError.None;

            // Carried across all blocks, so the final result depends on the last block checked.
            bool isVerified = false;
            int badMeasAnyCount = 0;

            SpartanRecord newSpartanRec = record as SpartanRecord;

            if (newSpartanRec != null && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // Absolute stream offset where the section ends. For example, startOffset 1000 and
                // length 200 give 1200.
                long endOfMeasHist = manifestEntry.startOffset + manifestEntry.length;             
                FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                int measHistTag = 730000018;
                int measHistFooterTag = -729999982;

                if (fileHeader.tag == measHistTag)
                {
                    // An existing list is kept, so intervals from this section are appended to it.
                    if (newSpartanRec.Intervals == null)
                    {
                        newSpartanRec.Intervals = new List<SpartanInterval>();
                    }

                    while (source.Position < endOfMeasHist)
                    {
                        // This one is conditionally read, so we need know how many bytes have been consumed
                        var (_, length, blockHeader) = StreamExtensions.ReadStructWithSizes<BlockHeaderSpartan_t>(source);

                        // At the end of the MeasHist data, we will find one last "Meas" block header.
                        // length can't read past the footer, and this block header doesn't have a length or footer, so id 0 length.
                        if (length == 0) break;

                        MeasHistSpartanV2_t measRec = new MeasHistSpartanV2_t();
                        measRec.measRecordHeader = blockHeader;

                        (isVerified, _) = VerifyBlockHeader(newSpartanRec, blockHeader, BlockTagSpartan.MeasHistData, 1, SpartanConstants.MeasHistVersionV2, VerCompare.Same);

                        if (isVerified)
                        {
                            // The header length counts the bytes after the header, because
                            // Position is already past it here.
                            var endOfMeasHistRecord = source.Position + measRec.measRecordHeader.length;

                            // We have our measRec verified and ready to rock, now add data as it exists
                            while (source.Position < Math.Min(endOfMeasHistRecord, endOfMeasHist))
                            {
                                // This one is conditionally read, so we need know how many bytes have been consumed
                                var (_, nBytes, subBlockHeader) = StreamExtensions.ReadStructWithSizes<BlockHeaderSpartan_t>(source);

                                // Again, no blocks left to read...
                                if (nBytes == 0) break;

                                blockHeader = subBlockHeader;

                                // Switch on the next block header tag ---------------------------------------------------
                                switch (blockHeader.starttag - 730000000)
                                {
                                    // MeasAnyData
                                    case 19:
                                        {
                                            measRec.measAnyDataHeader = blockHeader;

                                            // Read our new data item
                                            measRec.measAnyData = source.ReadStruct<MeasAnyDataSpartan_t>();
                                            (isVerified, measRec) = ParseMeasHistAnyData(source, newSpartanRec, measRec);

                                            break;
                                        }
                                }// End of 'switch (blockHeader.starttag - 730000000)' ------------------------

                                // Every failed sub-block is counted, and any count forces
                                // ParseError at the end.
                                if (!isVerified)
                                {
                                    badMeasAnyCount++;
                                    parseError |= ParseError.MeasAnyData;
                                }
                            }// End of 'while (source.Position < Math.Min(endOfMeasHistRecord, endOfMeasHist))' ------------

                            // The record footer is read whether or not the sub-blocks verified.
                            measRec.measRecordFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // If the entire measHist block has been processed correctly add it to the list
                            if (isVerified && measRec.measRecordFooter.endtag == measHistFooterTag)
                            {
                                var interval = new SpartanInterval();
                                interval.AssignPropertiesFromStruct(newSpartanRec, (MeasHistSpartan_t)measRec);
                                newSpartanRec.Intervals.Add(interval);
                            }
                        }
                        else
                        {
                            // The MeasHist block data for this specific interval has a block error
                            parseError |= ParseError.MeasAnyData;
                        }
                    } // End of 'while (source.Position < endOfMeasHist)'

                    // Any bad sub-block gives ParseError. Otherwise the last verification decides,
                    // so a section with no verified blocks reports BadFileHeader.
                    result = badMeasAnyCount > 0 ? ParseResult.ParseError : isVerified ? ParseResult.Success : ParseResult.BadFileHeader;
                }
            }

            return (result, parseError);
            
        }
        #region MeasAnyData ------------------------------------------------------------------------------------------ 
        /// <summary>
        /// The caller must take the returned measRec, because the footer is assigned on this copy.
        /// </summary>
        private (bool, MeasHistSpartanV2_t) ParseMeasHistAnyData(Stream fs, SpartanRecord rec, MeasHistSpartanV2_t measRec)
        {
            var (result, message) = VerifyBlockHeader(measRec.measAnyDataHeader, rec, BlockTagSpartan.MeasHistAnyData);

            if (result)
            {
                byte[] data = LDConvert.StructToByteArray(measRec.measAnyData);
                // The CRC covers the first header-declared length bytes of the serialized data
                // struct.
                var crc16 = Crc.Crc16(0, data, 0, (int)measRec.measAnyDataHeader.length);

                // The footer is read only after a good header; on a bad header the stream stays
                // just past the data struct.
                measRec.measAnyDataFooter = fs.ReadStruct<BlockFooterSpartan_t>();

                // The sub-block passes only if both the CRC and the end tag match.
                result = crc16 == measRec.measAnyDataFooter.crc && measRec.measAnyDataFooter.endtag == -729999981;
            }
            else
            {
                // Only header failures are written to Issues; CRC or end tag mismatches show only
                // through the return value.
                rec.Issues.Add(message);
            }

            return (result, measRec);
        }
        #endregion ------------------------------------------------------------------------------------------ MeasAnyData    
    }
}

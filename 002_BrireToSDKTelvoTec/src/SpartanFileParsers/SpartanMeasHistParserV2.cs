/*
 * Parses a version 2 measurement history section, adding a SpartanInterval for each interval whose
 * header, MEAS_OPT component and footer verify. Parse walks the intervals until the section end or
 * a zero-length read and builds a fresh MeasHistSpartanV2_t for each one. ParseMeasHistAnyData
 * checks the component already read into that struct and returns the struct with its footer filled
 * in. Only SpartanRecord instances are handled; any other record gets NoResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.V2)]
    [FileSection(Section = SpartanFileBlock.MeasHist)]
    public class SpartanMeasHistParserV2 : SpartanRecordParser
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult parseResult = ParseResult.NoResult;
            ParseError parseError = ParseError.None;
            // isVerified carries the outcome of the latest check across both loops and decides the
            // final result when no component error was counted.
            bool isVerified = false;
            string message = String.Empty;
            // Counts only component failures; a rejected interval header sets parseError but
            // leaves this count alone.
            int errorCount = 0;

            // An empty manifest entry, or a record that is not a SpartanRecord, returns NoResult
            // with no error flag.
            if (record is SpartanRecord rec && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                long measEnd = manifestEntry.startOffset + manifestEntry.length;

                var fileInfoHeaderSpartan = source.ReadStruct<FileInfoHeaderSpartan_t>();

                // These are fixed tag values: the section header must match the first, and each
                // interval footer's endtag must match the second.
                var sectionStartTag = 730000018;
                var sectionEndTag = -729999982;

                if (fileInfoHeaderSpartan.tag == sectionStartTag)
                {
                    // The list is created on demand so the Add below always has a list to add to.
                    if (rec.Intervals == null)
                    {
                        rec.Intervals = new System.Collections.Generic.List<SpartanInterval>();
                    }

                    while (source.Position < measEnd)
                    {
                        var (size, length, blockHeader) = source.ReadStructWithSizes<BlockHeaderSpartan_t>();

                        // A zero length reported by ReadStructWithSizes ends the walk before the
                        // header is used.
                        if (length == 0)
                        {
                            break;
                        }

                        MeasHistSpartanV2_t measRec = new MeasHistSpartanV2_t();
                        measRec.measRecordHeader = blockHeader;

                        (isVerified, message) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.MEASHIST_INTERVAL,
                            minLength: 1, maxVersion: SpartanConstants.MeasHistVersionV2, comparator: VerCompare.LessThanEqual);

                        if (isVerified)
                        {
                            // The end of the interval payload, measured from the position just
                            // after its header.
                            var nextBlockOffset = source.Position + measRec.measRecordHeader.length;

                            while (source.Position < Math.Min(nextBlockOffset, measEnd))
                            {
                                var (size2, length2, blockHeader2) = source.ReadStructWithSizes<BlockHeaderSpartan_t>();

                                if (length2 == 0)
                                {
                                    break;
                                }

                                // The start tag minus a fixed base is compared with the MEAS_OPT
                                // value; for any other tag only the header is consumed, and
                                // isVerified keeps its previous value.
                                if ((int)(blockHeader2.starttag - 730000000) == (int)BlockTagSpartan.MEAS_OPT)
                                {
                                    measRec.measAnyDataHeader = blockHeader2;
                                    measRec.measAnyData = source.ReadStruct<MeasAnyDataSpartan_t>();

                                    (isVerified, measRec) = ParseMeasHistAnyData(source, rec, measRec);
                                }
                                
                                // Example: if a MEAS_OPT check fails and an unknown tag follows in
                                // the same interval, isVerified stays false and errorCount rises
                                // twice.
                                if (!isVerified)
                                {
                                    errorCount++;
                                    parseError |= ParseError.MeasHistMeasAnyDataParseError;
                                }
                            }
                            
                            // The interval footer is read straight after the last component, with
                            // no seek to nextBlockOffset.
                            measRec.measRecordFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // An interval is stored only when the latest check passed and the
                            // footer endtag matches.
                            if (isVerified && measRec.measRecordFooter.endtag == sectionEndTag)
                            {
                                SpartanInterval interval = new SpartanInterval();

                                interval.AssignPropertiesFromStruct(rec, (MeasHistSpartan_t)measRec);
                                rec.Intervals.Add(interval);
                            }

                            
                        }
                        else
                        {
                            // A rejected interval header only sets the flag; the next pass reads
                            // on from just after that header.
                            parseError |= ParseError.MeasHistMeasAnyDataParseError;
                        }
                    }


                    // Example: with no component errors and a failed final check the result is
                    // Fail; an empty section also gives Fail, because isVerified starts false.
                    parseResult = errorCount > 0 ? ParseResult.BlockFail
                                     : isVerified ? ParseResult.Pass
                                     : ParseResult.Fail;
                }
            }

            // signal which blocks were or were not found
            return (parseResult, parseError);
        }

        (bool IsVerified, MeasHistSpartanV2_t MeasHist) ParseMeasHistAnyData(Stream source, SpartanRecord rec, MeasHistSpartanV2_t measRec)
        {
            // This overload takes the header first; on failure the message is added and false is
            // returned without reading a footer.
            var (isVerified, message) = VerifyBlockHeader(measRec.measAnyDataHeader, rec, BlockTagSpartan.MEAS_OPT);

            if (isVerified)
            {
                // The CRC runs over the struct serialized back to bytes, limited to the header's
                // length, not over the raw bytes from the stream.
                var measBytes = measRec.measAnyData.StructToByteArray();

                var computedCrc = Crc.Crc16(0, measBytes, 0, measRec.measAnyDataHeader.length);

                measRec.measAnyDataFooter = source.ReadStruct<BlockFooterSpartan_t>();

                // Both the footer CRC and a fixed endtag value must match; a mismatch returns
                // false without adding an issue.
                isVerified = computedCrc == measRec.measAnyDataFooter.crc &&
                             measRec.measAnyDataFooter.endtag == -729999981;
            }
            else
            {
                rec.Issues.Add(message);
            }

            return (isVerified, measRec);
        }
    }
}

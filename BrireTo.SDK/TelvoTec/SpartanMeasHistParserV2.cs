/*
 * Parses the measurement-history section of a TimeHist2 Spartan file into SpartanInterval entries
 * on the record. Parse seeks to the manifest entry's byte range and checks the file info tag. It
 * then walks the outer history blocks and reads the sub-blocks inside each one, passing any-data
 * sub-blocks to ParseMeasHistAnyData for a CRC and footer check. An interval is appended only when
 * those checks pass and the record footer's end tag matches. Failed sub-blocks are counted, and
 * that count decides the overall result.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
namespace BrireTo.SDK.TelvoTec {
  /// <summary>
  /// The attributes tie this parser to the TimeHist2 block version and the MeasHist file section.
  /// </summary>
  [FileVersion(Version = SpartanFileBlockVersion.TimeHist2), FileSection(Section = SpartanFileBlock.MeasHist), ComVisible(true)]
  public class SpartanMeasHistParserV2 : SpartanRecordParser {
    /// <summary>
    /// Returns NoResult with no error flags, and adds no intervals, when the record is not a
    /// SpartanRecord, the manifest length is zero or less, or the file info tag does not match.
    /// </summary>
    public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
        ManifestEntrySpartan_t manifestEntry, ISpartanRecord record) {
      var parseResult = ParseResult.NoResult;
      var parseError = ParseError.None;
      var result = false;
      int intervalsWithAnyError = 0;

      if (record is SpartanRecord rec) {
        if (manifestEntry.length > 0) {
          source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
          long endOffset = manifestEntry.startOffset + manifestEntry.length;

          var header = source.ReadStruct<FileInfoHeaderSpartan_t>();
          // The file info header must carry this start tag, and the record footer is checked
          // against its negation.
          int datFileVersion = 730000000 + 18;
          int endTag = -(730000000 + 18);
          if (header.tag == datFileVersion) {
            // Intervals already on the record are kept, and new ones are appended.
            if (rec.Intervals == null)
              rec.Intervals = new List<SpartanInterval>();
            // we know this is a hist version 2
            while (source.Position < endOffset) {
              var (_, measHistBlockBytesRead, measRecordHeader) = source.ReadStructWithSizes<BlockHeaderSpartan_t>();
              // A read that returns zero bytes means the stream has run out, so the block walk
              // ends early.
              if (measHistBlockBytesRead == 0)
                break;
              var measRec = new MeasHistSpartanV2_t();
              measRec.measRecordHeader = measRecordHeader;
              // The outer block must carry the MeasHistData tag and the V2 version. When this
              // check fails, only the MeasAnyData flag is set, and the next header is read from
              // the current position.
              result = VerifyBlockHeader(rec, measRecordHeader, BlockTagSpartan.MeasHistData, 1, SpartanConstants.MeasHistVersionV2);
              if (result) {
                var endOfRecord = source.Position + measRec.measRecordHeader.length;
                // Sub-blocks are bounded by both the record length and the manifest block end. For
                // example, position 200 and length 500 give endOfRecord 700, but with endOffset
                // 600 the loop stops at 600.
                while (source.Position < Math.Min(endOfRecord, endOffset)) {
                  var streamPosition = source.Position;
                  var (_, anyDataBytesRead, anyDataHeader) = source.ReadStructWithSizes<BlockHeaderSpartan_t>();
                  if (anyDataBytesRead == 0)
                    break;
                  // Only sub-blocks whose start tag is 19 above the same base used for the file
                  // tag are parsed as any-data.
                  if ((anyDataHeader.starttag - 730000000) == 19) {
                    measRec.measAnyDataHeader = anyDataHeader;
                    measRec.measAnyData = source.ReadStruct<MeasAnyDataSpartan_t>();
                    (result, measRec) = ParseMeasHistAnyData(source, rec, measRec);
                  }
                  if (!result) {
                    // Each failed sub-block adds one, so several failures inside one record are
                    // each counted.
                    intervalsWithAnyError++;
                    parseError |= ParseError.MeasAnyData;
                  }
                }

                // The footer is read where the inner loop stopped, so it must directly follow the
                // last sub-block.
                measRec.measRecordFooter = source.ReadStruct<BlockFooterSpartan_t>();
                if (result && measRec.measRecordFooter.endtag == endTag) {
                  var interval = new SpartanInterval();
                  interval.AssignPropertiesFromStruct(rec, measRec);
                  rec.Intervals.Add(interval);
                }
              } else {
                parseError |= ParseError.MeasAnyData;
              }
            }
            // Any sub-block failure gives IndividualItemErrors. Otherwise Success requires no
            // error flags, so an outer header failure on its own yields CriticalError.
            if (intervalsWithAnyError > 0)
              parseResult = ParseResult.IndividualItemErrors;
            else
              parseResult = parseError == ParseError.None ? ParseResult.Success : ParseResult.CriticalError;
          }
        }
      }
      return (parseResult, parseError);
    }

    /// <summary>
    /// Checks the any-data header, then computes a CRC16 seeded with 0 over the serialized any-data
    /// struct, using the length from the header. It then reads the footer that follows in the
    /// stream. Both the CRC and the end tag, which is the negated any-data start tag, must match.
    /// If the header check fails, no footer is read and false is returned. The updated measRec is
    /// returned so the caller can reassign it.
    /// </summary>
    private (bool, MeasHistSpartanV2_t) ParseMeasHistAnyData(Stream source, SpartanRecord rec, MeasHistSpartanV2_t measRec) {
      bool result = false;
      var endTag = -(730000000 + 19);
      if (VerifyBlockHeader(measRec.measAnyDataHeader, rec, BlockTagSpartan.MeasHistAnyData)) {
        // verify any data CRC
        var anyDataBuffer = LDConvert.StructToByteArray(measRec.measAnyData);
        ushort computedCrc = Crc.Crc16(0, anyDataBuffer, 0, measRec.measAnyDataHeader.length);
        measRec.measAnyDataFooter = source.ReadStruct<BlockFooterSpartan_t>();
        result = computedCrc == measRec.measAnyDataFooter.crc &&
                 measRec.measAnyDataFooter.endtag == endTag;
      }
      return (result, measRec);
    }
  }
}

/*
 * Parses the overall section of a TimeHist1 file into a SpartanRecord. Parse seeks to the manifest
 * entry and checks that the block is at least the struct size and fits inside the stream. It reads
 * the block into a buffer and maps it onto OverallDataFileSpartanV1_t. It then checks four
 * sections in order: system settings, measurement settings, overall data and OBA data. Each
 * section's header, footer and raw bytes go to ValidateBlock, while a lazy byte sequence is
 * advanced past each one. Device fields get fixed values instead of being read from the buffer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.TelvoTec {
  [FileVersion(Version = SpartanFileBlockVersion.TimeHist1), FileSection(Section = SpartanFileBlock.Overall), ComVisible(true)]
  public class SpartanOverallParserV1 : SpartanRecordParser {
    /// <summary>
    /// Returns NoResult only when the record is not a SpartanRecord. Every other path returns
    /// Success or CriticalError, with parseError flags naming the sections that failed.
    /// </summary>
    public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
        ManifestEntrySpartan_t manifestEntry, ISpartanRecord record) {
      var result = ParseResult.NoResult;
      var parseError = ParseError.None;
      if (record is SpartanRecord rec) {
        // go to beginning of block
        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
        long blockLength = (long)manifestEntry.length;
        int structSize = Marshal.SizeOf<OverallDataFileSpartanV1_t>();
        // Rejects a block shorter than the struct or one that runs past the end of the stream. For
        // example, startOffset 100, stream length 1000 and length 950 fails, because 950 is
        // greater than 900.
        if (blockLength < structSize || blockLength > source.Length - (long)manifestEntry.startOffset)
          return (ParseResult.CriticalError, parseError);
        byte[] buffer = new byte[blockLength];
        int totalRead = 0;
        // Stream.Read may return fewer bytes than requested, so reads repeat until the buffer is
        // full or a read returns 0.
        while (totalRead < buffer.Length) {
          int count = source.Read(buffer, totalRead, buffer.Length - totalRead);
          if (count == 0)
            break;
          totalRead += count;
        }
        // A short read is accepted as long as at least the struct size arrived; the unread tail of
        // the buffer stays zero.
        if (totalRead < structSize)
          return (ParseResult.CriticalError, parseError);
        // Despite its name, this counts sections that pass validation, and Success needs all four.
        int extraneousUnparsedParts = 0;
        var overallDataFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV1_t>(buffer, 0);

        rec.DataFileName = overallDataFile.fileHeader.name;
        rec.DeviceInfo = new DeviceInfoSpartan_t();
        // Model, serial number and firmware version are fixed strings here, and MeterType is
        // derived from the fixed model.
        rec.Model = "Spartan 730";
        rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
        rec.SerialNumber = "0000000";
        rec.FwVersion = "0.001";
        // Skips the file header and one block header so the first Take starts at the system
        // settings bytes. The sequence is lazy, so each later Skip is stacked on top of this one.
        var remainingBytes = buffer
          .Skip(Marshal.SizeOf(overallDataFile.fileHeader) + Marshal.SizeOf<BlockHeaderSpartan_t>());
        // system settings START
        if (ValidateBlock(overallDataFile.systemSettingsHeader, overallDataFile.systemSettingsFooter,
          remainingBytes.Take(Marshal.SizeOf(overallDataFile.systemSettings)), BlockTagSpartan.SystemSettings, 2)) {
          // A section is stored on the record only when it validates. A failed section leaves its
          // property unchanged and sets its error flag, and the later sections are still checked.
          rec.SysSettings = overallDataFile.systemSettings;
          extraneousUnparsedParts++;
        } else {
          parseError |= ParseError.SystemSettings;
        }
        // Advances by GetIncrement's result for the section just checked, and the next Take begins
        // from there.
        remainingBytes = remainingBytes.Skip(GetIncrement(overallDataFile.systemSettings));

        // system settings END
        // measurement settings START
        if (ValidateBlock(overallDataFile.measurementSettingsHeader, overallDataFile.measurementSettingsFooter,
            remainingBytes.Take(Marshal.SizeOf(overallDataFile.measurementSettings)), BlockTagSpartan.MeasSettings, 1)) {
          rec.MeasSettings = overallDataFile.measurementSettings;
          extraneousUnparsedParts++;
        } else {
          parseError |= ParseError.MeasSettings;
        }
        remainingBytes = remainingBytes.Skip(GetIncrement(overallDataFile.measurementSettings));
        // measurement settings END
        // overall data START
        if (ValidateBlock(overallDataFile.overallDataHeader, overallDataFile.overallDataFooter,
          remainingBytes.Take(Marshal.SizeOf(overallDataFile.overallData)), BlockTagSpartan.Overall, 1)) {
          rec.OverallData = overallDataFile.overallData;
          extraneousUnparsedParts++;
        } else {
          parseError |= ParseError.Overall;
        }
        remainingBytes = remainingBytes.Skip(GetIncrement(overallDataFile.overallData));
        // overall data END
        // OBA data START
        if (ValidateBlock(overallDataFile.obaDataHeader, overallDataFile.obaDataFooter,
          remainingBytes.Take(Marshal.SizeOf(overallDataFile.obaData)), BlockTagSpartan.OBA, 1)) {
          // Copies NumOba entries into an array sized NumObaAllBins; entries past NumOba keep
          // their default values.
          var obaData = new ObaData48Bins_t() {
            oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
          };
          for (int i = 0; i < SpartanConstants.NumOba; i++) {
            obaData.oba[i] = overallDataFile.obaData.oba[i];
          }
          rec.ObaData = obaData;
          extraneousUnparsedParts++;
        } else {
          parseError |= ParseError.OBA;
        }
        // OBA data END
        if (extraneousUnparsedParts == 4)
          result = ParseResult.Success;
        else
          result = ParseResult.CriticalError;
      }
      return (result, parseError);
    }
  }
}

/*
 * Parses the overall section of a TimeHist2 file into a SpartanRecord, adding a device info block
 * ahead of the four sections the TimeHist1 parser handles. After the same bounds check and
 * buffered read, the buffer is mapped onto OverallDataFileSpartanV2_t. Five sections are then
 * checked in order: device info, system settings, measurement settings, overall data and OBA data.
 * Each check compares the start and end tags, the version and a positive header length from the
 * mapped struct. It then computes a CRC16 over that section's payload in the raw buffer, located
 * by the running offset bytesSkipped.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
namespace BrireTo.SDK.TelvoTec {
  [FileVersion(Version = SpartanFileBlockVersion.TimeHist2), FileSection(Section = SpartanFileBlock.Overall), ComVisible(true)]
  public class SpartanOverallParserV2 : SpartanRecordParser {
    /// <summary>
    /// Returns NoResult only when the record is not a SpartanRecord. Otherwise it returns Success
    /// when all five sections pass, and CriticalError with one flag per failed section when any
    /// fail.
    /// </summary>
    public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
        ManifestEntrySpartan_t manifestEntry, ISpartanRecord record) {
      var result = ParseResult.NoResult;
      var parseError = ParseError.None;
      if (record is SpartanRecord rec) {
        // go to beginning of block
        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
        long blockLength = (long)manifestEntry.length;
        int structSize = Marshal.SizeOf<OverallDataFileSpartanV2_t>();
        // The block must hold the whole struct and end inside the stream, for example startOffset
        // 100 in a 1000-byte stream allows at most 900 bytes.
        if (blockLength < structSize || blockLength > source.Length - (long)manifestEntry.startOffset)
          return (ParseResult.CriticalError, parseError);
        byte[] buffer = new byte[blockLength];
        int totalRead = 0;
        // Loops because a single Read may return fewer bytes than asked for; a return of 0 means
        // the end of the stream.
        while (totalRead < buffer.Length) {
          int count = source.Read(buffer, totalRead, buffer.Length - totalRead);
          if (count == 0)
            break;
          totalRead += count;
        }
        // When fewer bytes than the struct size arrived, the parse stops with CriticalError
        // instead of mapping a partly filled buffer.
        if (totalRead < structSize)
          return (ParseResult.CriticalError, parseError);
        // Counts sections that pass both the tag and CRC checks, and Success needs five.
        int extraneousUnparsedParts = 0;
        var overallDataFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV2_t>(buffer, 0);

        //we know this is version 2
        rec.DataFileName = overallDataFile.fileHeader.name;
        // bytesSkipped is the buffer offset of the current section's payload. The file header plus
        // the device info header puts it at the first device info byte.
        var bytesSkipped = Marshal.SizeOf(overallDataFile.fileHeader) + Marshal.SizeOf(overallDataFile.deviceInfoHeader);
        // A section is checked only when its start tag is the base plus the section number, its
        // end tag is the negation of that, the version matches and the header length is positive.
        // For device info the number is 12 and the version is 1.
        if (overallDataFile.deviceInfoHeader.starttag == (730000000 + 12) && overallDataFile.deviceInfoFooter.endtag == -(730000000 + 12) &&
          overallDataFile.deviceInfoHeader.ver == 1 && overallDataFile.deviceInfoHeader.length > 0) {
          // The CRC, seeded with 0, covers exactly the payload struct's marshalled size starting
          // at bytesSkipped, not the length stored in the header.
          ushort computedCrc = Crc.Crc16(0, buffer, bytesSkipped, Marshal.SizeOf(overallDataFile.deviceInfo));
          if (computedCrc == overallDataFile.deviceInfoFooter.crc) {
            rec.DeviceInfo = overallDataFile.deviceInfo;
            // Trim removes NUL characters from both ends of the fixed-size char arrays, so unused
            // array slots do not reach the strings.
            rec.Model = new string(overallDataFile.deviceInfo.Model.value).Trim('\0');
            rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
            rec.SerialNumber = new string(overallDataFile.deviceInfo.SerialNumber.value).Trim('\0');
            rec.FwVersion = new string(overallDataFile.deviceInfo.FWVersion.value).Trim('\0');
            extraneousUnparsedParts++;
          } else {
            parseError |= ParseError.DeviceInfo;
          }
        } else {
          parseError |= ParseError.DeviceInfo;
        }
        // skip over bytes
        bytesSkipped += Marshal.SizeOf(overallDataFile.deviceInfo) + Marshal.SizeOf(overallDataFile.deviceInfoFooter) +
          Marshal.SizeOf(overallDataFile.systemSettingsHeader);
        // System settings use section number 1 and require version 2.
        if (overallDataFile.systemSettingsHeader.starttag == (730000000 + 1) && overallDataFile.systemSettingsFooter.endtag == -(730000000 + 1) &&
       overallDataFile.systemSettingsHeader.ver == 2 && overallDataFile.systemSettingsHeader.length > 0) {
          ushort computedCrc = Crc.Crc16(0, buffer, bytesSkipped, Marshal.SizeOf(overallDataFile.systemSettings));
          if (computedCrc == overallDataFile.systemSettingsFooter.crc) {
            rec.SysSettings = overallDataFile.systemSettings;
            extraneousUnparsedParts++;
          } else {
            parseError |= ParseError.SystemSettings;
          }
        } else {
          parseError |= ParseError.SystemSettings;
        }
        // skip over bytes
        bytesSkipped += Marshal.SizeOf(overallDataFile.systemSettings) + Marshal.SizeOf(overallDataFile.systemSettingsFooter) +
          Marshal.SizeOf(overallDataFile.measurementSettingsHeader);
        // Measurement settings use section number 2 and version 1.
        if (overallDataFile.measurementSettingsHeader.starttag == (730000000 + 2) && overallDataFile.measurementSettingsFooter.endtag == -(730000000 + 2) &&
       overallDataFile.measurementSettingsHeader.ver == 1 && overallDataFile.measurementSettingsHeader.length > 0) {
          ushort computedCrc = Crc.Crc16(0, buffer, bytesSkipped, Marshal.SizeOf(overallDataFile.measurementSettings));
          if (computedCrc == overallDataFile.measurementSettingsFooter.crc) {
            rec.MeasSettings = overallDataFile.measurementSettings;
            extraneousUnparsedParts++;
          } else {
            parseError |= ParseError.MeasSettings;
          }
        } else {
          parseError |= ParseError.MeasSettings;
        }
        // skip over bytes
        bytesSkipped += Marshal.SizeOf(overallDataFile.measurementSettings) + Marshal.SizeOf(overallDataFile.measurementSettingsFooter) +
          Marshal.SizeOf(overallDataFile.overallDataHeader);
        // Overall data uses section number 4 and version 1.
        if (overallDataFile.overallDataHeader.starttag == (730000000 + 4) && overallDataFile.overallDataFooter.endtag == -(730000000 + 4) &&
          overallDataFile.overallDataHeader.ver == 1 && overallDataFile.overallDataHeader.length > 0) {
          ushort computedCrc = Crc.Crc16(0, buffer, bytesSkipped, Marshal.SizeOf(overallDataFile.overallData));
          if (computedCrc == overallDataFile.overallDataFooter.crc) {
            rec.OverallData = overallDataFile.overallData;
            extraneousUnparsedParts++;
          } else {
            parseError |= ParseError.Overall;
          }
        } else {
          parseError |= ParseError.Overall;
        }
        // skip over bytes
        bytesSkipped += Marshal.SizeOf(overallDataFile.overallData) + Marshal.SizeOf(overallDataFile.overallDataFooter) +
          Marshal.SizeOf(overallDataFile.obaDataHeader);
        // OBA data uses section number 6 and version 1.
        if (overallDataFile.obaDataHeader.starttag == (730000000 + 6) && overallDataFile.obaDataFooter.endtag == -(730000000 + 6) &&
     overallDataFile.obaDataHeader.ver == 1 && overallDataFile.obaDataHeader.length > 0) {
          ushort computedCrc = Crc.Crc16(0, buffer, bytesSkipped, Marshal.SizeOf(overallDataFile.obaData));
          if (computedCrc == overallDataFile.obaDataFooter.crc) {
            // Only the first NumOba entries are copied into the NumObaAllBins-sized array; the
            // rest keep their default values.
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
        } else {
          parseError |= ParseError.OBA;
        }

        // Any failed section gives CriticalError, although the sections that passed stay stored on
        // the record.
        if (extraneousUnparsedParts == 5)
          result = ParseResult.Success;
        else
          result = ParseResult.CriticalError;

      }
      return (result, parseError);
    }
  }
}

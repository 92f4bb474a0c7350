/*
 * Reads Spartan meter files that a manifest divides into sections. The static constructor scans
 * this assembly for ISpartanRecordParser types that carry FileVersion attributes and registers one
 * lazily built instance per section under each declared version. Translate walks the manifest's
 * section fields and hands each selected, non-empty entry to TranslateSection, which seeks to the
 * entry, recognizes its tag and picks a parser by version. Once any data is parsed, Translate
 * adjusts criterion levels, loads or creates the meta record, fills in a missing post-calibration,
 * turns marker lines in the note into markers and writes the meta record back to the stream.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDStrings;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.UnmanagedUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Resources = BrireTo.SDK.LDStrings.Properties.Resources;

namespace BrireTo.SDK.TelvoTec
{
  [ComVisible(true)]
  public partial class SpartanRecordParser : ISpartanRecordParser
  {
    /// <summary>
    /// Section to (version to parser) registry, filled only by the static constructor; versions
    /// declared on one parser type share a single Lazy, so they also share the one instance it
    /// creates.
    /// </summary>
    private static Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Lazy<ISpartanRecordParser>>> s_parsers;
    public static int FileHeaderSize { get; set; }
    public static int BlockHeaderSize { get; set; }
    public static int BlockFooterSize { get; set; }

    static SpartanRecordParser()
    {
      s_parsers = new Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Lazy<ISpartanRecordParser>>>();

      Type parserType = typeof(ISpartanRecordParser);
      // The filter also matches the interface itself and any type without FileVersion attributes;
      // those are skipped by the Any() check below.
      foreach (Type t in typeof(SpartanRecordParser).Assembly.GetTypes().Where(t => parserType.IsAssignableFrom(t)))
      {
        IEnumerable<FileVersionAttribute> fileVersions = t.GetCustomAttributes<FileVersionAttribute>();
        FileSectionAttribute fileSection = t.GetCustomAttribute<FileSectionAttribute>();

        if (fileVersions != null && fileVersions.Any())
        {
          if (!s_parsers.ContainsKey(fileSection.Section))
          {
            s_parsers.Add(fileSection.Section, new Dictionary<SpartanFileBlockVersion, Lazy<ISpartanRecordParser>>());
          }

          if (s_parsers.TryGetValue(fileSection.Section, out var versions))
          {
            // When the type has no public parameterless constructor this is null, and the Lazy's
            // Value will then be null.
            var constructor = t.GetConstructor(System.Type.EmptyTypes);
            Lazy<ISpartanRecordParser> inst = new Lazy<ISpartanRecordParser>(() =>
            {
              return constructor?.Invoke(null) as ISpartanRecordParser;
            });
            foreach (FileVersionAttribute version in fileVersions)
            {
              // Dictionary.Add throws if two parser types declare the same version for one
              // section, which fails type initialization.
              versions.Add(version.Version, inst);
            }
          }
        }
      }
      if (FileHeaderSize == 0)
      {
        // Sizes come from the marshaled struct layouts; the public setters can replace them after
        // initialization.
        FileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>();
        BlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>();
        BlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>();
      }
    }

    /// <summary>
    /// Verifies the <paramref name="header"/> is ok. Calls <see cref="VerifyBlockHeader(ISpartanRecord, BlockHeaderSpartan_t, BlockTagSpartan, int, int, VerCompare)"/> with
    /// parameters ( <paramref name="rec"/>, <paramref name="header"/>, <paramref name="tag"/>, 1, 0, and <seealso cref="VerCompare.GreaterOrEqual"/> ).
    /// </summary>
    /// <param name="header">The header to verify</param>
    /// <param name="tag">The tag we expect the header to be</param>
    /// <param name="rec">An optional <seealso cref="ISpartanRecord"/> to add warning/error messages to if verification fails</param>
    /// <returns>true if the header is ok, false otherwise</returns>
    public virtual bool VerifyBlockHeader(BlockHeaderSpartan_t header, ISpartanRecord rec, BlockTagSpartan tag)
    {
      return VerifyBlockHeader(rec, header, tag, 1, 0, VerCompare.GreaterOrEqual);
    }

    public virtual bool VerifyBlockHeader(ISpartanRecord rec, BlockHeaderSpartan_t header, BlockTagSpartan tag, int minLen = 1, int ver = 1, VerCompare compare = VerCompare.GreaterOrEqual)
    {
      string msg;
      // Each of the three checks is evaluated independently so that every failing one adds its own
      // note below.
      bool tagOk = (header.starttag == GetBlockStartTag(tag));
      bool lenOk = (header.length >= minLen);
      bool verOk;
      switch (compare)
      {
        case VerCompare.Greater:
          verOk = (header.ver > ver);
          break;
        case VerCompare.Less:
          verOk = (header.ver < ver);
          break;
        case VerCompare.Same:
          verOk = (header.ver == ver);
          break;
        case VerCompare.GreaterOrEqual:
          verOk = (header.ver >= ver);
          break;
        case VerCompare.LessOrEqual:
          verOk = (header.ver <= ver);
          break;
        // An unrecognized comparison value falls back to the GreaterOrEqual rule.
        default:
          verOk = (header.ver >= ver);
          break;
      }

      bool retVal = (tagOk && lenOk && verOk);
      if (!retVal && rec != null)
      {
        // The notes list is created only when a note must actually be written.
        if (rec.Notes == null)
        {
          rec.Notes = new List<string>();
        }

        if (!tagOk)
        {
          msg = string.Format(Resources.GIDS_ERROR_BAD_HEADER, tag.GetLocalizedDisplayString(), GetBlockTagFromStartTag(header.starttag).GetLocalizedDisplayString());
          rec.Notes.Add(msg);
        }
        if (!lenOk)
        {
          msg = string.Format(Resources.GIDS_ERROR_BAD_LENGTH, tag.GetLocalizedDisplayString());
          rec.Notes.Add(msg);
        }
        if (!verOk)
        {
          // For example, ver 3 with GreaterOrEqual and header.ver 2 fails, and the note shows the
          // expected 3 and the found 2.
          msg = string.Format(Resources.GIDS_ERROR_BAD_VERSION, ver, header.ver);
          rec.Notes.Add(msg);
        }
      }

      return retVal;
    }

    public virtual bool VerifyBlockFooter(ISpartanRecord rec, BlockFooterSpartan_t footer, BlockTagSpartan tag, uint crc)
    {
      // The CRC is computed by the caller and only compared here.
      bool crcOk = (footer.crc == crc);
      bool footerOk = (footer.endtag == GetBlockEndTag(tag));

      bool retVal = (crcOk && footerOk);

      if (!(crcOk && footerOk) && rec != null)
      {
        if (rec.Notes == null)
        {
          rec.Notes = new List<string>();
        }

        if (!crcOk)
        {
          string msg = string.Format(Resources.GIDS_ERROR_BAD_CRC, crc, footer.crc);
          rec.Notes.Add(msg);
        }

        if (!footerOk)
        {
          string msg = string.Format(Resources.GIDS_ERROR_BAD_FOOTER, tag.GetLocalizedDisplayString(), GetBlockTagFromEndTag(footer.endtag).GetLocalizedDisplayString());
          rec.Notes.Add(msg);
        }
      }

      return retVal;
    }

    public virtual int GetBlockStartTag(BlockTagSpartan tag)
    {
      if (!Enum.IsDefined(typeof(BlockTagSpartan), tag))
      {
        // An undefined tag yields -1 rather than an offset value.
        return -1;
      }
      // Start and end tags are the enum value shifted up and down by the same constant; for an
      // enum value of 5 this gives 730000005 and -729999995.
      return (int)tag + 730000000;
    }

    public virtual int GetBlockEndTag(BlockTagSpartan tag)
    {
      if (!Enum.IsDefined(typeof(BlockTagSpartan), tag))
      {
        return -1;
      }
      return (int)tag - 730000000;
    }

    public virtual BlockTagSpartan GetBlockTagFromStartTag(int tag)
    {
      // Reverses GetBlockStartTag; a value that maps to no defined tag becomes Invalid.
      int retVal = tag - 730000000;
      if (!Enum.IsDefined(typeof(BlockTagSpartan), retVal))
      {
        return BlockTagSpartan.Invalid;
      }
      return (BlockTagSpartan)retVal;
    }

    public virtual BlockTagSpartan GetBlockTagFromEndTag(int tag)
    {
      // Reverses GetBlockEndTag, with the same Invalid result for unknown values.
      int retVal = tag + 730000000;
      if (!Enum.IsDefined(typeof(BlockTagSpartan), retVal))
      {
        return BlockTagSpartan.Invalid;
      }
      return (BlockTagSpartan)retVal;
    }

    public string GetUniqueFileId(ILDRecord record)
    {
      return GetUniqueFileId(record.MeterType, record.SerialNumber, record.StartTimeSeconds, record.SequenceId);
    }

    public string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId)
    {
      // A new helper instance is created for every call.
      AgencyApprovalsUtil aapUtil = new AgencyApprovalsUtil();
      return aapUtil.GetUniqueFileId(type, serial, timeStamp, sequenceId);
    }

    public BlockTagSpartan ManifestTagToBlockTag(SpartanFileBlock manifestTag)
    {
      // Sections without a case here, including Overall, map to the Overall block tag.
      BlockTagSpartan retVal = BlockTagSpartan.Overall;
      switch (manifestTag)
      {
        case SpartanFileBlock.SessionLog:
          retVal = BlockTagSpartan.SessionLog;
          break;

        case SpartanFileBlock.Note:
          retVal = BlockTagSpartan.Notes;
          break;

        case SpartanFileBlock.TimeHistory:
          retVal = BlockTagSpartan.TimeHist;
          break;

        case SpartanFileBlock.SoundRecords:
          retVal = BlockTagSpartan.SoundRecords;
          break;

        case SpartanFileBlock.MeasHist:
          retVal = BlockTagSpartan.MeasHistData;
          break;
      }

      return retVal;
    }

    public string ManifestTagToBlockName(SpartanFileBlock manifestTag)
    {
      // Sections without a case here give an empty name.
      string retVal = string.Empty;
      switch (manifestTag)
      {
        case SpartanFileBlock.SessionLog:
          retVal = "SLOG";
          break;

        case SpartanFileBlock.Note:
          retVal = "NOTE";
          break;

        case SpartanFileBlock.TimeHistory:
          retVal = "TIMEHIST";
          break;

        case SpartanFileBlock.SoundRecords:
          retVal = "SREC";
          break;

        case SpartanFileBlock.MeasHist:
          retVal = "Meas";
          break;
      }

      return retVal;
    }

    public (ParseResult Result, ParseError Errors) Translate(Stream source, ISpartanRecord record, ManifestBlockSpartan_t manifest, SpartanFileBlock blockSelection)
    {
      string model;
      // Start position for the next section; it becomes the last successfully parsed entry's
      // offset and is passed on as offset + 1.
      int offset = 0;
      ParseResult ret = ParseResult.NoResult;
      ParseError errors = ParseError.None;
      bool hasOverallData = false;

      if (record is SpartanRecord rec)
      {
        // Only manifest fields marked with FileSectionAttribute are treated as sections, and they
        // are visited in reflection field order.
        foreach ((var attribute, var field) in manifest.GetType().GetFields().Select(field => (attribute: field.GetCustomAttribute<FileSectionAttribute>(), field)).Where(t => t.attribute != null))
        {
          if (blockSelection.HasFlag(attribute.Section))
          {
            if (s_parsers.TryGetValue(attribute.Section, out Dictionary<SpartanFileBlockVersion, Lazy<ISpartanRecordParser>> sectionParsers))
            {
              object value = field.GetValue(manifest);
              if (value is ManifestEntrySpartan_t me)
              {
                // A zero-length manifest entry means the section is absent and is skipped without
                // affecting the result.
                if (me.length > 0)
                {
                  (ParseResult result, ParseError parseErrors) = TranslateSection(offset + 1, source, rec, (attribute, field), sectionParsers, ref me);
                  errors |= parseErrors;

                  if (result == ParseResult.Success)
                  {
                    offset = me.startOffset;
                  }

                  // Keeps the highest ParseResult by enum value across all sections.
                  if (result > ret)
                  {
                    ret = result;
                  }

                  // Partial Overall data still counts, so post-processing runs even when the
                  // combined result is something else.
                  if (attribute.Section == SpartanFileBlock.Overall && (result == ParseResult.Success || result == ParseResult.ParseError))
                  {
                    hasOverallData = true;
                  }
                }
              }
            }
            else
            {
              // A selected section with no registered parser marks the whole translation as a
              // parse error.
              ret = ParseResult.ParseError;
              rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
            }
          }
        }

        if (((ret == ParseResult.Success || ret == ParseResult.ParseError) || hasOverallData))
        {
          rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);

          // Fix for post cal date of all zero and/or cal level greater than CriterionLevel (OSHA/HC)
          MeasSettingsSpartan_t retVal = rec.MeasSettings;
          // Each dosimeter configured as OSHA/HC has its criterion level forced to the fixed
          // constant; the settings are edited in a local and then assigned back through the
          // property.
          if (retVal.Dos1ConfigSelect == (int)DosConfigSelect.OSHAHC) { retVal.Dos1CriterionLevel = SpartanConstants.OshaHcCriterionLevel; }
          if (retVal.Dos2ConfigSelect == (int)DosConfigSelect.OSHAHC) { retVal.Dos2CriterionLevel = SpartanConstants.OshaHcCriterionLevel; }
          if (retVal.Dos3ConfigSelect == (int)DosConfigSelect.OSHAHC) { retVal.Dos3CriterionLevel = SpartanConstants.OshaHcCriterionLevel; }
          if (retVal.Dos4ConfigSelect == (int)DosConfigSelect.OSHAHC) { retVal.Dos4CriterionLevel = SpartanConstants.OshaHcCriterionLevel; }
          rec.MeasSettings = retVal;

          //Create and initialize a metarecord to update the unique file Id and attempt to load it from the file
          SpartanMetaRecord newMetaRecord = new SpartanMetaRecord();
          // A null return means the stream held no meta record, so the fresh instance is used
          // instead and the record is flagged accordingly.
          SpartanMetaRecord mr = newMetaRecord.ReadFromStream(source);
          bool fileHadMetaRecord = mr != null;
          rec.SetFileHadMetaRecordProp(fileHadMetaRecord);
          mr = mr ?? newMetaRecord;
          mr.FileName = rec.FilePath;
          // The unique id is recomputed on every load and copied into both the meta record and the
          // record.
          mr.UniqueFileId = GetUniqueFileId(rec);
          rec.UniqueFileId = mr.UniqueFileId;
          // A post-calibration date of 0 means the file holds none, so one is taken from the meta
          // record or else from the calibration history.
          if (rec.PostCal.date == 0)
          {
            if (mr?.PostCal?.CalibrationDate > 0)
            {
              PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t()
              {
                date = mr.PostCal.CalibrationDate,
                cal_level = mr.PostCal.CalibrationLevel,
                sensitivity = -1 * (float)(20 * Math.Log10(mr.PostCal.CalibrationScale)),
                deviation = mr.PostCal.Deviation,
              };
              rec.PostCal = postCal;
            }
            else
            {
              try
              {
                model = rec.Model?.ToString() ?? string.Empty;
                // Matches on serial number, model text and a calibration date later than the
                // overall stop time, and takes the last match in history order.
                var postCal = CalHistoryAccessor.CalHistory.Where(d => d.SerialNumber == rec.SerialNumber &&
                                                                        d.MeterModel == model &&
                                                                        d.CalibrationDate > rec.OverallData.stopTime).LastOrDefault();
                if (postCal != null)
                {
                  PrePostCalSpartan_v2_t norPostCal = new PrePostCalSpartan_v2_t()
                  {
                    date = postCal.CalibrationDate,
                    cal_level = postCal.CalibrationLevel,
                    sensitivity = -1 * (float)(20 * Math.Log10(postCal.CalibrationScale)),
                    deviation = postCal.Deviation,
                  };
                  rec.PostCal = norPostCal;
                  mr.PostCal = postCal;
                }
              }
              catch (Exception ex)
              {
                // The formatted exception text is discarded, so a failing history lookup leaves
                // the post-calibration unset and parsing carries on.
                ex.ToFullExceptionString();
              }
            }
          }

          rec.MetaRec = mr;

          // Runs after MetaRec is assigned, because marker extraction adds to
          // rec.MetaRec.MarkersBlock.
          ExtractNotesAndMarkers(rec);

          // Writes the updated meta record back into the same source stream.
          rec.MetaRec.WriteToStream(source);

          if (ret != ParseResult.Success)
          {
            // We couldn't completely parse.  Set result type appropriately.
            ret = ParseResult.ParseError;
          }
        }
      }

      return (ret, errors);
    }

    public (ParseResult result, ParseError parseErrors) TranslateSection(int start, Stream source, ISpartanRecord record, (FileSectionAttribute attribute, FieldInfo field) section, Dictionary<SpartanFileBlockVersion, Lazy<ISpartanRecordParser>> sectionParsers, ref ManifestEntrySpartan_t manifestEntry)
    {
      ParseResult ret = ParseResult.NoResult;
      ParseError errors = ParseError.None;
      if (record is SpartanRecord rec)
      {
        // Repeats until a result is set; a NoResult from a parser is turned into ParseError, so
        // the loop cannot end on NoResult from that path.
        while (ret == ParseResult.NoResult)
        {
          if (manifestEntry.startOffset >= 0 && manifestEntry.startOffset < source.Length)
          {
            bool found = false;
            SpartanFileBlockVersion ver = SpartanFileBlockVersion.Unknown;
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // One buffer big enough for either header is read and decoded both ways, because a
            // section may begin with a file info header or a block header.
            byte[] buf = new byte[Math.Max(FileHeaderSize, BlockHeaderSize)];
            source.Read(buf, 0, buf.Length);
            FileInfoHeaderSpartan_t fileInfo = LDConvert.ByteArrayToStruct<FileInfoHeaderSpartan_t>(buf);
            BlockHeaderSpartan_t header = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(buf);

            BlockTagSpartan sectionTag = ManifestTagToBlockTag(section.attribute.Section);

            // The file info header interpretation is tested first; the block header is tried only
            // if that does not match.
            if (sectionTag == GetBlockTagFromStartTag(fileInfo.tag))
            {
              found = true;
              ver = (SpartanFileBlockVersion)fileInfo.ver;
            }
            else if (sectionTag == GetBlockTagFromStartTag(header.starttag))
            {
              found = true;
              ver = (SpartanFileBlockVersion)(header.ver);
            }

            if (found)
            {
              bool verFound = false;
              SpartanFileBlockVersion test = ver;
              while (verFound == false)
              {
                // Tries the exact version first, then steps down one version at a time; for a
                // header version 3 with parsers for 1 and 2, 3 misses and adds a note, then 2 is
                // used.
                if (sectionParsers.TryGetValue(test, out Lazy<ISpartanRecordParser> parser))
                {
                  verFound = true;
                  if (section.attribute.Section == SpartanFileBlock.Overall)
                  {
                    // The Overall version is always read from the file info header interpretation.
                    rec.OverallDataVer = fileInfo.ver;
                  }

                  (ParseResult result, ParseError parseErrors) = parser.Value.Parse(source, ver, manifestEntry, rec);
                  ret = result;
                  errors = parseErrors;

                  if (ret == ParseResult.NoResult)
                  {
                    // We couldn't completely parse.  Set result type appropriately.
                    ret = ParseResult.ParseError;
                  }
                }
                else
                {
                  // Every missed version adds a could-not-parse note, and the search stops once
                  // test has gone below zero.
                  if (sectionParsers.Count > 0 && test >= 0)
                  {
                    test--;
                    ret = ParseResult.ParseError;
                    rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
                  }
                  else
                  {
                    verFound = true;
                  }
                }
              }
            }
            else if (!PanicInTheParser(start, section.attribute.Section, source, ref manifestEntry))
            {
              ret = ParseResult.BadFileHeader;
            }
          }
          else
          {
            // An offset outside the stream ends the loop with a parse error.
            ret = ParseResult.ParseError;
          }
        }
      }

      return (ret, errors);
    }

    public virtual bool ValidateBlock(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, IEnumerable<byte> body, BlockTagSpartan tag, int version)
    {
      return (ValidateHeaderFooter(header, footer, tag, version) && ValidateCrc(footer, body));
    }

    public virtual bool ValidateHeaderFooter(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, BlockTagSpartan tag, int version)
    {
      // Builds the expected tags directly from the constant rather than through the virtual tag
      // methods, and demands an exact version match and a positive length.
      return (header.starttag == (int)tag + 730000000 &&
          footer.endtag == (int)tag - 730000000 &&
          header.ver == version &&
          header.length > 0);
    }

    public virtual bool ValidateCrc(BlockFooterSpartan_t footer, IEnumerable<byte> body)
    {
      // CRC-16 over the block body, seeded with 0.
      uint crc = Crc.Crc16(0, body);
      return (footer.crc == crc);
    }

    protected int GetIncrement<T>(T block)
    {
      int retVal = 0;

      // Adds the body struct size to the header and footer sizes, giving the full marshaled size
      // of one framed block.
      retVal = Marshal.SizeOf<T>(block);
      retVal += Marshal.SizeOf<BlockHeaderSpartan_t>();
      retVal += Marshal.SizeOf<BlockFooterSpartan_t>();

      return retVal;
    }

    private void ExtractNotesAndMarkers(SpartanRecord rec)
    {
      // Marker extraction from the note only happens when time history exists, because markers are
      // kept only within its time range.
      if (rec.TimeHistory.Count > 0)
      {
        string newNote = string.Empty;

        string[] noteItems = SplitSummaryNote(rec.Note, rec.MeterType);
        foreach (string note in noteItems)
        {
          // Lines that contain "] " followed by the marker character are removed from the note and
          // rebuilt as markers below; every kept line is trimmed and ends with a newline.
          var marker = note.Contains("] " + GalneRo.X21_MARKER_CHAR);
          if (!marker)
          {
            newNote += note.Trim() + Environment.NewLine;
          }
        }

        rec.Note = newNote;

        // Markers are processed in timestamp order, and a marker whose text had no timestamp gets
        // 0 ms.
        foreach ((ulong ms, string desc) in ConvertNoteItemsToMarkersTuples(rec, noteItems).OrderBy(o => o.UnixTimestampMs).ToList())
        {
          int lastTimeHist = rec.TimeHistory.Count - 1;
          // Markers outside the first-to-last time-history timestamp range are dropped.
          if (ms >= rec.TimeHistory[0].TimestampMs && ms <= rec.TimeHistory[lastTimeHist].TimestampMs)
          {
            MarkerInfo markerInfo = new MarkerInfo(desc, -1, -1, (uint)(ms / 1000), ms, NoLocalize.TimeHistory);
            int idx = rec.MetaRec.MarkersBlock.Markers.FindIndex((x) =>
            {
              // A marker counts as a duplicate when it has the same worksheet and the same
              // millisecond timestamp.
              return (x.Worksheet == markerInfo.Worksheet && x.UnixTimeStampMs == markerInfo.UnixTimeStampMs);
            });

            if (idx >= 0)
            {
              // When the texts differ they are joined with ", "; an identical text is not
              // repeated.
              if (rec.MetaRec.MarkersBlock.Markers[idx].Content != markerInfo.Content)
              {
                rec.MetaRec.MarkersBlock.Markers[idx].Content += ", " + markerInfo.Content;
              }
            }
            else
            {
              rec.MetaRec.MarkersBlock.Markers.Add(markerInfo);
            }
          }
        }
      }

      //Resolve any markers that have a 0 timestamp in seconds, but we still have a timestamp in ms
      foreach (MarkerInfo m in rec.MetaRec.MarkersBlock.Markers)
      {
        // For example, 12345 ms with a zero seconds field becomes 12 seconds.
        if (m.UnixTimeStamp == 0)
        {
          m.UnixTimeStamp = (uint)(m.UnixTimeStampMs / 1000);
        }
      }
    }

    public static string[] SplitSummaryNote(string summaryNote, MeterType model)
    {
      List<string> retVal = new List<string>();

      // Carriage returns are removed and empty lines are discarded, so CRLF and LF notes split the
      // same way.
      string fixNote = summaryNote.Replace("\r", "");
      string[] noteSplit = fixNote.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

      retVal = noteSplit.ToList();

      // For models where Is730 is true, timestamped lines are also added again with "^" inserted
      // after "] "; the originals stay, and the altered copies follow all of them.
      if (model.Is730())
      {
        string newNote = string.Empty;

        foreach (string lSplit in noteSplit)
        {
          int idx1 = lSplit.IndexOf("[");
          int idx2 = lSplit.IndexOf("]");

          // Qualifies only if "[" is the first character and the text between the brackets parses
          // as a date in the current culture.
          if (idx1 == 0 && idx2 > -1 && idx2 + 2 <= lSplit.Length && DateTime.TryParse(lSplit.Substring(1, idx2 - 1), out _))
          {
            // Lines that end right at "]" are skipped, because idx2 + 2 would then be past the end
            // of the string.
            newNote = lSplit.Insert(idx2 + 2, "^");
            retVal.Add(newNote);
          }
        }
      }

      return retVal.ToArray();
    }

    public ParseError SetParseErrors(
      ParseError parseErrors,
      ParseError error,
      bool success)
    {
      // The error flag is added only on failure; on success the flags are returned unchanged.
      if (!success)
      {
        parseErrors |= error;
      }

      return parseErrors;
    }

    private List<(ulong UnixTimestampMs, string MarkerNote)> ConvertNoteItemsToMarkersTuples(ILDRecord rec, string[] noteItems)
    {
      // Reused for every note item; each kept marker copies its strings into a new tuple.
      string[] markerNoteParts = new string[2];
      string[] markerSeps = new string[] { "] " };
      List<(ulong, string)> unixTimestampMarkerNotePairs = new List<(ulong, string)>();
      bool macFileTmsEnabled = false;

      if (rec is SpartanRecord)
      {
        // TmsEnabled is read only for a SpartanRecord, so any other record is parsed without
        // milliseconds.
        macFileTmsEnabled = rec.TmsEnabled;
      }

      for (int i = 0; i < noteItems.Length; i++)
      {
        string[] noteParts = noteItems[i].Split(markerSeps, StringSplitOptions.RemoveEmptyEntries);

        // Only the first two pieces around "] " are used; the first loses "[" and has "/" changed
        // to "-", so "[a/b] c" gives "a-b" and "c".
        if (noteParts.Length >= 2)
        {
          markerNoteParts[0] = noteParts[0].Replace("[", "").Replace("/", "-").Trim();
          markerNoteParts[1] = noteParts[1].Trim();
        }
        else
        {
          // A line without "] " is treated as untimed text.
          markerNoteParts[0] = "";
          markerNoteParts[1] = noteParts[0];
        }

        if (markerNoteParts[1].StartsWith(GalneRo.X21_MARKER_CHAR))
        {
          ulong timestampMs = 0;

          if (!string.IsNullOrEmpty(markerNoteParts[0]))
          {
            timestampMs = ConvertDateTimeStringToLong(markerNoteParts[0], macFileTmsEnabled);
          }

          // The leading marker character is removed from the stored text.
          unixTimestampMarkerNotePairs.Add((timestampMs, markerNoteParts[1].Substring(1)));
        }
      }

      return unixTimestampMarkerNotePairs;
    }

    private ulong ConvertDateTimeStringToLong(string dateTimeStr, bool tmsEnabled)
    {
      ulong timestampMs = 0;

      dateTimeStr = dateTimeStr.Replace("[", "").Replace("]", "");

      if (!string.IsNullOrEmpty(dateTimeStr))
      {
        string format = tmsEnabled ? "yyyy-MM-dd H:mm:ss.fff" : "yyyy-MM-dd H:mm:ss";

        if (tmsEnabled)
        {
          int idx = dateTimeStr.LastIndexOf(":");
          // When text after the last ":" is at most two characters (seconds with no fraction),
          // ".000" is appended; "12:30:45" becomes "12:30:45.000". A fraction that is not exactly
          // three digits then fails the "fff" format.
          if (dateTimeStr.Length - idx <= 3)
          {
            dateTimeStr += ".000";
          }
        }
        else
        {
          int idx = dateTimeStr.LastIndexOf(".");
          if (idx > 0)
          {
            // Without milliseconds, everything from the last "." is cut, so "12:30:45.250" becomes
            // "12:30:45".
            dateTimeStr = dateTimeStr.Substring(0, idx);
          }
        }

        dateTimeStr = dateTimeStr.Trim();
        // ParseExact yields an Unspecified kind, which ToLocalTime treats as UTC before the result
        // is converted to Unix milliseconds. Malformed text gives 0.
        if (DateTime.TryParseExact(dateTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
        {
          timestampMs = (ulong)new DateTimeOffset(parsed.ToLocalTime()).ToUnixTimeMilliseconds();
        }
      }

      return timestampMs;
    }
  }
}

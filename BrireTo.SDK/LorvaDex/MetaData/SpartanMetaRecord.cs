  /*
   * Keeps a recording's metadata blocks and settings as one JSON record at the end of a file or
   * stream. The JSON sits between a 4-byte start tag and an 8-byte end tag, which holds the tag
   * and a negative offset back to the start tag. SeekToStartOfMetaRec finds that frame and is
   * shared by read, clear and write: reading skips the start tag and deserializes, clearing
   * truncates there, and writing truncates there and appends a new record. ApplyModifiedSettings
   * copies the saved JSON settings onto a SpartanRecord.
   */
  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Text;
  using BrireTo.SDK.LorvaDex.Core;
  using BrireTo.SDK.LorvaDex.Interface;
  using BrireTo.SDK.LorvaDex.Legacy;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using BrireTo.SDK.LorvaDex.Extension;
  using BrireTo.SDK.LorvaDex.Utilities;

  namespace BrireTo.SDK.LorvaDex.MetaData
  {
    public class SpartanMetaRecord : IMetaDataRecord
    {
      /// <summary>
      /// Written before the JSON and again as the first half of the end tag; the reader matches it
      /// at both places before trusting the offset.
      /// </summary>
      private const int META_TAG = 0x4D455441;
      /// <summary>
      /// The end tag is META_TAG followed by an Int32 offset, both from BitConverter; streams of 8
      /// bytes or less are treated as holding no record.
      /// </summary>
      private const int END_TAG_LENGTH = 8;
      #region Public Properties

      private GeneralMetaBlock _generalInfo;
      public IGeneralMetaBlock GeneralBlock
      {
        get { return _generalInfo; }
        // The as cast stores null when the value is another IGeneralMetaBlock class; the other
        // three block setters behave the same way.
        set { _generalInfo = value as GeneralMetaBlock; }
      }

      private EditBandMetaBlock _editBands;
      public IEditBandMetaBlock EditBandBlock
      {
        get { return _editBands; }
        set { _editBands = value as EditBandMetaBlock; }
      }

      private CommentMetaBlock _comments;
      public ICommentMetaBlock MarkersBlock
      {
        get { return _comments; }
        set { _comments = value as CommentMetaBlock; }
      }

      private ChartMetaBlock _chartMeta;
      public IChartMetaBlock ChartBlock
      {
        get { return _chartMeta; }
        set { _chartMeta = value as ChartMetaBlock; }
      }

      public JObject ModifiedSettings { get; set; }

      public Calibration PostCal { get; set; }

      private string _fileName;
      [JsonIgnore]
      public string FileName
      {
        get { return _fileName; }
        set { _fileName = value; }
      }

      private bool _isModified;
      [JsonIgnore]
      public bool IsModified
      {
        get { return _isModified; }
        set { _isModified = value; }
      }

      public List<string> MergeSources { get; } = new List<string>();

      public bool IsMerged { get; set; }
      public bool IsReadOnlyFile { get; set; }
      public string Version { get; set; }
      public string UniqueFileId { get; set; }
      public readonly string AppVersion = "5.3.0";
      public bool OverrideNotes { get; set; }
      public bool Issue20389 { get; set; }

      #endregion // Public Properties

      #region Constructor(s)

      public SpartanMetaRecord()
      {
        _generalInfo = new GeneralMetaBlock();
        _editBands = new EditBandMetaBlock();
        _comments = new CommentMetaBlock();
        _chartMeta = new ChartMetaBlock();
      }

      #endregion // Constructor(s)

      #region Public Methods

      /// <summary>
      /// Returns a new record and leaves this one unchanged. Null comes back when the file cannot
      /// be opened or holds no framed record, because exceptions are caught and handed to
      /// ToFullExceptionString.
      /// </summary>
      public SpartanMetaRecord ReadFromFile(string path)
      {
        SpartanMetaRecord retVal = null;

        try
        {
          using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          {
            retVal = ReadFromStream(fs);
          }
        }
        catch (Exception ex)
        {
          ex.ToFullExceptionString(int.MaxValue);
        }

        return retVal;
      }

      public SpartanMetaRecord ReadFromStream(Stream stream)
      {
        SpartanMetaRecord retVal = null;

        if (stream != null)
        {
          try
          {
            int length;
            if (SeekToStartOfMetaRec(stream, out length))
            {
              // SeekToStartOfMetaRec leaves the position on the start tag, so stepping 4 bytes
              // skips it and the read starts at the first JSON byte.
              byte[] buff = new byte[length];
              stream.Position += 4;
              stream.Read(buff, 0, length);
              retVal = JsonConvert.DeserializeObject<SpartanMetaRecord>(Encoding.UTF8.GetString(buff));
              retVal.GeneralBlock.GeneralInfo.Note = System.Uri.UnescapeDataString(retVal.GeneralBlock.GeneralInfo.Note);
              if (string.IsNullOrEmpty(retVal.Version) || !(retVal.Version.VersionGreaterOrEqualTo(4, 0, 8, 0)))
              {
                // Have to adjust for 2 sample positions being added way back when
                FixEditBands((EditBandMetaBlock)retVal.EditBandBlock);
              }
              // A record read here and written back now carries AppVersion, so the next read skips
              // FixEditBands and the bands are not shifted twice.
              retVal.Version = AppVersion;
            }
          }
          catch (Exception ex)
          {
            ex.ToFullExceptionString(int.MaxValue);
          }
        }
        // LD1801-61 Analysis cut off some edit bands.  Found when an older version saved them to the Rec file without saving the analysis.
        if (retVal != null && retVal.EditBandBlock != null && retVal.EditBandBlock.EditBands != null)
        {
          // Runs on every record that was read, whatever its version: each band's PrevOffset,
          // PrevBegin and PrevEnd become 0 and PrevAction becomes Remove.
          foreach (var editBand in retVal.EditBandBlock.EditBands)
          {
            editBand.Value.PrevOffset = 0;
            editBand.Value.PrevAction = EditBandAction.Remove;
            editBand.Value.PrevBegin = 0;
            editBand.Value.PrevEnd = 0;
          }
        }

        return retVal;
      }

      /// <summary>
      /// Returns true only when a record was found and cut off at its start tag. In a file over 8
      /// bytes with no valid frame, the position ends at the file's end, so SetLength removes
      /// nothing.
      /// </summary>
      public bool ClearFromFile(string filePath)
      {
        bool retVal = false;

        try
        {
          using (FileStream fs = File.Open(filePath, FileMode.Open))
          {
            // Delete existing meta record if it exists
            int length;
            if (SeekToStartOfMetaRec(fs, out length))
            {
              retVal = true;
            }
            // Remove existing meta data
            fs.SetLength(fs.Position);
            fs.Close();
          }
        }
        catch (Exception ex)
        {
          ex.ToFullExceptionString(int.MaxValue);
        }

        return retVal;
      }

      public bool WriteToFile()
      {
        return WriteToFile(FileName);
      }

      public bool WriteToFile(string path)
      {
        bool retVal = false;

        try
        {
          using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
          {
            retVal = WriteToStream(fs);
          }
        }
        catch (Exception ex)
        {
          ex.ToFullExceptionString(int.MaxValue);
        }

        return retVal;
      }

      public bool WriteToStream(Stream stream)
      {
        bool retVal = false;

        if (stream != null)
        {
          try
          {
            // Delete existing meta record if it exists
            int length;
            // Leaves the position on an old record's start tag, or at the end of a
            // longer-than-8-byte stream without one, so the new record begins where the old one
            // did.
            SeekToStartOfMetaRec(stream, out length);

            // Create the meta data start tag
            long currentPos = stream.Position;

            // Create the new Meta Record

            using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8, 2048, true))
            {
              // Remove existing meta data
              stream.SetLength(stream.Position);

              // Create the json writer for serialization
              JsonSerializer writer = JsonSerializer.CreateDefault();

              // The start tag goes straight to the stream while the writer has buffered nothing,
              // so it precedes the JSON; leaveOpen true keeps disposal from closing the caller's
              // stream.
              WriteStartTag(stream);

              // A record made here, not read from a file, is stamped with this version, so that
              // reading it back does not take it for an old record whose edit bands need moving.
              Version = Version ?? AppVersion;

              writer.Serialize(sw, this);
              // Flushing puts the buffered JSON into the stream before the end tag, so the tag
              // follows the JSON and Position includes every JSON byte.
              sw.Flush();

              // Example: a start tag at 1000 and 100 JSON bytes leave the position at 1104, giving
              // 1000 - 1104 - 8 = -112; after the end tag, the file ends at 1112, which is 112
              // bytes past the start tag.
              WriteEndTag(stream, (int)(currentPos - stream.Position - END_TAG_LENGTH));
            }

            retVal = true;
          }
          catch (Exception ex)
          {
            ex.ToFullExceptionString(int.MaxValue);
          }
        }

        return retVal;
      }

      /// <summary>
      /// Compensates for the two 'sample positions' that were erroneously added to analyses.
      /// </summary>
      /// <param name="editBandBlock"></param>
      private void FixEditBands(EditBandMetaBlock editBandBlock)
      {
        foreach (var editBand in editBandBlock.EditBands)
        {
          editBand.Value.Begin -= 2;
          editBand.Value.End -= 2;
        }
      }

      private void WriteEndTag(Stream stream, int offset)
      {
        if (stream != null)
        {
          stream.Write(BitConverter.GetBytes(META_TAG), 0, 4);
        }
        if (stream != null)
        {
          stream.Write(BitConverter.GetBytes(offset), 0, 4);
        }
      }

      private void WriteStartTag(Stream stream)
      {
        if (stream != null)
        {
          stream.Write(BitConverter.GetBytes(META_TAG), 0, 4);
        }
      }

      private bool SeekToStartOfMetaRec(Stream stream, out int length)
      {
        length = 0;
        bool retVal = false;
        int offset = 0;
        byte[] temp = new byte[8];

        if (stream != null && stream.Length > END_TAG_LENGTH)
        {
          stream.Seek(-8, SeekOrigin.End);
          stream.Read(temp, 0, temp.Length);

          // Look for existing meta record
          if (BitConverter.ToInt32(temp, 0) == META_TAG)
          {
            offset = BitConverter.ToInt32(temp, 4);
            // A usable offset reaches at least 12 bytes back, enough for both tags around an empty
            // body, and no further than the stream's start.
            bool offsetInRange = offset <= -(4 + END_TAG_LENGTH) && -(long)offset <= stream.Length;
            if (offsetInRange)
            {
              stream.Seek(offset, SeekOrigin.End);
              stream.Read(temp, 0, 4);
            }

            // offsetInRange is tested again because, without the second read, temp still holds the
            // end tag, whose first 4 bytes already equal META_TAG.
            if(offsetInRange && BitConverter.ToInt32(temp, 0) == META_TAG)
            {
              stream.Seek(offset, SeekOrigin.End);
              // The whole record spans -offset bytes, less 4 for the start tag and 8 for the end
              // tag; offset -112 gives a length of 100.
              length = -(12 + offset);
              retVal = true;
            }
            else
            {
              // A bad offset or a missing start tag counts as no record; moving to the end makes a
              // later write append after the existing bytes.
              stream.Seek(0, SeekOrigin.End);
            }
          }
        }

        return retVal;
      }

      /// <summary>
      /// A null ModifiedSettings, or a missing group within it, leaves that part of rec unchanged.
      /// </summary>
      public void ApplyModifiedSettings(SpartanRecord rec)
      {
        JObject modSettings = ModifiedSettings;
        if (modSettings == null)
        {
          return;
        }

        // The first of the four key names that is present wins, with MeasProps taking precedence;
        // the system group below works the same way, while RptProps has a single name.
        JToken measProps = modSettings["MeasProps"] ??
                           modSettings["MeasurementProperties"] ??
                           modSettings["MeasSettings"] ??
                           modSettings["MeasurementSettings"];
        if (measProps != null)
        {
          rec.MeasSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<MeasSettingsSpartan_t>(measProps, rec.MeasSettings);
        }

        JToken rptProps = modSettings["RptProps"];
        if (rptProps != null)
        {
          rec.CustomReportSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<CustomReportSettingsSpartan_t>(rptProps, rec.CustomReportSettings);
        }

        JToken sysProps = modSettings["SysProps"] ??
                          modSettings["SystemProperties"] ??
                          modSettings["SysSettings"] ??
                          modSettings["SystemSettings"];
        if (sysProps != null)
        {
          rec.SysSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<SysSettingsSpartan_t>(sysProps, rec.SysSettings);
        }
      }

      #endregion // Public Methods
    }
  }

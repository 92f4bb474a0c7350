/*
 * Reads a binary measurement file made of fixed-length records, builds one HvmRecord per record,
 * and can optionally join records that follow each other in time. TranslateFileComplete first
 * finds each record's start by scanning near its expected offset for marker byte 52 or 53. For
 * each record it then parses the setup block, which also sets the shared FileVersionOffset that
 * every later seek adds. It works out the slot count from the stored run time and reads the raw
 * sample bytes. It parses the trailing summary block before decoding samples, because decoding
 * needs the start time and circular-buffer position held in the summary. Exposure figures come
 * from the overall Aeq values and run time, and are recalculated whenever a record is merged into
 * an earlier one, while errors inside the translation are caught and reported through the
 * ServiceReply status and message.
 */
using System.Runtime.InteropServices;
using System.IO;
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Text;

namespace BrireTo.SDK.TelvoTec
{
  /// <summary>
  /// Builds on HvmTranslator, from which it takes RecordLength, SetupSize, MaxDataSectionSize, the
  /// offsets, BytesPerSample, FileVersionOffset, prevRecEndTime and the unit conversion helpers
  /// ConvertUnitsFromMps2 and ConvertToMpss.
  /// </summary>
  public class Hvm100Translator : HvmTranslator
  {
    /// <summary>
    /// Returns the reply together with the parsed data file. dataFile stays null only when the file
    /// does not exist; after a caught exception it holds whatever records were built before the
    /// throw.
    /// </summary>
    public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
    {
      ServiceReply response = new ServiceReply(ServiceResponse.Undefined, "");
      IDataFileInfo dataFile = null;
      bool success = true;
      bool processSuccess = false;
      // Register number of the record handled just before the current one, used as the end of a
      // merged group's "first to last" label.
      string prevFileRegNum = "0";

      if (!File.Exists(fileName))
      {
        response.Response = ServiceResponse.BadFileName;
        response.Message = $"Error: TranslateFile input file [{fileName}] does not exist";
        success = false;
      }

      if (success)
      {
        string mergeMessage = string.Empty;
        dataFile = new DataFileInfo();
        try
        {
          using (FileStream fs = File.OpenRead(fileName))
          {
            // The record count is the file length divided by RecordLength, rounded to the nearest
            // whole number: a length ratio of 2.525 gives 3 slots, so a trailing partial record
            // still gets searched.
            fs.Seek(0, SeekOrigin.End);
            var fileLength = fs.Position;
            fs.Seek(0, SeekOrigin.Begin);
            var numberOfRecords = (int)Math.Round(fileLength / (double)RecordLength);

            for (int recordNumber = 0; recordNumber < numberOfRecords; recordNumber++)
            {
              // recordNumber * RecordLength is only a hint; SearchForRecordBegin looks up to 100
              // bytes either side of it for the marker, so small shifts in the file still line up.
              var newRec = new DataRecordInfo(new HvmRecord())
              {
                StartPos = SearchForRecordBegin(fs, recordNumber * RecordLength)
              };

              // With no marker in the window the slot is only counted as bad and gets no list
              // entry, so RecordList indices no longer match slot numbers.
              if (newRec.StartPos == -1)
              {
                dataFile.BadRecordCount++;
              }
              else
              {
                // EndPos is inclusive: a record at 4000 with RecordLength 4000 ends at 7999.
                newRec.EndPos = newRec.StartPos + RecordLength - 1;
                dataFile.RecordList.Add(newRec);

              }

            }

            // idx collects RecordList indices of records absorbed into an earlier one, i counts
            // records that passed setup, lastMergedIndex points at the group head, and the merge
            // counter counts breaks in the time chain.
            List<int> idx = new List<int>();
            int i = 0, lastMergedIndex = 0, totalSuccMergeRecsCountForCurrFile = 0;
            // Taken before any merging, so the merge message reports the original record count.
            int totalRecords = dataFile.RecordList.Count;
            //Merge records
            if (autoMerge == true && dataFile.RecordList.Count > 1)
            {
              // A non-empty mergeMessage later gates both the summary text and its appending to
              // the reply, so it is only started when merging can apply.
              mergeMessage = $"MergeResult: ";
            }

            foreach (DataRecordInfo r in dataFile.RecordList)
            {
              ReadMetaData(r.Record, fileName);

              // ProcessSetupSection reads from the current position, so the seek must come first;
              // that call also sets FileVersionOffset, which every later seek for this record
              // adds.
              fs.Seek(r.StartPos, SeekOrigin.Begin);
              success = ProcessSetupSection(fs, r.Record);
              if (success == true)
                {
                  HvmRecord rec = r.Record as HvmRecord;
                  if (rec != null)
                  {
                    // GetHvmAverageTime gives the slot length in seconds, the same spacing
                    // ProcessDataSection uses for timestamps; the slot count is the run time
                    // capped to buffer capacity.
                    int dataSize = rec.IntervalTime.GetHvmAverageTime();
                    rec.NumberOfTimeSlots = ReadMaxLimitedTimeHistorySamplesFromFile(fs, r, dataSize);
                    // The register number is a single raw byte shown in decimal, e.g. byte 0x0C
                    // becomes "12"; this seek does not add FileVersionOffset.
                    fs.Seek(r.StartPos + FileRegisterOffset, SeekOrigin.Begin);
                    byte[] sArray = new byte[1];
                    fs.Read(sArray, 0, 1);
                    rec.FileRegNum = $"{sArray[0]}";

                    string newFilename = $"HVM1_{rec.SerialNumber:N5}_R{rec.FileRegNum}";
                    rec.FileName = newFilename;

                    // The file trailer is read only when metadata left the firmware version empty
                    // or "Unknown".
                    if (String.IsNullOrEmpty(rec.FwVersion) || rec.FwVersion == "Unknown")
                      rec.FwVersion = ReadFwVersionFromFile(fs);

                    // Sample bytes begin right after the setup block, with 4 values per slot
                    // without peaks and 8 with peaks. If BytesPerSample is 2, then 90 slots
                    // without peaks read 90 * 4 * 2 = 720 bytes.
                    fs.Seek(r.StartPos + SetupSize + FileVersionOffset, SeekOrigin.Begin);
                    int dataLen = rec.NumberOfTimeSlots * ((rec.StorePeak == StorePeakEn.Peak) ? 8 : 4) * BytesPerSample;
                    byte[] data = new byte[dataLen];

                    fs.Read(data, 0, dataLen);

                    // The summary lies after the full-size data section, whatever number of slots
                    // is used. It is parsed before the samples because it supplies MeasStartTime,
                    // TimeHistoryIndex and NumberOfWraps to ProcessDataSection.
                    fs.Seek(r.StartPos + SetupSize + MaxDataSectionSize + FileVersionOffset, SeekOrigin.Begin);
                    success = ProcessLastSection(fs, rec);

                    // Decodes from the buffer already filled above; the stream position left by
                    // the summary read does not matter here.
                    processSuccess = ProcessDataSection(fs, data, r);
                  

                    if (processSuccess == true)
                    {
                      // A8 figures are computed only when decoding succeeded, and their outcome
                      // becomes processSuccess.
                      processSuccess = GenerateHandArmA8Data(rec);
                    }
                  // Merging only considers records after the first processed one, each compared
                  // with the end time of the one handled just before it.
                  if (autoMerge == true && i > 0)
                  {
                     // currRec is the group head, the earliest record that later contiguous
                     // records are appended to.
                     var currRec = dataFile.RecordList[lastMergedIndex].Record as HvmRecord;
                      if (currRec != null)
                      {
                       // Needs an exact match: a previous record starting at 10:00:00 with
                       // RunTimeSeconds 3600 joins only a record starting at exactly 11:00:00.
                       if (DateTime.Compare(rec.MeasStartTime, prevRecEndTime) == 0)
                       {
                         // Copies slot by slot, keeping HVMSampleData and TimeStamp in step; peaks
                         // are copied only when the head stores peaks.
                         for (int tsn = 0; tsn < rec.NumberOfTimeSlots; tsn++)
                            {
                              H1IntervalData newInterval = new H1IntervalData
                              {
                                RmsX = rec.HVMSampleData[tsn].RmsX,
                                RmsY = rec.HVMSampleData[tsn].RmsY,
                                RmsZ = rec.HVMSampleData[tsn].RmsZ,
                                RmsSum = rec.HVMSampleData[tsn].RmsSum
                              };
                              if (currRec.StorePeak == StorePeakEn.Peak)
                              {
                                newInterval.PeakX = rec.HVMSampleData[tsn].PeakX;
                                newInterval.PeakY = rec.HVMSampleData[tsn].PeakY;
                                newInterval.PeakZ = rec.HVMSampleData[tsn].PeakZ;
                                newInterval.PeakSum = rec.HVMSampleData[tsn].PeakSum;
                              }
                              newInterval.TimeStamp = rec.HVMSampleData[tsn].TimeStamp;
                              currRec.HVMSampleData.Add(newInterval);
                              currRec.TimeStamp.Add(rec.TimeStamp[tsn]);
                            }
                            // MergeOverallMetrics runs before RunTimeSeconds is added, so
                            // CombineEq weights each record by its own run time. The summed run
                            // time then feeds the whole-body and hand-arm A8 recalculation.
                            MergeOverallMetrics(rec, currRec);
                            currRec.RunTimeSeconds += rec.RunTimeSeconds;
                            if (currRec.Mode == OperatingMode.WholeBody)
                              currRec.WholeBodyA8 = GetA8ForWholeBody(currRec, currRec.RunTimeSeconds);
                            GenerateHandArmA8Data(currRec);
                          // Removal waits until after the loop, because changing RecordList while
                          // foreach enumerates it would throw.
                          idx.Add(i);
                            currRec.NumberOfTimeSlots += rec.NumberOfTimeSlots;
                        }
                        else
                        {
                          // A gap closes the group. The head's label becomes "first to previous"
                          // unless both are the same: "1" with previous "3" gives "1 to 3". The
                          // current record then heads a new group.
                          currRec.FileRegNum = (currRec.FileRegNum == prevFileRegNum) ? currRec.FileRegNum = $"{currRec.FileRegNum}" : currRec.FileRegNum = $"{currRec.FileRegNum} to {prevFileRegNum}";
                          lastMergedIndex = i;
                          totalSuccMergeRecsCountForCurrFile++;
                        }
                      }

                      //Check if it is the last record
                      if (i == (dataFile.RecordList.Count - 1))
                      {
                        // The last record closes the open group the same way, using its own
                        // register as the end. For registers 1, 2, 3 with a gap before 3, the
                        // result is "1 to 2" and "3".
                        var lastRec = dataFile.RecordList[lastMergedIndex].Record as HvmRecord;
                        if (lastRec != null)
                        {
                          lastRec.FileRegNum = (lastRec.FileRegNum == rec.FileRegNum) ? lastRec.FileRegNum = $"{lastRec.FileRegNum}" : lastRec.FileRegNum = $"{lastRec.FileRegNum} to {rec.FileRegNum}";
                        }
                      }
                    }
                  //Record previous record's end time
                  prevRecEndTime = rec.MeasStartTime.AddSeconds(rec.RunTimeSeconds);
                  // Both are updated for every processed record, merged or not, so each comparison
                  // is against the immediately preceding record.
                  prevFileRegNum = rec.FileRegNum;
                  ++i;
                  }
                }
            }

            //Remove merged Records
            foreach (int index in idx.AsEnumerable().Reverse<int>())
            {
              // Indices go from highest to lowest so earlier ones stay valid: [1, 2] removes 2 and
              // then 1.
              dataFile.RecordList.RemoveAt(index);
            }

            if (!String.IsNullOrEmpty(mergeMessage))
            {
              // The counter holds group breaks, so the number of resulting groups is breaks + 1.
              if (totalSuccMergeRecsCountForCurrFile > 0)
              {
                // Every record started its own group: 3 records with 2 breaks means nothing was
                // merged.
                if (totalRecords == totalSuccMergeRecsCountForCurrFile + 1)
                {
                  mergeMessage += LDStrings.Properties.Resources.GIDS_recordsCannotBeMerged
                    + Environment.NewLine
                    + Environment.NewLine
                    + LDStrings.Properties.Resources.GIDS_noRecordsMerged;
                }
                else
                {
                  // Partial merge: 5 records with 1 break are formatted as 5 records merged into
                  // 2.
                  mergeMessage += string.Format(LDStrings.Properties.Resources.GIDS_someRecordsCannotBeMerged
                    + Environment.NewLine
                    + Environment.NewLine
                    + LDStrings.Properties.Resources.GIDS_mergedRecordsIntoNewRecords
                    , totalRecords, totalSuccMergeRecsCountForCurrFile + 1);
                }

              }
              else
              {
                // No breaks at all: every record was joined into the first one.
                mergeMessage += string.Format(LDStrings.Properties.Resources.GIDS_successfullyMergedRecords, totalRecords);
              }
            }
          }

          // Follows processSuccess as last set by a record that passed setup; an empty file or one
          // where no record passed keeps it false and gives TranslationFail.
          if (processSuccess == true)
          {
            response.Response = ServiceResponse.Success;
            response.Message = $"{LDStrings.Properties.Resources.GIDS_TRANSLATION_SUCCESSFUL}: [{fileName}].";

            if (!String.IsNullOrEmpty(mergeMessage))
            {
              response.Message += " " + mergeMessage;
            }
          }
          else
          {
            response.Response = ServiceResponse.TranslationFail;
            response.Message = $"{LDStrings.Properties.Resources.GIDS_errorOccurredBeSureFileIsValid}"
              + Environment.NewLine
              + $"    {LDStrings.Properties.Resources.GIDS_fileName}: {fileName}";
            LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'TranslationFail'");
          }
        }
        catch (OutOfMemoryException)
        {
          // Only an OutOfMemoryException thrown directly reaches this branch.
          response.Response = ServiceResponse.OutOfMemoryError;
          response.Message = $"{LDStrings.Properties.Resources.GIDS_TRANSLATION_OUTOFMEMORY}";
          LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'OutOfMemoryError'");
        }
        catch (Exception e)
        {
          // Matched on the exact message text, so only an exception carrying that string becomes
          // BadFileFormat.
          if (e.Message == "Invalid file size (record length exceeds filesize)")
          {
            response.Response = ServiceResponse.BadFileFormat;
            response.Message = $"{LDStrings.Properties.Resources.GIDS_errorOccurredBeSureFileIsValid}"
              + Environment.NewLine
              + $"    {LDStrings.Properties.Resources.GIDS_fileName}: {fileName}";
            LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'BadFileFormat'");
          }
          else if (e.Message.Contains("OutOfMemoryException"))
          {
            // Wrapped out-of-memory failures are recognised by the type name appearing in their
            // message.
            response.Response = ServiceResponse.OutOfMemoryError;
            response.Message = $"{LDStrings.Properties.Resources.GIDS_TRANSLATION_OUTOFMEMORY}";
            LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'OutOfMemoryError'");
          }
          else
          {
            // Any other exception, including a division by a zero slot length, ends up as
            // TranslationFail.
            response.Response = ServiceResponse.TranslationFail;
            response.Message = $"{LDStrings.Properties.Resources.GIDS_errorOccurredBeSureFileIsValid}"
              + Environment.NewLine
              + $"    {LDStrings.Properties.Resources.GIDS_fileName}: {fileName}";
            LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'TranslationFail'");
          }
        }
      }

      return new Tuple<ServiceReply, IDataFileInfo>(response, dataFile);
    }

    /// <summary>
    /// Reads structSize bytes from the current position and maps them onto Setup_t with
    /// LDConvert.ByteArrayToStruct. Any exception gives false and leaves setup as passed in, and
    /// the stream moves forward past the bytes read.
    /// </summary>
    public bool ReadSetupSection(FileStream fs, ref Setup_t setup, int structSize)
    {
      bool result = true;
      try
      {
        byte[] sArray = new byte[structSize];
        fs.Read(sArray, 0, structSize);
        setup = LDConvert.ByteArrayToStruct<Setup_t>(sArray, 0);
      }
      catch
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Same pattern as ReadSetupSection, applied to the Summary_t layout.
    /// </summary>
    public bool ReadSummarySection(FileStream fs, ref Summary_t summary, int structSize)
    {
      bool result = true;
      try
      {
        byte[] sArray = new byte[structSize];
        fs.Read(sArray, 0, structSize);
        summary = LDConvert.ByteArrayToStruct<Summary_t>(sArray, 0);
      }
      catch
      {
        result = false;
      }

      return result;
    }

    bool ProcessSetupSection(FileStream fs, ILDRecord record)
    {
      bool ret = false;

      HvmRecord rec = record as HvmRecord;
      if (rec != null)
      {
        Setup_t setup = new Setup_t();
        // Marshal.SizeOf gives the unmanaged size of Setup_t, so the byte count matches the struct
        // layout that ByteArrayToStruct expects.
        var dataLength = Marshal.SizeOf(setup);

        ret = ReadSetupSection(fs, ref setup, dataLength);

        // The first setup byte is the record marker. Fields are filled in only for 52 or 53, the
        // same two values SearchForRecordBegin accepts as a record start.
        if ((setup.startOfRecord == 52) || (setup.startOfRecord == 53))
        {
          // Marker 53 shifts every later offset within this record by one byte.
          FileVersionOffset = (setup.startOfRecord == 53) ? 1 : 0;
          rec.Mode = (OperatingMode)setup.mode;

          rec.IntervalTime = (IntervalTimeEnum)setup.averaging;
          rec.Gain_X = (AxisGain)setup.gainX;
          rec.Gain_Y = (AxisGain)setup.gainY;
          rec.Gain_Z = (AxisGain)setup.gainZ;
          // Duration is in seconds: 2 hours 30 minutes gives 9000.
          rec.Duration = setup.storeTimeHour * 3600;
          rec.Duration += setup.storeTimeMinute * 60;
          rec.Accelerometer = (SensorType)setup.sensor;
          rec.Integration = (IntMethod)setup.integration;
          rec.SelectedUnits = (HvmUnits)setup.selectedUnits;
          rec.SelectedUnitsString = rec.GetPreferredUnits(rec.Integration);
          rec.dBReference = (ReferenceLevel)setup.dbReference;
          // Sum factors are stored in hundredths: 140 becomes 1.4.
          rec.Sum_X = (float)(setup.sumX / 100f);
          rec.Sum_Y = (float)(setup.sumY / 100f);
          rec.Sum_Z = (float)(setup.sumZ / 100f);
          rec.Weight_X = (Weighting)setup.weightX;
          rec.Weight_Y = (Weighting)setup.weightY;
          rec.Weight_Z = (Weighting)setup.weightZ;
          rec.AcDcOut_X = (AcDcOut)setup.acDcOutX;
          rec.AcDcOut_Y = (AcDcOut)setup.acDcOutY;
          rec.AcDcOut_Z = (AcDcOut)setup.acDcOutZ;
          rec.AutoStoreData = (AutoStoreMode)setup.autostore;
          rec.StorePeak = (StorePeakEn)setup.storepeak;
          // Mantissa in thousandths times a signed power of ten. Mantissa 1000 with exponent byte
          // 0xFD, which is sbyte -3, gives 1.0 * 10^-3 = 0.001.
          rec.Sensitivity_X = ((double)(setup.sensitivityMantX) / 1000.0) * Math.Pow(10, (sbyte)setup.sensitivityExpX);
          rec.Sensitivity_Y = ((double)(setup.sensitivityMantY) / 1000.0) * Math.Pow(10, (sbyte)setup.sensitivityExpY);
          rec.Sensitivity_Z = ((double)(setup.sensitivityMantZ) / 1000.0) * Math.Pow(10, (sbyte)setup.sensitivityExpZ);

          // The sensitivities just built are treated as g values and converted to m/s².
          rec.Sensitivity_X = rec.Sensitivity_X.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);
          rec.Sensitivity_Y = rec.Sensitivity_Y.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);
          rec.Sensitivity_Z = rec.Sensitivity_Z.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);

          rec.ExposureReference = (ExposureRef)setup.exposureReference;
          ret = true;
        }
      }
      return ret;
    }

    /// <summary>
    /// Decodes NumberOfTimeSlots slots from the raw data buffer into HVMSampleData and TimeStamp.
    /// An exception part-way leaves the slots added so far and returns false.
    /// </summary>
    bool ProcessDataSection(FileStream fs, byte[] data, IDataRecordInfo dataRec)
    {
      bool ret = false;
      int historyIndex = 0;

      HvmRecord myRec = dataRec.Record as HvmRecord;
      if (myRec != null)
      {
        // Each slot holds 16 bytes with peaks and 8 without. In peak mode RMS and peak values
        // interleave per axis, so the axis stride is 4 instead of 2.
        int peakOffset = (myRec.StorePeak == StorePeakEn.Peak) ? 16 : 8;
        int rmsPeakAxisOffset = (myRec.StorePeak == StorePeakEn.Peak) ? 4 : 2;

        // After a wrap the circular buffer's oldest slot is at TimeHistoryIndex, so decoding
        // starts there; otherwise it starts at slot 0.
        if (myRec.NumberOfWraps > 0)
        {
          historyIndex = myRec.TimeHistoryIndex;
        }

        try
        {
          for (var hvm_tsn = 0; hvm_tsn < myRec.NumberOfTimeSlots; hvm_tsn++)
          {
            var newInterval = new H1IntervalData();
            // Timestamps mark slot ends: with a 60 s slot length, slot 0 is stamped at start plus
            // 60 s and slot 1 at start plus 120 s.
            var secondsFromMeasStart = myRec.IntervalTime.GetHvmAverageTime() * (hvm_tsn + 1);
            var recDateTime = myRec.MeasStartTime;
            var slotDateTime = recDateTime.AddSeconds(secondsFromMeasStart);
            newInterval.TimeStamp = slotDateTime;

            // Without peaks the RMS values sit at byte offsets 0, 2, 4 and 6 of the slot; with
            // peaks they sit at 0, 4, 8 and 12.
            newInterval.RmsX = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + (0 * rmsPeakAxisOffset)), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
            newInterval.RmsY = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + (1 * rmsPeakAxisOffset)), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
            newInterval.RmsZ = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + (2 * rmsPeakAxisOffset)), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
            newInterval.RmsSum = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + (3 * rmsPeakAxisOffset)), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);

            if (myRec.StorePeak == StorePeakEn.Peak)
            {
              // Peak values follow their RMS value, at offsets 2, 6, 10 and 14 of a 16-byte slot.
              newInterval.PeakX = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + 2), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
              newInterval.PeakY = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + 6), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
              newInterval.PeakZ = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + 10), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
              newInterval.PeakSum = (float)ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (historyIndex * peakOffset) + 14), myRec.Integration), myRec, newInterval.TimeStamp.Ticks);
            }
            else
            {
              // Placeholder peaks when the record stores none.
              newInterval.PeakX = 0.1f;
              newInterval.PeakY = 0.1f;
              newInterval.PeakZ = 0.1f;
              newInterval.PeakSum = 0.1f;
            }

            myRec.LimitRmsAndPeak(newInterval);

            myRec.HVMSampleData.Add(newInterval);

            myRec.TimeStamp.Add(slotDateTime);
            ++historyIndex;
            // Wraps to slot 0 once the next slot would start at or past MaxDataSectionSize, so
            // reading continues round the ring.
            historyIndex = ((historyIndex * peakOffset) >= MaxDataSectionSize) ? 0 : historyIndex;
          }
          ret = true;
        }
        catch (Exception ee)
        {
          // Any exception leaves ret false; the formatted text is built but not used further.
          string.Format(@"Exception occurred during processing of data section of the Hvm data file. Exc: {0}",ee.Message);
        }
      }
      return ret;
    }

    /// <summary>
    /// Parses the summary block at the current position and stores the buffer index, start time,
    /// overall levels, run time and interruption flag on rec. It returns true only when all of this
    /// finished without an exception.
    /// </summary>
    bool ProcessLastSection(FileStream fs, HvmRecord rec)
    {
      bool ret = false;

      Summary_t summary = new Summary_t();
      var dataLength = Marshal.SizeOf(summary);

      ret = ReadSummarySection(fs, ref summary, dataLength);

      try
      {
        // Wraps the index into slot range: 120 slots of 16 bytes and 240 of 8 bytes both give 1920
        // bytes.
        rec.TimeHistoryIndex = summary.TimeHistoryIndex % ((rec.StorePeak == StorePeakEn.Peak) ? 120 : 240);
        rec.NumberOfWraps = summary.NumberofWraps;

        // Date and time fields are packed decimal, decoded by GetDecFromHexByte.
        int year = GetDecFromHexByte(summary.Year);
        int month = GetDecFromHexByte(summary.Month);
        int day = GetDecFromHexByte(summary.Day);
        int hour = GetDecFromHexByte(summary.Hour);
        int minute = GetDecFromHexByte(summary.Minute);
        int second = GetDecFromHexByte(summary.Second);
        // Two-digit years from 97 up map to 19xx and the rest to 20xx: 98 gives 1998 and 05 gives
        // 2005.
        if (year >= 97)
        {
          year += 1900;
        }
        else
        {
          year += 2000;
        }

        rec.MeasStartTime = new DateTime(year, month, day, hour, minute, second);
        // Seconds elapsed since GalneRo.Epoch.
        rec.StartTimeSeconds = (uint)(rec.MeasStartTime - GalneRo.Epoch).TotalSeconds;

        // Raw summary levels are converted to metres, then to the record's selected units.
        rec.OvAminX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminXaxis, rec.Integration), rec);
        rec.OvAmaxX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxXaxis, rec.Integration), rec);
        rec.OvAmpX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpXaxis, rec.Integration), rec);
        rec.OvAeqX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqXaxis, rec.Integration), rec);

        rec.OvAminY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminYaxis, rec.Integration), rec);
        rec.OvAmaxY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxYaxis, rec.Integration), rec);
        rec.OvAmpY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpYaxis, rec.Integration), rec);
        rec.OvAeqY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqYaxis, rec.Integration), rec);

        rec.OvAminZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminZaxis, rec.Integration), rec);
        rec.OvAmaxZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxZaxis, rec.Integration), rec);
        rec.OvAmpZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpZaxis, rec.Integration), rec);
        rec.OvAeqZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqZaxis, rec.Integration), rec);

        rec.OvAminSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminSum, rec.Integration), rec);
        rec.OvAmaxSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxSum, rec.Integration), rec);
        rec.OvAmpSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpSum, rec.Integration), rec);
        rec.OvAeqSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqSum, rec.Integration), rec);

        rec.OvVdvX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvX, rec.Integration), rec);
        rec.OvVdvY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvY, rec.Integration), rec);
        rec.OvVdvZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvZ, rec.Integration), rec);
        rec.OvVdvSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvSum, rec.Integration), rec);

        // Needs the OvAeq values set just above and the Sum factors from setup.
        SetAeqk(rec);

        int secs = summary.RunSeconds;
        int mins = summary.RunMinutes;
        int hrs = summary.RunHours;

        // Taken directly from the summary without the slot cap, this replaces the value set by
        // ReadMaxLimitedTimeHistorySamplesFromFile and feeds the merge end time and A8.
        rec.RunTimeSeconds = hrs * 3600 + mins * 60 + secs;

        if (rec.Mode == OperatingMode.WholeBody)
        {
          // Whole-body records also get crest factors and a whole-body A8 from this run time.
          GetCrestFactorForWholeBody(rec);
          rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
        }
        var tmp = summary.RunInterrupted;
        rec.RunInterrupted = ((tmp > 0) ? true : false);
        rec.FileID = summary.FileID;

        ret = true;
      }
      catch (Exception e)
      {
        string.Format(@"Exception occurred during processing of final section of the Hvm data file. Exc: {0}", e.Message);
      }

      return ret;
    }

    /// <summary>
    /// Reads the stored run time and returns how many whole slots of timeHistoryPeriod seconds it
    /// covers, capped to buffer capacity. It also sets rec.RunTimeSeconds to the capped time.
    /// </summary>
    int ReadMaxLimitedTimeHistorySamplesFromFile(FileStream fs, IDataRecordInfo dataRec, int timeHistoryPeriod)
    {
      int timeHistoryLength = 0;
      
      fs.Seek(dataRec.StartPos + RunTimeOffset + FileVersionOffset, SeekOrigin.Begin);
      byte[] runTimeData = new byte[RunTimeSize];
      fs.Read(runTimeData, 0, RunTimeSize);
      // Seconds, minutes and hours are three consecutive little-endian Int16 values.
      int secs = BitConverter.ToInt16(runTimeData, 0);
      int mins = BitConverter.ToInt16(runTimeData, 2);
      int hrs = BitConverter.ToInt16(runTimeData, 4);
      int runTimeSeconds = hrs * 3600 + mins * 60 + secs;
      HvmRecord rec = dataRec.Record as HvmRecord;
      if (rec != null)
      {
        // With peaks and a 60 s period the cap is 120 * 60 = 7200 s, so a 3 hour run gives 120
        // slots; without peaks, 90 minutes gives 5400 s and 90 slots.
        int maxTimeSeconds = ((rec.StorePeak == StorePeakEn.Peak) ? 120 : 240) * timeHistoryPeriod;
        rec.RunTimeSeconds = (runTimeSeconds > maxTimeSeconds) ? maxTimeSeconds : runTimeSeconds;
        timeHistoryLength = rec.RunTimeSeconds;
      }

      // Integer division drops partial slots: 125 s at 60 s gives 2. A zero period throws
      // DivideByZeroException, and a non-Hvm record gives 0.
      return (timeHistoryLength / timeHistoryPeriod);
    }

    /// <summary>
    /// Looks for an 8-byte "Version:" tag followed by a 4-byte float at the very end of the file.
    /// </summary>
    string ReadFwVersionFromFile(FileStream fs)
    {
      string version = string.Empty;

      int searchPositioin = "Version:".Length;
      searchPositioin += 4;	//size of uint32

      // Seeks 12 bytes before the end, the tag length plus the float.
      fs.Seek(-searchPositioin, SeekOrigin.End);

      byte[] dataBuffer = new byte["Version:".Length];
      fs.Read(dataBuffer, 0, "Version:".Length);

      if (Encoding.ASCII.GetString(dataBuffer) == "Version:")
      {
        byte[] sArray = new byte[4];
        fs.Read(sArray, 0, 4);
        float v = BitConverter.ToSingle(sArray, 0);

        version = $"{v}";
      }
      else
      {
        // Returned when the tag is absent, so the caller does not look it up again.
        version = "not reported";
      }

      return version;
    }

    /// <summary>
    /// Scans a 200-byte window that starts 100 bytes before startPos, or at 0 near the file start,
    /// and returns the absolute position of the first 52 or 53 byte. It returns -1 when there is
    /// none.
    /// </summary>
    int SearchForRecordBegin(FileStream fs, int startPos)
    {
      int offset = startPos > 100 ? startPos - 100 : 0;
      byte[] dataBuffer = new byte[200];

      fs.Seek(offset, SeekOrigin.Begin);
      // Near the end of the file fewer bytes may be read; the rest of the new buffer stays zero
      // and never matches.
      fs.Read(dataBuffer, 0, 200);

      for (int i = 0; i < 200; i++)
      {
        // The first match wins, so a marker-valued byte earlier in the window is taken as the
        // record start.
        if (dataBuffer[i] == 52 || dataBuffer[i] == 53)
        {
          return offset + i;
        }
      }
      // did not find begin text
      return -1;
    }

    /// <summary>
    /// Crest factor is the peak-to-Aeq ratio in dB, set for each axis and the sum.
    /// </summary>
    void GetCrestFactorForWholeBody(HvmRecord rec)
    {
      if (rec.SelectedUnits == HvmUnits.dB)
      {
        // dB values go back to linear with reference * 10^(dB/20); the reference cancels in the
        // ratio, so peak 130 dB against Aeq 120 dB gives 10 dB.
        float mp = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAmpX / 20);
        float eq = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAeqX / 20);
        rec.OvCFmpX = (float)(20 * Math.Log10(mp / eq));

        mp = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAmpY / 20);
        eq = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAeqY / 20);
        rec.OvCFmpY = (float)(20 * Math.Log10(mp / eq));

        mp = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAmpZ / 20);
        eq = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAeqZ / 20);

        rec.OvCFmpZ = (float)(20 * Math.Log10(mp / eq));

        mp = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAmpSum / 20);
        eq = (float)((rec.dBReference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5)) * (float)Math.Pow(10, rec.OvAeqSum / 20);
        rec.OvCFmpSum = (float)(20 * Math.Log10(mp / eq));
      }
      else
      {
        // Linear units: peak 3 with Aeq 1 gives 20 * log10(3) ≈ 9.54 dB.
        rec.OvCFmpX = (float)(20 * Math.Log10(rec.OvAmpX / rec.OvAeqX));
        rec.OvCFmpY = (float)(20 * Math.Log10(rec.OvAmpY / rec.OvAeqY));
        rec.OvCFmpZ = (float)(20 * Math.Log10(rec.OvAmpZ / rec.OvAeqZ));
        rec.OvCFmpSum = (float)(20 * Math.Log10(rec.OvAmpSum / rec.OvAeqSum));
      }
    }

    /// <summary>
    /// Decodes a packed-decimal byte: 0x23 (35) gives 35 / 16 = 2, then 35 - 32 + 20 = 23.
    /// </summary>
    int GetDecFromHexByte(int value)
    {
      int intValue = value;
      int tensFactor = intValue / 16;
      return (intValue - (tensFactor * 16) + (tensFactor * 10));
    }

    /// <summary>
    /// Both values are converted to m/s² using rec's reference, units and integration, combined,
    /// then converted back. If both run times are zero the division gives NaN.
    /// </summary>
    float CombineEq(int srcRunTime, int destRuntime, float srcAeq, float destAeq, HvmRecord rec)
    {
      // Time-weighted energy mean in m/s²: 60 s at 2 and 120 s at 1 gives sqrt((240 + 120) / 180) ≈ 1.414.
      double src = ConvertToMpss(srcAeq, rec.dBReference, rec.SelectedUnits, rec.Integration), dest = ConvertToMpss(destAeq, rec.dBReference, rec.SelectedUnits, rec.Integration);
      double temp = srcRunTime * src * src;
      double temp2 = destRuntime * dest * dest;
      destAeq = ConvertUnitsFromMps2((float)Math.Sqrt((temp + temp2) / (srcRunTime + destRuntime)), rec);
      return destAeq;
    }

    /// <summary>
    /// Run time plays no part here, and the order of the two values does not change the result.
    /// </summary>
    float CombineVDV(float srcAeq, float destAeq, HvmRecord rec)
    {
      // VDV values in m/s² combine as a fourth-root of summed fourth powers: 1 and 1 give about 1.189.
      double temp2 = Math.Pow(ConvertToMpss(srcAeq, rec.dBReference, rec.SelectedUnits, rec.Integration), 4);
      double temp = Math.Pow(ConvertToMpss(destAeq, rec.dBReference, rec.SelectedUnits, rec.Integration), 4);
      destAeq = ConvertUnitsFromMps2((float)Math.Pow(temp + temp2, 0.25), rec);
      return destAeq;
    }

    // Axis-weighted Aeq is the axis sum factor times the overall Aeq in m/s².
    void SetAeqk(HvmRecord rec)
    {
      // Recomputed whenever OvAeq changes, including after a merge.
      rec.AeqkX = ConvertUnitsFromMps2(rec.Sum_X * (float)ConvertToMpss(rec.OvAeqX, rec.dBReference, rec.SelectedUnits, rec.Integration), rec);
      rec.AeqkY = ConvertUnitsFromMps2(rec.Sum_Y * (float)ConvertToMpss(rec.OvAeqY, rec.dBReference, rec.SelectedUnits, rec.Integration), rec);
      rec.AeqkZ = ConvertUnitsFromMps2(rec.Sum_Z * (float)ConvertToMpss(rec.OvAeqZ, rec.dBReference, rec.SelectedUnits, rec.Integration), rec);
    }

    /// <summary>
    /// Folds srcRec's overall metrics into destRec, taking the smaller minimum, the larger maximum
    /// and the larger peak. Aeq is time-weighted and VDV combined by fourth powers, using destRec's
    /// RunTimeSeconds before the caller adds srcRec's.
    /// </summary>
    void MergeOverallMetrics(HvmRecord srcRec, HvmRecord destRec)
    {
      destRec.OvAminX = destRec.OvAminX < srcRec.OvAminX ? destRec.OvAminX : srcRec.OvAminX;
      destRec.OvAminY = destRec.OvAminY < srcRec.OvAminY ? destRec.OvAminY : srcRec.OvAminY;
      destRec.OvAminZ = destRec.OvAminZ < srcRec.OvAminZ ? destRec.OvAminZ : srcRec.OvAminZ;
      destRec.OvAminSum = destRec.OvAminSum < srcRec.OvAminSum ? destRec.OvAminSum : srcRec.OvAminSum;

      destRec.OvAmaxX = destRec.OvAmaxX > srcRec.OvAmaxX ? destRec.OvAmaxX : srcRec.OvAmaxX;
      destRec.OvAmaxY = destRec.OvAmaxY > srcRec.OvAmaxY ? destRec.OvAmaxY : srcRec.OvAmaxY;
      destRec.OvAmaxZ = destRec.OvAmaxZ > srcRec.OvAmaxZ ? destRec.OvAmaxZ : srcRec.OvAmaxZ;
      destRec.OvAmaxSum = destRec.OvAmaxSum > srcRec.OvAmaxSum ? destRec.OvAmaxSum : srcRec.OvAmaxSum;

      destRec.OvAmpX = destRec.OvAmpX < srcRec.OvAmpX ? srcRec.OvAmpX : destRec.OvAmpX;
      destRec.OvAmpY = destRec.OvAmpY < srcRec.OvAmpY ? srcRec.OvAmpY : destRec.OvAmpY;
      destRec.OvAmpZ = destRec.OvAmpZ < srcRec.OvAmpZ ? srcRec.OvAmpZ : destRec.OvAmpZ;
      destRec.OvAmpSum = destRec.OvAmpSum < srcRec.OvAmpSum ? srcRec.OvAmpSum : destRec.OvAmpSum;

      destRec.OvAeqX = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqX, destRec.OvAeqX, destRec);
      destRec.OvAeqY = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqY, destRec.OvAeqY, destRec);
      destRec.OvAeqZ = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqZ, destRec.OvAeqZ, destRec);
      destRec.OvAeqSum = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqSum, destRec.OvAeqSum, destRec);

      destRec.OvVdvX = CombineVDV(srcRec.OvVdvX, destRec.OvVdvX, destRec);
      destRec.OvVdvY = CombineVDV(srcRec.OvVdvY, destRec.OvVdvY, destRec);
      destRec.OvVdvZ = CombineVDV(srcRec.OvVdvZ, destRec.OvVdvZ, destRec);
      destRec.OvVdvSum = CombineVDV(srcRec.OvVdvSum, destRec.OvVdvSum, destRec);

      SetAeqk(destRec);

      if (destRec.Mode == OperatingMode.WholeBody)
        GetCrestFactorForWholeBody(destRec);

      // An interruption in any merged record marks the group head as interrupted and its summary
      // as missing.
      if (srcRec.RunInterrupted == true)
      {
        destRec.RunInterrupted = true;
        destRec.MissingSummary = true;
      }
    }

    bool GenerateHandArmA8Data(HvmRecord record)
    {
      return GetA8ForHandArm(record);
    }

    /// <summary>
    /// Sets 1, 2, 4 and 8 hour equivalent values and the allowed exposure time for each axis and
    /// the sum from OvAeq and RunTimeSeconds. Exposure points are set for the sum only, and any
    /// exception gives false.
    /// </summary>
    bool GetA8ForHandArm(HvmRecord record)
    {
      bool ret = true;

      int time = record.RunTimeSeconds;

      try
      {
        float Aeq = record.OvAeqX;
        // A 2 hour run (7200 s) with Aeq 4 m/s² gives A8 = sqrt(7200 / 28800) * 4 = 2.0 and A4 =
        // sqrt(0.5) * 4 ≈ 2.83.
        record.A1X = GetA8Value(Aeq, time, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A2X = GetA8Value(Aeq, time, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A4X = GetA8Value(Aeq, time, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8X = GetA8Value(Aeq, time, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8ExpX = GetA8ExpTimeMax(Aeq, record.dBReference, record.ExposureReference, record.SelectedUnits, record.Integration);

        Aeq = record.OvAeqY;
        record.A1Y = GetA8Value(Aeq, time, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A2Y = GetA8Value(Aeq, time, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A4Y = GetA8Value(Aeq, time, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8Y = GetA8Value(Aeq, time, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8ExpY = GetA8ExpTimeMax(Aeq, record.dBReference, record.ExposureReference, record.SelectedUnits, record.Integration);

        Aeq = record.OvAeqZ;
        record.A1Z = GetA8Value(Aeq, time, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A2Z = GetA8Value(Aeq, time, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A4Z = GetA8Value(Aeq, time, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8Z = GetA8Value(Aeq, time, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8ExpZ = GetA8ExpTimeMax(Aeq, record.dBReference, record.ExposureReference, record.SelectedUnits, record.Integration);

        Aeq = record.OvAeqSum;
        record.A1Sum = GetA8Value(Aeq, time, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A2Sum = GetA8Value(Aeq, time, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A4Sum = GetA8Value(Aeq, time, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8Sum = GetA8Value(Aeq, time, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
        record.A8ExpSum = GetA8ExpTimeMax(Aeq, record.dBReference, record.ExposureReference, record.SelectedUnits, record.Integration);
        record.PE_Sum = GetExposurePoints(record.A8Sum, record.dBReference, record.ExposureReference, record.SelectedUnits, record.Integration);
      }
      catch
      {
        ret = false;
      }

      return ret;
    }

    /// <summary>
    /// Maps the exposure reference to m/s²; any value other than the three listed gives 2.8.
    /// </summary>
    double GetExpRef(ExposureRef expRef)
    {
      double ret = 0;

      switch (expRef)
      {
        case ExposureRef.R2_5:
          ret = 2.5;
          break;
        case ExposureRef.R4_0:
          ret = 4.0;
          break;
        case ExposureRef.R5_0:
          ret = 5.0;
          break;
        default:
          ret = 2.8;
          break;
      }

      return ret;
    }

    /// <summary>
    /// Hours until the reference is reached, (ref / Aeq)² * 8, rounded to three decimals: ref 2.5
    /// with Aeq 5 gives 2.0.
    /// </summary>
    float GetA8ExpTimeMax(float Aeq, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units, IntMethod integration)
    {
      if (units != HvmUnits.M_PerSecSq)
      {
        Aeq = (float)ConvertToMpss(Aeq, dbRef, units, integration);
      }
      return ((float)(Math.Round(Math.Pow((GetExpRef(expRef) / Aeq), 2) * 8 * 1000, 0) / 1000));
    }

    /// <summary>
    /// Points are (A8 / ref)² * 100: A8 equal to the reference gives 100, and twice the reference
    /// gives 400.
    /// </summary>
    float GetExposurePoints(float A8, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units, IntMethod integration)
    {
      if (units != HvmUnits.M_PerSecSq)
      {
        A8 = (float)ConvertToMpss(A8, dbRef, units, integration);
      }

      return (float)(Math.Pow(A8 / GetExpRef(expRef), 2) * 100);
    }

    /// <summary>
    /// Scales Aeq to an equivalent over the given hours with sqrt(runTime / (hours * 3600)) and
    /// returns it in the selected units. For any unit not matched by the switch it returns the
    /// value as dB.
    /// </summary>
    float GetA8Value(float Aeq, float runTime, float hours, ReferenceLevel dbRef, IntMethod integration, HvmUnits units)
    {
      double sens = 1.0;
      double Aref = 1.0;

      double Aval = 1.8420001e+9;

      // Values at or above 1.842e+9 skip every step and return 1.8420001e+9 unchanged.
      if (Aeq < 1.842e+9)
      {
        if (units != HvmUnits.M_PerSecSq)
        {
          Aeq = (float)ConvertToMpss(Aeq, dbRef, units, integration);
        }

        Aval = Math.Sqrt((double)(runTime / (hours * 3600f))) * Aeq;

        // Linear units return straight away; only values that fall through here reach the dB path.
        switch (units)
        {
          case HvmUnits.M_PerSecSq:
            return (float)Aval;
          case HvmUnits.Cm_PerSecSq:
            return (float)(Aval * 100);
          case HvmUnits.Ft_PerSecSq:
            return (float)(Aval * 3.28084);
          case HvmUnits.Inch_PerSecSq:
            return (float)(Aval * 39.3701);
          case HvmUnits.g:
            return (float)(Aval / 9.80665);
        }

        // dB reference is 10^-6 or 10^-5 m/s².
        Aref = (dbRef == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5);
        if (integration != IntMethod.None)
        {
          // Integration rescales before the log: single divides by 10^-3 and double by 10^-6.
          Aval /= ((integration == IntMethod.Single) ? Math.Pow(10, -3) : Math.Pow(10, -6));
        }

        double temp;
        temp = 1.0;

        if (Aval > 0.0)
        {
          // sens is 1, so its term is zero: 1 m/s² against 10^-6 gives 20 * 6 = 120 dB, and 100 dB
          // against 10^-5.
          temp = Math.Log10(Aval) - Math.Log10(Aref) - Math.Log10(sens);
          if (Math.Abs(temp) < 2e-9)
          {
            temp = 0.0;
          }
        }
        else
        {
          // A non-positive value gives 20 * log10(Aref), e.g. -120 dB for a 10^-6 reference.
          temp = Math.Log10(Aref) - Math.Log10(sens);
        }
        temp *= 20.0;

        Aval = temp;
      }
      return (float)Aval;
    }
  }
}

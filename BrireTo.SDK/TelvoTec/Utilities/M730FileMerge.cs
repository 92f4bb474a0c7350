/*
 * Merges two recordings, each parsed by a SpartanTranslator, into one new output file. It combines
 * their summary data and joins their session log, notes, time-history and sound sections in time
 * order. MergeFiles drives the work: it parses both inputs, checks them with
 * VerifyMergeCompatibility and the Check* methods, builds MergeRecord from the Merge* methods,
 * then writes the output one section at a time. The translators, input records, MergeRecord and
 * In1First live in properties. The Merge* and WriteMerged* methods read that shared state, so they
 * only work after MergeFiles has set it. The output starts with a manifest that is written twice:
 * first as a placeholder, then again with each section's offset, length and CRC once all sections
 * are on disk.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// One instance holds the state of one merge in its properties, so each merge in progress needs
    /// its own instance.
    /// </summary>
    public class M730FileMerge : FileMergeBase, IM730FileMerge
    {
        #region Public Properties

        /// <summary>
        /// Parser for the first input. It is kept after parsing because the section writers read
        /// its FileManifest for the offsets and lengths of the raw sections they copy.
        /// </summary>
        public SpartanTranslator Translate1 { get; set; }
        /// <summary>
        /// Parser for the second input, used the same way as Translate1.
        /// </summary>
        public SpartanTranslator Translate2 { get; set; }
        /// <summary>
        /// First entry of the first input's RecordList. Every Merge* method reads it, so it must be
        /// set before any of them runs.
        /// </summary>
        public SpartanRecord InRecord1 { get; set; }
        /// <summary>
        /// First entry of the second input's RecordList. Every merge step pairs it with InRecord1.
        /// </summary>
        public SpartanRecord InRecord2 { get; set; }
        /// <summary>
        /// Combined record built by MergeFiles. WriteMergedOverallData and WriteMergedNoteData
        /// serialize from it, so it must be complete before they are called.
        /// </summary>
        public SpartanRecord MergeRecord { get; set; }
        /// <summary>
        /// True only when the first input started strictly earlier than the second. It decides
        /// which input supplies start values, pre-calibration and the leading half of every joined
        /// section. Equal start times give false, so the second input is then treated as first.
        /// </summary>
        public bool In1First { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a JObject with Result and Message. A missing input or an existing output throws
        /// ArgumentException to the caller before the try block. Failures after that point are
        /// reported through the returned object, and so are a compatibility mismatch and records
        /// that are not SpartanRecord.
        /// </summary>
        public override async Task<JObject> MergeFiles(string in1, string in2, string mergeFile)
        {
            JObject result = new JObject();
            string tempString;
            if (!File.Exists(in1))
            {
                tempString = "Input file does not exist!";
                result["Result"] = false;
                result["Message"] = $"{tempString} [{in1}]";
                throw new ArgumentException(tempString, nameof(in1));
            }
            if (!File.Exists(in2))
            {
                tempString = "Input file does not exist!";
                result["Result"] = false;
                result["Message"] = $"{tempString} [{in2}]";
                throw new ArgumentException(tempString, nameof(in2));
            }
            // The output is opened later with FileMode.Create, which would truncate an existing
            // file, so that case is rejected here.
            if (File.Exists(mergeFile))
            {
                tempString = "Output file already exists!";
                result["Result"] = false;
                result["Message"] = $"{tempString} [{mergeFile}]";
                throw new ArgumentException(tempString, nameof(mergeFile));
            }
            try
            {
                // New translators are created for each call. Their FileManifest values are read by
                // the section writers, so they must stay in place until writing ends.
                Translate1 = new SpartanTranslator();
                Translate2 = new SpartanTranslator();
                var inputFile1 = Translate1.TranslateFileComplete(in1, SpartanFileBlock.Overall | SpartanFileBlock.Note, 0, 1);
                var inputFile2 = Translate2.TranslateFileComplete(in2, SpartanFileBlock.Overall | SpartanFileBlock.Note, 0, 1);
                // The ?. guards only against a null first entry. An empty RecordList throws, and
                // that exception is reported through the result by the catch below.
                var rec1 = inputFile1.Item2.RecordList[0]?.Record;
                var rec2 = inputFile2.Item2.RecordList[0]?.Record;
                // Both first entries must be SpartanRecord. Anything else, including a null entry,
                // gives the "Unable to parse input files" result without the output path being
                // touched.
                if (rec1 is SpartanRecord && rec2 is SpartanRecord)
                {
                    InRecord1 = (SpartanRecord)rec1;
                    InRecord2 = (SpartanRecord)rec2;
                    // All incompatibilities are gathered into one message. On failure nothing is
                    // written, and that message becomes the result's Message.
                    var verify = VerifyMergeCompatibility(rec1, rec2);
                    if (verify.result)
                    {
                        // Must be set before the initializer below, because MergeOverallData, both
                        // calibration merges and MergeNotesData read In1First.
                        In1First = InRecord1.OverallData.startTime < InRecord2.OverallData.startTime;
                        // Initializer expressions run in order, and each merge is awaited in turn.
                        // Measurement settings, system settings and device info come from the
                        // first input whichever recording is earlier. VerifyMergeCompatibility has
                        // already required the checked measurement settings to match.
                        MergeRecord = new SpartanRecord(100000)
                        {
                            FilePath = mergeFile,
                            DataFileName = Path.GetFileName(mergeFile),
                            MeasSettings = InRecord1.MeasSettings,
                            SysSettings = InRecord1.SysSettings,                            
                            DeviceInfo = InRecord1.DeviceInfo,
                            OverallData = await MergeOverallData().ConfigureAwait(false),
                            ObaData = await MergeObaData().ConfigureAwait(false),
                            ExcdData = await MergeExceedanceData().ConfigureAwait(false),
                            PreCal = await MergePreCalibrationData().ConfigureAwait(false),
                            PostCal = await MergePostCalibrationData().ConfigureAwait(false),
                            Notes = await MergeNotesData().ConfigureAwait(false),
                            MetaRec = new SpartanMetaRecord()
                        };
                        // The manifest starts with default entries. Offsets, lengths and tags are
                        // filled in below as the sections are written, and the footer CRC is set
                        // last.
                        var manifest = await CreateManifest().ConfigureAwait(false);
                        manifest.blockHeader.length = Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.NumManifestEntries;
                        // The using block disposes the stream before an exception reaches the
                        // catch below, so the catch can delete the partly written file.
                        using (var outStream = new FileStream(mergeFile, FileMode.Create))
                        {
                            //Write Manifest
                            await WriteManifest(outStream, manifest).ConfigureAwait(false);
                            // The placeholder manifest written above reserves its fixed-size space
                            // at the start of the file, so this position is where the overall
                            // section begins. Every section follows the same pattern: record
                            // Position as startOffset, write, then store the difference as length.
                            // Positions are cast to int, so offsets and lengths must fit in int
                            // range.
                            manifest.overallManifestEntry.startOffset = (int)outStream.Position;
                            manifest.overallManifestEntry.tag = 0;
                            //write data to file
                            await WriteMergedOverallData(outStream).ConfigureAwait(false);
                            // Length is the number of bytes the writer just added. For example, a
                            // start of 200 and a Position of 1700 afterwards give 1500.
                            manifest.overallManifestEntry.length = (int)outStream.Position - manifest.overallManifestEntry.startOffset;
                            //Session Log Blocks
                            manifest.sessionLogManifestEntry.startOffset = (int)outStream.Position;
                            // Tags 0 to 4 number the manifest entries in the order their sections
                            // are written. When a writer adds nothing, its entry gets length 0 and
                            // an offset equal to the next section's.
                            manifest.sessionLogManifestEntry.tag = 1;
                            await WriteMergedSessionLogData(outStream).ConfigureAwait(false);
                            manifest.sessionLogManifestEntry.length = (int)outStream.Position - manifest.sessionLogManifestEntry.startOffset;
                            manifest.notesManifestEntry.startOffset = (int)outStream.Position;
                            manifest.notesManifestEntry.tag = 2;
                            await WriteMergedNoteData(outStream).ConfigureAwait(false);
                            manifest.notesManifestEntry.length = (int)outStream.Position - manifest.notesManifestEntry.startOffset;
                            //Time History Blocks
                            manifest.timeHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.timeHistManifestEntry.tag = 3;
                            await WriteMergedTimeHistoryData(outStream).ConfigureAwait(false);
                            manifest.timeHistManifestEntry.length = (int)outStream.Position - manifest.timeHistManifestEntry.startOffset;
                            //Sound Data Blocks
                            manifest.soundRecordsManifestEntry.startOffset = (int)outStream.Position;
                            manifest.soundRecordsManifestEntry.tag = 4;
                            await WriteMergedSoundRecords(outStream).ConfigureAwait(false);
                            manifest.soundRecordsManifestEntry.length = (int)outStream.Position - manifest.soundRecordsManifestEntry.startOffset;
                            //re-write manifest updating length & tables
                            var manifestBytes = LDConvert.StructToByteArray(manifest);
                            // Size of the manifest entry table: one entry's marshalled size times
                            // NumManifestEntries.
                            var manifestByteSize = (Marshal.SizeOf(manifest.overallManifestEntry) * SpartanConstants.NumManifestEntries);
                            // The CRC covers only the entry table, which follows the file info
                            // header and the block header in the serialized manifest.
                            // manifestBytes is taken after every entry is filled, so the CRC
                            // reflects the final offsets and lengths.
                            manifest.blockFooter.crc = Crc.Crc16(0, manifestBytes, SpartanFileHeaderSize + SpartanBlockHeaderSize, manifestByteSize);
                            // The second write seeks back to offset 0 and overwrites the
                            // placeholder. The manifest struct keeps the same size, so no section
                            // data is overwritten.
                            await WriteManifest(outStream, manifest).ConfigureAwait(false);
                            outStream.Close();
                            result["Result"] = true;
                            result["Message"] = $"Files merged successfully";
                        }
                        // MetaRec is updated only after the file has been written and closed. It
                        // is not part of the written data, and it stays unchanged when any write
                        // throws.
                        MergeRecord.MetaRec.IsMerged = true;
                        MergeRecord.MetaRec.MergeSources.Add(in1);
                        MergeRecord.MetaRec.MergeSources.Add(in2);
                    }
                    else
                    {
                        // Message holds the newline-separated list from VerifyMergeCompatibility,
                        // and no output file is created.
                        result["Result"] = false;
                        result["Message"] = verify.issue ?? "";
                    }
                }
                else
                {
                    result["Result"] = false;
                    result["Message"] = "Unable to parse input files";
                }
            }
            catch (Exception e)
            {
                // Every exception inside the merge ends up here and is not rethrown. It is reported
                // through the result, and any partly written output file is removed.
                e.ToFullExceptionString();
                // Message receives only the exception's own message.
                result["Result"] = false;
                result["Message"] = e.Message;
                // If the failure came before FileMode.Create, nothing exists at this path and
                // nothing is deleted.
                if (File.Exists(mergeFile))
                {
                    File.Delete(mergeFile);
                }
            }
            return result;
        }

        /// <summary>
        /// Every check runs with no short-circuit, so the issue string lists each mismatch in a
        /// fixed order, one per line. For example, a weighting mismatch plus an OBA mismatch gives
        /// "Weight settings mismatch." and "Oba settings mismatch.", each followed by
        /// Environment.NewLine. If either record is not a SpartanRecord, the result is false with
        /// an empty string.
        /// </summary>
        public override (bool result, string issue) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2)
        {
            bool verify = false;
            string errorString = string.Empty;
            string eol = Environment.NewLine;
            if (record1 is SpartanRecord rec1 && record2 is SpartanRecord rec2)
            {
                var meas1 = rec1.MeasSettings;
                var meas2 = rec2.MeasSettings;
                // CheckForOverlap returns true when the runs are disjoint, so false here is the
                // overlapping case.
                var overlapVerify = CheckForOverlap(rec1, rec2);
                if (!overlapVerify)
                {
                    errorString += "File run times overlap." + eol;
                }
                var weightingVerify = CheckWeightSettings(meas1, meas2);
                if (!weightingVerify)
                {
                    errorString += "Weight settings mismatch." + eol;
                }
                var obaVerify = CheckObaSettings(meas1, meas2);
                if (!obaVerify)
                {
                    errorString += "Oba settings mismatch." + eol;
                }
                var timeHistVerify = CheckTimeHistorySettings(meas1, meas2);
                if (!timeHistVerify)
                {
                    errorString += "Time History settings mismatch." + eol;
                }
                var exceedVerify = CheckExceedanceSettings(meas1, meas2);
                if (!exceedVerify)
                {
                    errorString += "Exceedance settings mismatch." + eol;
                }
                var soundVerify = CheckSoundRecordingSettings(meas1, meas2);
                if (!soundVerify)
                {
                    errorString += "Sound Recording settings mismatch." + eol;
                }
                var virtDosVerify = CheckVirtualDosimeterSettings(meas1, meas2);
                if (!virtDosVerify)
                {
                    errorString += "Virtual Dosimeter settings mismatch." + eol;
                }                
                // Compatible only when all seven checks pass.
                verify = overlapVerify && weightingVerify && obaVerify && timeHistVerify && exceedVerify && soundVerify && virtDosVerify;                
            }
            return (verify, errorString);
        }

        /// <summary>
        /// True when one run ends strictly before the other starts, in either order. Touching edges
        /// count as overlap: if rec1 stops exactly when rec2 starts, both strict comparisons fail
        /// and the result is false.
        /// </summary>
        public virtual bool CheckForOverlap(SpartanRecord rec1, SpartanRecord rec2)
        {
            return rec1.OverallData.startTime > rec2.OverallData.stopTime || rec1.OverallData.stopTime < rec2.OverallData.startTime;
        }
        /// <summary>
        /// Frequency, time and peak weighting must all be equal. No enable flag applies here.
        /// </summary>
        public virtual bool CheckWeightSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            return meas1.FrequencyWeighting == meas2.FrequencyWeighting &&
                   meas1.TimeWeighting == meas2.TimeWeighting &&
                   meas1.PeakWeighting == meas2.PeakWeighting;
        }
        public virtual bool CheckObaSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // && binds tighter than ||. The settings are compatible when both have OBAEnable 0, or
            // when both the enable values and the OBA frequency weighting match. One enabled and
            // one disabled fails: OBAEnable 1 against 0 gives false whatever the weighting.
            return meas1.OBAEnable == 0 && meas2.OBAEnable == 0 ||
                   meas1.OBAEnable == meas2.OBAEnable && meas1.OBAFreqWeight == meas2.OBAFreqWeight;
        }
        public virtual bool CheckTimeHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both disabled passes whatever the flags and period are. Otherwise the enable value,
            // flags and period must all match.
            return meas1.TimeHistoryEnable == 0 && meas2.TimeHistoryEnable == 0 ||
                   meas1.TimeHistoryEnable == meas2.TimeHistoryEnable && meas1.TimeHistoryFlags == meas2.TimeHistoryFlags &&
                   meas1.TimeHistoryPeriod == meas2.TimeHistoryPeriod;
        }
        public virtual bool CheckExceedanceSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Compared with no enable flag: every SPL and peak threshold must match exactly.
            return meas1.SPL1 == meas2.SPL1 && meas1.SPL2 == meas2.SPL2 && meas1.Peak1 == meas2.Peak1 && meas1.Peak2 == meas2.Peak2 && meas1.Peak3 == meas2.Peak3;
        }
        public virtual bool CheckSoundRecordingSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Same pattern as the OBA check. Both disabled passes; otherwise the enable value,
            // event and pre-event periods, minimum interval, trigger level and trigger source must
            // all match.
            return meas1.EventSoundRecEnable == 0 && meas2.EventSoundRecEnable == 0 ||
                   meas1.EventSoundRecEnable == meas2.EventSoundRecEnable && meas1.SoundRecEventPeriod == meas2.SoundRecEventPeriod &&
                   meas1.SoundRecPreEventPeriod == meas2.SoundRecPreEventPeriod && meas1.SoundRecMinInterval == meas2.SoundRecMinInterval &&
                   meas1.SoundRecTrigLvl == meas2.SoundRecTrigLvl && meas1.SoundRecTrigSrc == meas2.SoundRecTrigSrc;
        }
        /// <summary>
        /// Compares config select, exchange rate, threshold and criterion for each dosimeter index
        /// below NumVirtDos. The float fields are compared with exact equality.
        /// </summary>
        public virtual bool CheckVirtualDosimeterSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            //verify criterion, threshold, exchange rate and config are the same
            bool result = true;
            // The loop condition ends the loop after the first index that mismatches, because
            // result can only change from true to false.
            for (int i = 0; i < SpartanConstants.NumVirtDos && result; i++)
            {
                int VdConfig1 = 0;
                int VdConfig2 = 0;
                ExchangeRateId_t VdExch1 = 0;
                ExchangeRateId_t VdExch2 = 0;
                float VdThreshold1 = 0;
                float VdThreshold2 = 0;
                float VdCriterion1 = 0;
                float VdCriterion2 = 0;
                switch (i)
                {
                    case 0:
                        VdConfig1 = meas1.Dos1ConfigSelect;
                        VdConfig2 = meas2.Dos1ConfigSelect;
                        VdExch1 = meas1.Dos1ExchangeRate;
                        VdExch2 = meas2.Dos1ExchangeRate;
                        VdThreshold1 = meas1.Dos1ThresholdLevel;
                        VdThreshold2 = meas2.Dos1ThresholdLevel;
                        VdCriterion1 = meas1.Dos1CriterionLevel;
                        VdCriterion2 = meas2.Dos1CriterionLevel;
                        break;
                    case 1:
                        VdConfig1 = meas1.Dos2ConfigSelect;
                        VdConfig2 = meas2.Dos2ConfigSelect;
                        VdExch1 = meas1.Dos2ExchangeRate;
                        VdExch2 = meas2.Dos2ExchangeRate;
                        VdThreshold1 = meas1.Dos2ThresholdLevel;
                        VdThreshold2 = meas2.Dos2ThresholdLevel;
                        VdCriterion1 = meas1.Dos2CriterionLevel;
                        VdCriterion2 = meas2.Dos2CriterionLevel;
                        break;
                    case 2:
                        VdConfig1 = meas1.Dos3ConfigSelect;
                        VdConfig2 = meas2.Dos3ConfigSelect;
                        VdExch1 = meas1.Dos3ExchangeRate;
                        VdExch2 = meas2.Dos3ExchangeRate;
                        VdThreshold1 = meas1.Dos3ThresholdLevel;
                        VdThreshold2 = meas2.Dos3ThresholdLevel;
                        VdCriterion1 = meas1.Dos3CriterionLevel;
                        VdCriterion2 = meas2.Dos3CriterionLevel;
                        break;
                    // Index 3 and any higher index read the Dos4 fields.
                    default:
                        VdConfig1 = meas1.Dos4ConfigSelect;
                        VdConfig2 = meas2.Dos4ConfigSelect;
                        VdExch1 = meas1.Dos4ExchangeRate;
                        VdExch2 = meas2.Dos4ExchangeRate;
                        VdThreshold1 = meas1.Dos4ThresholdLevel;
                        VdThreshold2 = meas2.Dos4ThresholdLevel;
                        VdCriterion1 = meas1.Dos4CriterionLevel;
                        VdCriterion2 = meas2.Dos4CriterionLevel;
                        break;
                }
                // &= keeps a false result once it is set. Together with the loop condition, the
                // remaining dosimeters are then skipped.
                result &= VdConfig1 == VdConfig2 && VdExch1 == VdExch2 &&
                VdThreshold1 == VdThreshold2 && VdCriterion1 == VdCriterion2;
            }
            return result;
        }

        /// <summary>
        /// Builds the combined summary. Start values come from the earlier recording and stop
        /// values from the later one; counters and overload duration are summed; flags are ORed;
        /// detectors are merged per weighting; the twa entries are combined. Both inputs need at
        /// least NumWeightings detectors and NumVirtDos twa entries, or indexing throws and
        /// MergeFiles reports the failure in its result.
        /// </summary>
        public virtual async Task<OverallDataSpartan_t> MergeOverallData()
        {
            // New arrays sized by the constants, so the output layout does not depend on the
            // inputs' array lengths.
            OverallDataSpartan_t mergedData = new OverallDataSpartan_t
            {
                detectors = new DetectorTs_t[SpartanConstants.NumWeightings],
                twa = new Twa_t[SpartanConstants.NumVirtDos]
            };
            // Start comes from the recording that began first and stop from the other one. For
            // disjoint runs, the merged span covers both runs and the gap between them.
            if (In1First)
            {
                mergedData.startTime = InRecord1.OverallData.startTime;
                mergedData.startBattRunTimeEst = InRecord1.OverallData.startBattRunTimeEst;
                mergedData.stopTime = InRecord2.OverallData.stopTime;
                mergedData.stopBattRunTimeEst = InRecord2.OverallData.stopBattRunTimeEst;
            }
            else
            {
                mergedData.startTime = InRecord2.OverallData.startTime;
                mergedData.startBattRunTimeEst = InRecord2.OverallData.startBattRunTimeEst;
                mergedData.stopTime = InRecord1.OverallData.stopTime;
                mergedData.stopBattRunTimeEst = InRecord1.OverallData.stopBattRunTimeEst;
            }
            // Counters and overload duration are summed across the two runs.
            mergedData.overallBumpCount = InRecord1.OverallData.overallBumpCount + InRecord2.OverallData.overallBumpCount;
            mergedData.overallMotionCount = InRecord1.OverallData.overallMotionCount + InRecord2.OverallData.overallMotionCount;
            mergedData.overallCount = InRecord1.OverallData.overallCount + InRecord2.OverallData.overallCount;
            // Bitwise OR, so a flag set in either input is set in the result.
            mergedData.overallFlags = InRecord1.OverallData.overallFlags | InRecord2.OverallData.overallFlags;
            mergedData.overloadCount = InRecord1.OverallData.overloadCount + InRecord2.OverallData.overloadCount;
            mergedData.overloadDuration = InRecord1.OverallData.overloadDuration + InRecord2.OverallData.overloadDuration;
            for (int i = 0; i < SpartanConstants.NumWeightings; i++)
            {
                mergedData.detectors[i] = await MergeDetectors(InRecord1.OverallData.detectors[i], InRecord2.OverallData.detectors[i]).ConfigureAwait(false);
            }
            for (int i = 0; i < SpartanConstants.NumVirtDos; i++)
            {
                // dosefract is summed, and a carry from that sum goes into dose below.
                mergedData.twa[i].dosefract = InRecord1.OverallData.twa[i].dosefract + InRecord2.OverallData.twa[i].dosefract;
                mergedData.twa[i].dose = InRecord1.OverallData.twa[i].dose + InRecord2.OverallData.twa[i].dose;
                // UInt64.MaxValue minus the first fraction is the headroom left before the sum
                // exceeds UInt64.MaxValue. When the second fraction is larger, 1 is carried into
                // dose. For example, a first fraction of UInt64.MaxValue - 5 and a second of 10
                // leave a headroom of 5, which is less than 10, so dose gains 1.
                if ((UInt64.MaxValue - InRecord1.OverallData.twa[i].dosefract) < InRecord2.OverallData.twa[i].dosefract)
                {
                    mergedData.twa[i].dose += 1;
                }
                // The merged count is the sum of both counts. Each count also weights its input's
                // level in the average below.
                mergedData.twa[i].count = InRecord1.OverallData.twa[i].count + InRecord2.OverallData.twa[i].count;
                UInt64 count1 = InRecord1.OverallData.twa[i].count;
                // The merged level is the count-weighted mean of both levels. For example, 80 over
                // 100 counts and 90 over 300 counts gives (8000 + 27000) / 400 = 87.5. If both
                // counts are zero the level is 0.
                double totalLevelAvg = (double)InRecord1.OverallData.twa[i].level * count1;
                UInt64 count2 = InRecord2.OverallData.twa[i].count;
                totalLevelAvg += (double)InRecord2.OverallData.twa[i].level * count2;
                mergedData.twa[i].time = InRecord1.OverallData.twa[i].time + InRecord2.OverallData.twa[i].time;
                mergedData.twa[i].level = mergedData.twa[i].count == 0 ? 0f : (float)(totalLevelAvg / mergedData.twa[i].count);
                // The stored time is the merged count times OverallUpdateTime, not the sum of the
                // two input times.
                mergedData.twa[i].time = mergedData.twa[i].count * SpartanConstants.OverallUpdateTime;
            }
            return mergedData;
        }
        /// <summary>
        /// Merges each OBA bin of one input with the same bin of the other using MergeDetectors.
        /// Both inputs' oba arrays need NumObaAllBins entries.
        /// </summary>
        public virtual async Task<ObaData48Bins_t> MergeObaData()
        {
            ObaData48Bins_t mergedData = new ObaData48Bins_t
            {
                oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
            };
            for (int i = 0; i < SpartanConstants.NumObaAllBins; i++)
            {
                mergedData.oba[i] = await MergeDetectors(InRecord1.ObaData.oba[i], InRecord2.ObaData.oba[i]);
            }
            return mergedData;
        }
        /// <summary>
        /// Adds count and duration for each exceedance slot across the two inputs.
        /// </summary>
        public virtual Task<ExcdDataSpartan_t> MergeExceedanceData()
        {
            ExcdDataSpartan_t mergedData = new ExcdDataSpartan_t
            {
                excd = new ExceedanceDataRecordSpartan_t[SpartanConstants.NumExcd]
            };

            // If either input has no excd array, the result keeps its new default entries instead
            // of copying the other side.
            if (InRecord1.ExcdData.excd != null && InRecord2.ExcdData.excd != null)
            {
                for (int i = 0; i < SpartanConstants.NumExcd; i++)
                {
                    mergedData.excd[i].count = InRecord1.ExcdData.excd[i].count + InRecord2.ExcdData.excd[i].count;
                    mergedData.excd[i].duration = InRecord1.ExcdData.excd[i].duration + InRecord2.ExcdData.excd[i].duration;
                }
            }
            return Task.FromResult(mergedData);
        }
        /// <summary>
        /// Pre-calibration comes from the earlier recording.
        /// </summary>
        public virtual Task<PrePostCalSpartan_v2_t> MergePreCalibrationData()
        {
            return Task.FromResult(In1First ? InRecord1.PreCal : InRecord2.PreCal);
        }
        /// <summary>
        /// Post-calibration comes from the later recording, mirroring MergePreCalibrationData.
        /// </summary>
        public virtual Task<PrePostCalSpartan_v2_t> MergePostCalibrationData()
        {
            return Task.FromResult(In1First ? InRecord2.PostCal : InRecord1.PostCal);
        }
        /// <summary>
        /// For each of fast, slow, impulse and peak, keeps the larger max with its tmax and the
        /// smaller min with its tmin, so each extreme stays paired with its own time. Ties go to
        /// det1. linear.level is the sum of both levels, and the other linear fields keep their
        /// defaults.
        /// </summary>
        public virtual Task<DetectorTs_t> MergeDetectors(DetectorTs_t det1, DetectorTs_t det2)
        {
            DetectorTs_t mergedData = new DetectorTs_t();

            // Example: det1 fast max 95 at tmax 10 and det2 fast max 97 at tmax 50 give max 97
            // with tmax 50.
            if (det1.fast.max >= det2.fast.max)
            {
                mergedData.fast.max = det1.fast.max;
                mergedData.fast.tmax = det1.fast.tmax;
            }
            else
            {
                mergedData.fast.max = det2.fast.max;
                mergedData.fast.tmax = det2.fast.tmax;
            }

            if (det1.fast.min <= det2.fast.min)
            {
                mergedData.fast.min = det1.fast.min;
                mergedData.fast.tmin = det1.fast.tmin;
            }
            else
            {
                mergedData.fast.min = det2.fast.min;
                mergedData.fast.tmin = det2.fast.tmin;
            }

            if (det1.slow.max >= det2.slow.max)
            {
                mergedData.slow.max = det1.slow.max;
                mergedData.slow.tmax = det1.slow.tmax;
            }
            else
            {
                mergedData.slow.max = det2.slow.max;
                mergedData.slow.tmax = det2.slow.tmax;
            }

            if (det1.slow.min <= det2.slow.min)
            {
                mergedData.slow.min = det1.slow.min;
                mergedData.slow.tmin = det1.slow.tmin;
            }
            else
            {
                mergedData.slow.min = det2.slow.min;
                mergedData.slow.tmin = det2.slow.tmin;
            }

            if (det1.impulse.max >= det2.impulse.max)
            {
                mergedData.impulse.max = det1.impulse.max;
                mergedData.impulse.tmax = det1.impulse.tmax;
            }
            else
            {
                mergedData.impulse.max = det2.impulse.max;
                mergedData.impulse.tmax = det2.impulse.tmax;
            }

            if (det1.impulse.min <= det2.impulse.min)
            {
                mergedData.impulse.min = det1.impulse.min;
                mergedData.impulse.tmin = det1.impulse.tmin;
            }
            else
            {
                mergedData.impulse.min = det2.impulse.min;
                mergedData.impulse.tmin = det2.impulse.tmin;
            }

            if (det1.peak.max >= det2.peak.max)
            {
                mergedData.peak.max = det1.peak.max;
                mergedData.peak.tmax = det1.peak.tmax;
            }
            else
            {
                mergedData.peak.max = det2.peak.max;
                mergedData.peak.tmax = det2.peak.tmax;
            }

            if (det1.peak.min <= det2.peak.min)
            {
                mergedData.peak.min = det1.peak.min;
                mergedData.peak.tmin = det1.peak.tmin;
            }
            else
            {
                mergedData.peak.min = det2.peak.min;
                mergedData.peak.tmin = det2.peak.tmin;
            }

            mergedData.linear.level = det1.linear.level + det2.linear.level;
            return Task.FromResult(mergedData);
        }
        /// <summary>
        /// Joins the notes with the earlier recording's notes first. Each input's notes keep their
        /// own order.
        /// </summary>
        public virtual Task<IList<string>> MergeNotesData()
        {
            IList<string> list1 = In1First ? InRecord1.Notes : InRecord2.Notes;
            IList<string> list2 = In1First ? InRecord2.Notes : InRecord1.Notes;
            IList<string> mergedNotes = list1.Concat(list2).ToList();
            return Task.FromResult(mergedNotes);
        }
        /// <summary>
        /// Returns a manifest with its headers and footer set and its entries left at default
        /// values. MergeFiles fills in the entries and the footer CRC while writing. The block
        /// header length is the size of the entry table.
        /// </summary>
        public virtual async Task<ManifestBlockSpartan_t> CreateManifest()
        {
            ManifestBlockSpartan_t man = new ManifestBlockSpartan_t
            {
                manifestHeader = await CreateFileInfoHeader(BlockTagSpartan.Manifest, SpartanConstants.ManifestVersion, SpartanConstants.ManifestString).ConfigureAwait(false),
                blockHeader = await CreateBlockHeader(BlockTagSpartan.Manifest, SpartanConstants.ManifestVersion, Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.NumManifestEntries).ConfigureAwait(false),
                blockFooter = await CreateBlockFooter(BlockTagSpartan.Manifest).ConfigureAwait(false)
            };
            return man;
        }
        /// <summary>
        /// Header tags add 730000000 to the block tag, while CreateBlockFooter subtracts the same
        /// amount for end tags, so both can be traced back to one block tag. crc is 0 here, and
        /// none of the writers in this class change it.
        /// </summary>
        public virtual Task<FileInfoHeaderSpartan_t> CreateFileInfoHeader(BlockTagSpartan blockTag, int version, string name, int size = 0)
        {
            FileInfoHeaderSpartan_t fileHead = new FileInfoHeaderSpartan_t
            {
                name = name,
                tag = (int)blockTag + 730000000,
                ver = version,
                size = size,
                crc = 0
            };
            return Task.FromResult(fileHead);
        }
        /// <summary>
        /// Uses the same tag offset as CreateFileInfoHeader. length defaults to 0; callers that
        /// write payloads of varying size set it afterwards from the real byte count.
        /// </summary>
        public virtual Task<BlockHeaderSpartan_t> CreateBlockHeader(BlockTagSpartan blockTag, int version, int length = 0)
        {
            BlockHeaderSpartan_t blkHead = new BlockHeaderSpartan_t
            {
                starttag = (int)blockTag + 730000000,
                ver = version,
                length = length
            };
            return Task.FromResult(blkHead);
        }
        /// <summary>
        /// Computes a CRC16 over the first size bytes of data, seeded with 0, and passes it to the
        /// other overload.
        /// </summary>
        public virtual Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, byte[] data, int size)
        {
            var crc = Crc.Crc16(0, data, 0, size);
            return CreateBlockFooter(blockTag, crc);
        }
        /// <summary>
        /// The default crc of 0 acts as a placeholder. Callers overwrite footer.crc once the
        /// block's bytes are known.
        /// </summary>
        public virtual Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, int crc = 0)
        {
            BlockFooterSpartan_t footer = new BlockFooterSpartan_t
            {
                crc = crc,
                endtag = (int)blockTag - 730000000
            };
            return Task.FromResult(footer);
        }
        /// <summary>
        /// Writes at offset 0 every time. That lets MergeFiles call it once to reserve space and
        /// again to replace the placeholder. Afterwards the stream sits just past the manifest, not
        /// at the end of the file.
        /// </summary>
        public virtual async Task WriteManifest(FileStream outStream, ManifestBlockSpartan_t manifest)
        {
            var manifestBytes = LDConvert.StructToByteArray(manifest);
            try
            {
                outStream.Seek(0, SeekOrigin.Begin);
                await outStream.WriteAsync(manifestBytes, 0, manifestBytes.Length).ConfigureAwait(false);
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception err)
            {
                // ToFullExceptionString is called on the error, and the error is rethrown
                // unchanged with its stack trace, so the catch in MergeFiles handles it.
                err.ToFullExceptionString();
                throw;
            }
        }
        /// <summary>
        /// Writes the overall section as one fixed-layout struct. A file info header is followed by
        /// device info, system settings, measurement settings, overall data, OBA, exceedance and
        /// both calibration blocks, each framed by a header and a footer. Each footer's CRC covers
        /// only the marshalled bytes of its own block.
        /// </summary>
        public virtual async Task WriteMergedOverallData(FileStream outStream)
        {
            try
            {
                // The file header is named after the output file, and its size is the struct size
                // minus the file header, which is the byte count that follows the header.
                OverallDataFileSpartanV7_t overallFile = new OverallDataFileSpartanV7_t
                {
                    fileHeader = await CreateFileInfoHeader(BlockTagSpartan.Overall, SpartanConstants.M730OverallFileVersion, MergeRecord.DataFileName, Marshal.SizeOf<OverallDataFileSpartanV7_t>() - SpartanFileHeaderSize).ConfigureAwait(false),
                    deviceInfoHeader = await CreateBlockHeader(BlockTagSpartan.DeviceInfo, SpartanConstants.DeviceInfoVersion1, Marshal.SizeOf<DeviceInfoSpartanV1_t>()).ConfigureAwait(false),
                    deviceInfoFooter = await CreateBlockFooter(BlockTagSpartan.DeviceInfo).ConfigureAwait(false),
                    systemSettingsHeader = await CreateBlockHeader(BlockTagSpartan.SystemSettings, SpartanConstants.SystemSettingsVersion3, Marshal.SizeOf<SysSettingsSpartanV3_t>()).ConfigureAwait(false),
                    systemSettingsFooter = await CreateBlockFooter(BlockTagSpartan.SystemSettings).ConfigureAwait(false),
                    measurementSettingsHeader = await CreateBlockHeader(BlockTagSpartan.MeasSettings, SpartanConstants.MeasSettingsVersion2, Marshal.SizeOf<MeasSettingsSpartanV2_t>()).ConfigureAwait(false),
                    measurementSettingsFooter = await CreateBlockFooter(BlockTagSpartan.MeasSettings).ConfigureAwait(false),
                    overallDataHeader = await CreateBlockHeader(BlockTagSpartan.Overall, SpartanConstants.OverallDataVersionV1, Marshal.SizeOf<OverallDataSpartanv1_t>()).ConfigureAwait(false),
                    overallDataFooter = await CreateBlockFooter(BlockTagSpartan.Overall).ConfigureAwait(false),
                    obaDataHeader = await CreateBlockHeader(BlockTagSpartan.OBA, SpartanConstants.ObaDataVersion1, Marshal.SizeOf<ObaDataSpartan_t>()).ConfigureAwait(false),
                    obaDataFooter = await CreateBlockFooter(BlockTagSpartan.OBA).ConfigureAwait(false),
                    excdDataHeader = await CreateBlockHeader(BlockTagSpartan.Excd, SpartanConstants.ExcdDataVersion, Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false),
                    excdDataFooter = await CreateBlockFooter(BlockTagSpartan.Excd).ConfigureAwait(false),
                    preCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PreCal, SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    preCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PreCal).ConfigureAwait(false),
                    postCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    postCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PostCal).ConfigureAwait(false)
                };

                // Each merged value is cast to the versioned struct type this layout stores. The
                // CRC length is the marshalled size of that same struct.
                overallFile.deviceInfo = (DeviceInfoSpartanV1_t)MergeRecord.DeviceInfo;
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.deviceInfo), 0, Marshal.SizeOf(overallFile.deviceInfo));

                overallFile.systemSettings = (SysSettingsSpartanV3_t)MergeRecord.SysSettings;
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.systemSettings), 0, Marshal.SizeOf(overallFile.systemSettings));

                // Runs on MergeRecord before its measurement settings are read, so the stored
                // block and its CRC reflect the record as it is after this call.
                await RevertExchangeRateAdjustment(MergeRecord);
                overallFile.measurementSettings = (MeasSettingsSpartanV2_t)MergeRecord.MeasSettings;
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.measurementSettings), 0, Marshal.SizeOf(overallFile.measurementSettings));

                overallFile.overallData = (OverallDataSpartanv1_t)MergeRecord.OverallData;
                overallFile.overallDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.overallData), 0, Marshal.SizeOf(overallFile.overallData));

                overallFile.obaData = (ObaDataSpartan_t)MergeRecord.ObaData;
                overallFile.obaDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.obaData), 0, Marshal.SizeOf(overallFile.obaData));

                overallFile.excdData = (ExcdDataSpartan_t)MergeRecord.ExcdData;
                overallFile.excdDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.excdData), 0, Marshal.SizeOf(overallFile.excdData));

                overallFile.preCalData = MergeRecord.PreCal;
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.preCalData), 0, Marshal.SizeOf(overallFile.preCalData));

                overallFile.postCalData = MergeRecord.PostCal;
                overallFile.postCalDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(overallFile.postCalData), 0, Marshal.SizeOf(overallFile.postCalData));

                //write new overall data to merge file
                var overallBytes = LDConvert.StructToByteArray(overallFile);
                // Added at the current position, right after the manifest. MergeFiles measures the
                // section length from the change in position.
                await outStream.WriteAsync(overallBytes, 0, overallBytes.Length).ConfigureAwait(false);
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception err)
            {
                err.ToFullExceptionString();
                throw;
            }
        }
        /// <summary>
        /// Rebuilds the session log as one file header, one block header and one footer around both
        /// inputs' payloads, placed in time order. Each payload's size is its manifest length minus
        /// the file header, block header and footer sizes. Its bytes are read starting just past
        /// that input's file header and block header.
        /// </summary>
        public virtual async Task WriteMergedSessionLogData(FileStream outStream)
        {
            // The section is written when either input has a session log. An input with zero
            // length contributes an empty payload.
            if (Translate1.FileManifest.sessionLogManifestEntry.length > 0 || Translate2.FileManifest.sessionLogManifestEntry.length > 0)
            {
                var header = await CreateFileInfoHeader(BlockTagSpartan.SessionLog, SpartanConstants.SLogVersion, "SLOG").ConfigureAwait(false);
                var blockHeader = await CreateBlockHeader(BlockTagSpartan.SessionLog, SpartanConstants.SLogVersion).ConfigureAwait(false);
                var footer = await CreateBlockFooter(BlockTagSpartan.SessionLog).ConfigureAwait(false);
                // An input with no session log gets size 0, so its buffer is empty and its read
                // and write move no bytes.
                int size1 = Translate1.FileManifest.sessionLogManifestEntry.length > 0 ? Translate1.FileManifest.sessionLogManifestEntry.length - SpartanFileHeaderSize - SpartanBlockHeaderSize - SpartanBlockFooterSize : 0;
                int size2 = Translate2.FileManifest.sessionLogManifestEntry.length > 0 ? Translate2.FileManifest.sessionLogManifestEntry.length - SpartanFileHeaderSize - SpartanBlockHeaderSize - SpartanBlockFooterSize : 0;
                // Checked against the real file length before the buffers are allocated. A
                // manifest that points past the end, or a negative size, raises
                // InvalidDataException instead of a short read.
                EnsureSectionInFile(InRecord1.FilePath, (long)Translate1.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, size1);
                EnsureSectionInFile(InRecord2.FilePath, (long)Translate2.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, size2);
                // The new block length is the combined payload size, so one block replaces the two
                // input blocks.
                blockHeader.length = size1 + size2;
                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];
                try
                {
                    FileStream fs1 = File.OpenRead(InRecord1.FilePath);
                    fs1.Seek(Translate1.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, SeekOrigin.Begin);
                    await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                    fs1.Close();
                    FileStream fs2 = File.OpenRead(InRecord2.FilePath);
                    fs2.Seek(Translate2.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, SeekOrigin.Begin);
                    await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                    fs2.Close();
                    await outStream.WriteAsync(LDConvert.StructToByteArray(header), 0, SpartanFileHeaderSize).ConfigureAwait(false);
                    await outStream.WriteAsync(LDConvert.StructToByteArray(blockHeader), 0, SpartanBlockHeaderSize).ConfigureAwait(false);
                    // The CRC is chained: each call is seeded with the previous result, so the
                    // footer CRC covers both payloads in the order they are written. Reversing the
                    // order changes the CRC.
                    ushort crc = 0;
                    if (In1First)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data1, 0, size1);
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data2, 0, size2);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data2, 0, size2);
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data1, 0, size1);
                    }
                    footer.crc = crc;
                    await outStream.WriteAsync(LDConvert.StructToByteArray(footer), 0, SpartanBlockFooterSize).ConfigureAwait(false);
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception err)
                {
                    err.ToFullExceptionString();
                    throw;
                }
            }
        }
        /// <summary>
        /// Writes notes from MergeRecord.Notes, not from the inputs' raw bytes. One NOTE file
        /// header comes first, then one block per note holding its UTF-8 bytes with their own
        /// length and CRC. The section is written when either input's manifest lists notes; if
        /// MergeRecord.Notes is empty, only the file header is written.
        /// </summary>
        public virtual async Task WriteMergedNoteData(FileStream outStream)
        {
            if (Translate1.FileManifest.notesManifestEntry.length > 0 || Translate2.FileManifest.notesManifestEntry.length > 0)
            {
                try
                {
                    FileInfoHeaderSpartan_t fileHeader = await CreateFileInfoHeader(BlockTagSpartan.Notes, SpartanConstants.NotesVersion, "NOTE").ConfigureAwait(false);
                    await outStream.WriteAsync(LDConvert.StructToByteArray(fileHeader), 0, SpartanFileHeaderSize).ConfigureAwait(false);
                    foreach (var note in MergeRecord.Notes)
                    {
                        var blockHeader = await CreateBlockHeader(BlockTagSpartan.Notes, SpartanConstants.NotesVersion).ConfigureAwait(false);
                        var footer = await CreateBlockFooter(BlockTagSpartan.Notes).ConfigureAwait(false);
                        // Length counts UTF-8 bytes, not characters. For example, "dB" is 2 bytes,
                        // while any non-ASCII character takes more than one byte.
                        byte[] data = Encoding.UTF8.GetBytes(note);
                        int size = data.Length;
                        ushort crc = Crc.Crc16(0, data, 0, size);
                        blockHeader.length = size;
                        footer.crc = crc;
                        await outStream.WriteAsync(LDConvert.StructToByteArray(blockHeader), 0, SpartanBlockHeaderSize).ConfigureAwait(false);
                        await outStream.WriteAsync(data, 0, size).ConfigureAwait(false);
                        await outStream.WriteAsync(LDConvert.StructToByteArray(footer), 0, SpartanBlockFooterSize).ConfigureAwait(false);
                    }
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception err)
                {
                    err.ToFullExceptionString();
                    throw;
                }
            }
        }
        /// <summary>
        /// Writes one new TIMEHIST file header, then both inputs' time-history bytes in time order.
        /// When neither input has time history, nothing is written.
        /// </summary>
        public virtual async Task WriteMergedTimeHistoryData(FileStream outStream)
        {
            if (Translate1.FileManifest.timeHistManifestEntry.length > 0 || Translate2.FileManifest.timeHistManifestEntry.length > 0)
            {
                // The header is written before the size checks below. If a check throws, the catch
                // in MergeFiles deletes the partial output.
                await WriteTimeHistoryFileHeaderBlock(outStream).ConfigureAwait(false);
                // Only each input's file header is removed. Its inner time-history blocks are
                // copied unchanged after a single new file header. An input without time history
                // adds nothing.
                int size1 = Translate1.FileManifest.timeHistManifestEntry.length > 0 ? Translate1.FileManifest.timeHistManifestEntry.length - SpartanFileHeaderSize : 0;
                int size2 = Translate2.FileManifest.timeHistManifestEntry.length > 0 ? Translate2.FileManifest.timeHistManifestEntry.length - SpartanFileHeaderSize : 0;
                // Each range is checked against its input's real file length before the buffers
                // are allocated and read.
                EnsureSectionInFile(InRecord1.FilePath, (long)Translate1.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, size1);
                EnsureSectionInFile(InRecord2.FilePath, (long)Translate2.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, size2);
                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];
                try
                {
                    FileStream fs1 = File.OpenRead(InRecord1.FilePath);
                    fs1.Seek(Translate1.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, SeekOrigin.Begin);
                    await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                    fs1.Close();
                    FileStream fs2 = File.OpenRead(InRecord2.FilePath);
                    fs2.Seek(Translate2.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, SeekOrigin.Begin);
                    await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                    fs2.Close();
                    // The earlier recording's blocks are written first.
                    if (In1First)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                    }
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception trace)
                {
                    trace.ToFullExceptionString();
                    throw;
                }
            }
        }
        /// <summary>
        /// Writes only the file info header, with size 0 and crc 0. No block header or footer is
        /// added here.
        /// </summary>
        public virtual async Task WriteTimeHistoryFileHeaderBlock(FileStream outStream)
        {
            FileInfoHeaderSpartan_t fileHeader = await CreateFileInfoHeader(BlockTagSpartan.TimeHist, SpartanConstants.THVersion, "TIMEHIST").ConfigureAwait(false);
            await outStream.WriteAsync(LDConvert.StructToByteArray(fileHeader), 0, SpartanFileHeaderSize).ConfigureAwait(false);
        }
        /// <summary>
        /// Copies each input's sound record section whole, from its manifest startOffset for its
        /// full length, so any headers inside the section are copied too. Unlike the session log
        /// and time-history writers, it writes no new header.
        /// </summary>
        public virtual async Task WriteMergedSoundRecords(FileStream outStream)
        {
            if (Translate1.FileManifest.soundRecordsManifestEntry.length > 0 || Translate2.FileManifest.soundRecordsManifestEntry.length > 0)
            {
                // Full lengths with nothing subtracted. A length of 0 copies nothing for that
                // input.
                int size1 = Translate1.FileManifest.soundRecordsManifestEntry.length;
                int size2 = Translate2.FileManifest.soundRecordsManifestEntry.length;
                EnsureSectionInFile(InRecord1.FilePath, Translate1.FileManifest.soundRecordsManifestEntry.startOffset, size1);
                EnsureSectionInFile(InRecord2.FilePath, Translate2.FileManifest.soundRecordsManifestEntry.startOffset, size2);
                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];
                try
                {
                    FileStream fs1 = File.OpenRead(InRecord1.FilePath);
                    fs1.Seek(Translate1.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                    await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                    fs1.Close();
                    FileStream fs2 = File.OpenRead(InRecord2.FilePath);
                    fs2.Seek(Translate2.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                    await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                    fs2.Close();
                    // Earlier recording first, the same order as the other joined sections.
                    if (In1First)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                    }
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception err)
                {
                    err.ToFullExceptionString();
                    throw;
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless the byte range from offset of length size lies within
        /// the file. Comparing size with fileLength - offset avoids adding offset and size
        /// together. Example: a 500-byte file with offset 400 and size 200 fails because 200 &gt;
        /// 100, while size 100 at the same offset passes.
        /// </summary>
        private static void EnsureSectionInFile(string path, long offset, int size)
        {
            // A size of 0 returns before the file length is read, so an absent section needs no
            // valid offset or readable path.
            if (size == 0)
            {
                return;
            }
            long fileLength = new FileInfo(path).Length;
            // An offset equal to fileLength with a positive size fails because size > 0, so the
            // range must hold at least one real byte.
            if (size < 0 || offset < 0 || offset > fileLength || size > fileLength - offset)
            {
                throw new InvalidDataException($"Section of size {size} at offset {offset} does not fit in file [{path}]");
            }
        }

        #endregion
    }
}

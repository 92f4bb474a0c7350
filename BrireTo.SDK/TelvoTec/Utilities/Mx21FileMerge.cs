/*
 * Merges two recording files into a new third file. MergeFiles checks the paths, translates each
 * input with a SpartanTranslator and keeps the first record of each. If the records pass
 * VerifyMergeCompatibility, it builds MergeRecord by calling the section merge methods, which all
 * read the shared fields In1First, InRecord1 and InRecord2, so those must be set first. The output
 * is a manifest followed by the overall, session log, notes, time history and measurement history
 * sections. Each section's offset and length is taken from the stream position, and the manifest
 * is then written again with a CRC over its entries.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// MX21 File Merger
    /// </summary>
    public class Mx21FileMerge : M730FileMerge, IMx21FileMerge
    {
        #region Public Methods

        /// <summary>
        /// Merges the records from in1 with the records from in2 and writes
        /// the merged data to mergeFile.
        /// </summary>
        /// <param name="in1">Path to data file 1</param>
        /// <param name="in2">Path to data file 2</param>
        /// <param name="mergeFile">Path for merged data file 3</param>
        /// <returns>Error/Success result in a JObject</returns>
        public override async Task<JObject> MergeFiles(string in1, string in2, string mergeFile)
        {
            // Collects the outcome as "Result" (bool) and "Message" (string). Every path that
            // returns, including the catch below, fills both keys before returning.
            JObject result = new JObject();

            // Checks run in order: input 1 must exist, then input 2, then the output must not
            // exist. The first failing check throws ArgumentException naming that parameter, so
            // the caller gets an exception here, not a JObject with Result false. These throws sit
            // outside the try block and are not caught below.
            if (!File.Exists(in1))
            {
                string error = "Input file does not exist!";
                result["Result"] = false;
                result["Message"] = error + " [" + in1 + "]";
                throw new ArgumentException(error, nameof(in1));
            }
            else if (!File.Exists(in2))
            {
                string error = "Input file does not exist!";
                result["Result"] = false;
                result["Message"] = error + " [" + in2 + "]";
                throw new ArgumentException(error, nameof(in2));
            }
            else if (File.Exists(mergeFile))
            {
                string error = "Output file already exists!";
                result["Result"] = false;
                result["Message"] = error + " [" + mergeFile + "]";
                throw new ArgumentException(error, nameof(mergeFile));
            }

            // From here on, any exception is caught below and reported as Result false with the
            // exception text. This covers translation, indexing, merging and I/O errors.
            try
            {
                //Deserialize the record from file 1
                this.Translate1 = new SpartanTranslator();
                // Both translators are stored on the instance, not held as locals, because
                // WriteMergedMeasHistRecords later reads their FileManifest to decide whether a
                // measurement history section is written at all.
                this.Translate2 = new SpartanTranslator();
                var t1reply = this.Translate1.TranslateFileComplete(in1);
                var t2reply = this.Translate2.TranslateFileComplete(in2);
                // Only the first entry of each RecordList is merged, and any later entries are
                // ignored. If a list is empty, the index throws and the run ends in the catch
                // block as Result false.
                var record1 = t1reply.Item2.RecordList[0].Record;
                var record2 = t2reply.Item2.RecordList[0].Record;
                // Both records must be SpartanRecord, because every merge and write step below
                // reads Spartan-specific fields. If either is a different record type, the method
                // skips to the "not of type SpartanRecord" result.
                if ((record1 is SpartanRecord) && (record2 is SpartanRecord))
                {
                    // The casts fill the shared fields that the merge methods read.
                    // LocalDataFileName is set next because MergeDeviceDesc falls back to it when
                    // a record has no DeviceDesc. That means it must be assigned before the
                    // MergeRecord initializer runs.
                    this.InRecord1 = (SpartanRecord)record1;
                    this.InRecord2 = (SpartanRecord)record2;
                    (this.InRecord1).LocalDataFileName = Path.GetFileName(in1);
                    (this.InRecord2).LocalDataFileName = Path.GetFileName(in2);
                    //Verify the two files are compatible
                    (var isCompatible, var errMsg) = this.VerifyMergeCompatibility(this.InRecord1, this.InRecord2);
                    // When the check fails, nothing is created on disk. Control drops to the
                    // Result false return below, which carries the accumulated mismatch text.
                    if (isCompatible)
                    {
                        // This is a strict less-than comparison. For example, start times 100 and
                        // 200 give true, so record 1 counts as earlier. Equal start times give
                        // false, so record 2 is treated as the earlier one. Every "take from the
                        // earlier record" merge and the ordering in MergeMeasHistRecords depend on
                        // this flag.
                        this.In1First = this.InRecord1.OverallData.startTime < this.InRecord2.OverallData.startTime;
                        // MeasSettings, SysSettings and DeviceInfo come from InRecord1 whichever
                        // file is earlier. The awaited merge calls run one after another in the
                        // listed order. MergeRecord itself is only assigned once the whole
                        // initializer has finished, so none of these merge methods can read
                        // MergeRecord. They work only from InRecord1, InRecord2 and In1First.
                        this.MergeRecord = new SpartanRecord(100000) // instantiate the output (merged) SpartanRecord
                        {
                            FilePath = mergeFile,
                            DataFileName = Path.GetFileName(mergeFile),
                            MeasSettings = this.InRecord1.MeasSettings,
                            SysSettings = this.InRecord1.SysSettings,
                            DeviceInfo = this.InRecord1.DeviceInfo,
                            OverallData = await this.MergeOverallData().ConfigureAwait(false),
                            ObaData = await this.MergeObaData().ConfigureAwait(false),
                            ExcdData = await this.MergeExceedanceData().ConfigureAwait(false),
                            LnData = await this.MergeLnData().ConfigureAwait(false),
                            DailyNoise = await this.MergeDailyNoiseData().ConfigureAwait(false),
                            ProfileData = await this.MergeProfileData().ConfigureAwait(false),
                            RangeData = await this.MergeRangeData().ConfigureAwait(false),
                            PreCal = await this.MergePreCalibrationData().ConfigureAwait(false),
                            DeviceDesc = await this.MergeDeviceDesc().ConfigureAwait(false),
                            PostCal = await this.MergePostCalibrationData().ConfigureAwait(false),
                            Intervals = await this.MergeMeasHistRecords().ConfigureAwait(false),
                            Notes = await this.MergeNotesData().ConfigureAwait(false),
                        };

                        // The manifest is built before the stream is opened. Its entries are
                        // filled in section by section as each one is written.
                        var manifest = await this.CreateManifest();
                        // The manifest block's payload length is the size of one
                        // ManifestEntrySpartan_t times the number of entries in
                        // Mx21ManifestSections. The CRC below covers the same span.
                        manifest.blockHeader.length = Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.Mx21ManifestSections.Length;

                        // CreateNew throws if the file has appeared since the existence check.
                        // That exception is caught below and reported as Result false.
                        using (var outStream = new FileStream(mergeFile, FileMode.CreateNew))
                        {
                            // The first write puts the manifest at the start of the file, so the
                            // first section's startOffset, read from outStream.Position, falls
                            // after it. At this point the section entries still hold the values
                            // they had before any section was written.
                            await this.WriteManifest(outStream, manifest);

                            // Write the Overall data ------------------------------
                            manifest.overallManifestEntry.startOffset = (Int32)outStream.Position;
                            // Each section follows the same three steps: record the start
                            // position, set the tag, write, then store the length. Because each
                            // section starts where the previous one ended, the sections are
                            // contiguous and in this fixed order.
                            manifest.overallManifestEntry.tag = (Int32)ManifestSectionTag.OverallData;
                            await this.WriteMergedOverallData(outStream).ConfigureAwait(false);
                            // Each section length is the distance the stream moved while that
                            // section was written. A writer that writes nothing leaves a length
                            // of 0 here.
                            manifest.overallManifestEntry.length = (int)outStream.Position - manifest.overallManifestEntry.startOffset;

                            // Write the Session Log -------------------------------
                            manifest.sessionLogManifestEntry.startOffset = (int)outStream.Position;
                            manifest.sessionLogManifestEntry.tag = (int)ManifestSectionTag.SessionLog;
                            // The session log, notes and time history writers are inherited, not
                            // defined in this class. This class only decides their order and
                            // records where each one lands.
                            await this.WriteMergedSessionLogData(outStream).ConfigureAwait(false);
                            manifest.sessionLogManifestEntry.length = (int)outStream.Position - manifest.sessionLogManifestEntry.startOffset;

                            // Write the Event Notes -------------------------------
                            manifest.notesManifestEntry.startOffset = (int)outStream.Position;
                            manifest.notesManifestEntry.tag = (int)ManifestSectionTag.SessionNote;
                            await this.WriteMergedNoteData(outStream).ConfigureAwait(false);
                            manifest.notesManifestEntry.length = (int)outStream.Position - manifest.notesManifestEntry.startOffset;

                            // Write the time history data
                            manifest.timeHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.timeHistManifestEntry.tag = (int)ManifestSectionTag.TimeHistoryDataFile;
                            // The time history section is written before measurement history, so
                            // its offset is always smaller than the measurement history offset.
                            await this.WriteMergedTimeHistoryData(outStream).ConfigureAwait(false);
                            manifest.timeHistManifestEntry.length = (int)outStream.Position - manifest.timeHistManifestEntry.startOffset;

                            // Write the measurement history data
                            manifest.measHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.measHistManifestEntry.tag = (int)ManifestSectionTag.MeasHistDataFile;
                            // WriteMergedMeasHistRecords can write nothing when neither input
                            // manifest has a measurement history section. In that case this entry
                            // gets its start offset and tag but a length of 0.
                            await this.WriteMergedMeasHistRecords(outStream).ConfigureAwait(false);
                            manifest.measHistManifestEntry.length = (int)outStream.Position - manifest.measHistManifestEntry.startOffset;

                            // The manifest is serialized only after every entry has its offset,
                            // tag and length, because the CRC must be taken over those final
                            // values.
                            byte[] dataBuff = manifest.StructToByteArray();
                            // The CRC skips the file header and block header at the front of the
                            // serialized manifest. It covers only the entries, using the same span
                            // length that blockHeader.length was set to above. Because it is
                            // computed from bytes serialized before crc is set, the CRC value
                            // itself is not part of its own input.
                            manifest.blockFooter.crc = Crc.Crc16(0, dataBuff, FileMergeBase.SpartanFileHeaderSize + FileMergeBase.SpartanBlockHeaderSize,
                                Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.Mx21ManifestSections.Length);
                            // The manifest is written a second time, now carrying the real
                            // offsets, lengths and the entry CRC.
                            await this.WriteManifest(outStream, manifest).ConfigureAwait(false);
                            outStream.Close();

                            // Success is reported only after all five sections and the final
                            // manifest write have completed without an exception.
                            result["Result"] = true;
                            result["Message"] = "Files merged successfully";
                            return result;
                        }
                    }
                    // Reached when VerifyMergeCompatibility rejected the pair. The message lists
                    // each mismatch on its own line, or is empty if rejection came from the type
                    // or base checks.
                    result["Result"] = false;
                    result["Message"] = errMsg ?? "";
                    return result;
                }

                // Reached when translation succeeded but at least one first record is not a
                // SpartanRecord.
                result["Result"] = false;
                result["Message"] = "One or both input files were not of type SpartanRecord";
                return result;
            }
            catch (System.Exception ex)
            {
                // The full exception text from the ToFullExceptionString extension becomes the
                // message, with null mapped to an empty string.
                string error = ex.ToFullExceptionString();
                result["Result"] = false;
                result["Message"] = error ?? "";
            }

            // This line is reached only after the catch block. Every path inside the try returns
            // on its own.
            return result;
        }

        /// <summary>
        /// Verifies that the two SpartanRecords input are merge compatible
        /// </summary>
        /// <param name="record1"></param>
        /// <param name="record2"></param>
        /// <returns></returns>
        public override (bool result, string issue) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2)
        {
            // The defaults are "not compatible" with an empty message. If either record is not a
            // SpartanRecord, or the base check fails, the method returns false with an empty
            // message, because none of the checks below that append text run.
            bool isCompatible = false;
            string errMsg = string.Empty;
            string crlf = Environment.NewLine;
            if (record1 is SpartanRecord mx21Record1)
            {
                if (record2 is SpartanRecord mx21Record2)
                {
                    var meas1 = mx21Record1.MeasSettings;
                    var meas2 = mx21Record2.MeasSettings;
                    // The checks in this class run only after the base class accepts the pair.
                    // Only the base check's bool is used here.
                    if (base.VerifyMergeCompatibility(mx21Record1, mx21Record2).result)
                    {
                        bool lnOk = this.CheckLnData(meas1, meas2);
                        if (!lnOk)
                        {
                            // Every check runs even after one fails, so errMsg can hold several
                            // mismatch lines, each ending in Environment.NewLine.
                            errMsg += $"LN data mismatch.{crlf}";
                        }
                        bool dailyOk = this.CheckDailyData(meas1, meas2);
                        if (!dailyOk)
                        {
                            errMsg += $"Daily Noise data mismatch.{crlf}";
                        }
                        bool profileOk = this.CheckProfileData(meas1, meas2);
                        if (!profileOk)
                        {
                            errMsg += $"Profile data mismatch.{crlf}";
                        }
                        bool? rangeOk = this.CheckRangeData(meas1, meas2);
                        // CheckRangeData returns a plain bool, so rangeOk is never null here. If
                        // it were null, no message would be added, but the ?? false in the final
                        // expression would still make the pair incompatible.
                        if (!rangeOk ?? false)
                        {
                            errMsg += $"Range data mismatch.{crlf}";
                        }
                        bool descrOk = this.CheckDeviceDescription(meas1, meas2);
                        if (!descrOk)
                        {
                            errMsg += $"Device description mismatch.{crlf}";
                        }
                        bool measHistOk = this.CheckMeasurementHistorySettings(meas1, meas2);
                        if (!measHistOk)
                        {
                            errMsg += $"Measurement History settings mismatch.{crlf}";
                        }
                        // The result is true only when all six checks pass. With the current
                        // overrides, LN, daily, profile, range and device description checks
                        // return true for any input. In practice, apart from the base check, only
                        // the measurement history settings can reject a pair.
                        isCompatible = lnOk && dailyOk && profileOk && (rangeOk ?? false) && descrOk && measHistOk;
                    }
                }
            }

            // The tuple is deconstructed by MergeFiles into isCompatible and errMsg.
            return (isCompatible, errMsg);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public override bool CheckSoundRecordingSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public bool CheckLnData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public bool CheckDailyData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public bool CheckProfileData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public bool CheckRangeData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public bool CheckDeviceDescription(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Always compatible
            return true;
        }

        /// <summary>
        /// Checks for differences that fail compatibility checks
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns></returns>
        public virtual bool CheckMeasurementHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // If both files have the same meas hist settings then mark as compatible else mark as incompatible
            if ((meas1.MeasHistEnable == 0 && meas2.MeasHistEnable == 0)
                || (meas1.MeasHistEnable == meas2.MeasHistEnable && meas1.MeasHistInterval == meas2.MeasHistInterval))
            {
                // Some examples of how the condition behaves. Enable values 0 and 0 pass whatever
                // the intervals are, since the interval is ignored when both are off. Enable 1 and
                // 1 with intervals 60 and 60 pass. Enable 1 and 1 with intervals 60 and 30 fail.
                // Enable 1 and 0 fail.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the LN data from the earlier record
        /// </summary>
        /// <returns></returns>
        public Task<LnDataSpartan_t> MergeLnData()
        {
            // Only the earlier recording's LN block is kept, and the later one's is not combined
            // in. The result is wrapped in a completed task so it can be awaited in the
            // MergeRecord initializer.
            return Task.FromResult(this.In1First ? this.InRecord1.LnData : this.InRecord2.LnData);
        }

        /// <summary>
        /// Adds up the daily noise accumulators of both records
        /// </summary>
        /// <returns></returns>
        public Task<DailyNoise_t> MergeDailyNoiseData()
        {
            // Each period holds an accumulated linear level and its sample count, so the merged
            // period is the sum of both recordings' levels and counts.
            DailyNoise_t daily1 = this.InRecord1.DailyNoise;
            // Each field is added pairwise. For example, Ldn_Day values 5 and 3 give 8, and
            // T_Ldn_Day values 10 and 6 give 16. The result does not depend on In1First, since
            // addition is the same in either order.
            DailyNoise_t daily2 = this.InRecord2.DailyNoise;
            DailyNoise_t mergedData = new DailyNoise_t
            {
                Ldn_Day = daily1.Ldn_Day + daily2.Ldn_Day,
                Ldn_Night = daily1.Ldn_Night + daily2.Ldn_Night,
                Lden_Day = daily1.Lden_Day + daily2.Lden_Day,
                Lden_Eve = daily1.Lden_Eve + daily2.Lden_Eve,
                Lden_Night = daily1.Lden_Night + daily2.Lden_Night,
                T_Ldn_Day = daily1.T_Ldn_Day + daily2.T_Ldn_Day,
                T_Ldn_Night = daily1.T_Ldn_Night + daily2.T_Ldn_Night,
                T_Lden_Day = daily1.T_Lden_Day + daily2.T_Lden_Day,
                T_Lden_Eve = daily1.T_Lden_Eve + daily2.T_Lden_Eve,
                T_Lden_Night = daily1.T_Lden_Night + daily2.T_Lden_Night
            };
            return Task.FromResult(mergedData);
        }

        /// <summary>
        /// Takes the profile data from the earlier record
        /// </summary>
        /// <returns></returns>
        public Task<float[]> MergeProfileData()
        {
            // The earlier recording's profile array is used as is and not combined with the
            // other's. WriteMergedOverallData later sizes the profile block from this array's
            // length.
            return Task.FromResult(this.In1First ? this.InRecord1.ProfileData : this.InRecord2.ProfileData);
        }

        /// <summary>
        /// Takes the range data from the earlier record
        /// </summary>
        /// <returns></returns>
        public Task<byte[]> MergeRangeData()
        {
            // The earlier recording's range bytes are kept unchanged. They are written as the
            // range block, and their length is expected to be a multiple of 4 bytes.
            return Task.FromResult(this.In1First ? this.InRecord1.RangeData : this.InRecord2.RangeData);
        }

        /// <summary>
        /// Builds the device description of the merged record
        /// </summary>
        /// <returns></returns>
        public Task<string> MergeDeviceDesc()
        {
            // The description is ordered by time rather than by argument position, so the earlier
            // recording's name always comes first.
            var in1 = this.In1First ? this.InRecord1 : this.InRecord2;
            var in2 = this.In1First ? this.InRecord2 : this.InRecord1;
            // A null or empty DeviceDesc falls back to the file name set in MergeFiles. For
            // example, an earlier record with no description from file A.dat and a later one
            // described as Site B give "A.dat merged with Site B".
            string in1Desc = string.IsNullOrEmpty(in1.DeviceDesc) ? in1.LocalDataFileName : in1.DeviceDesc;
            string in2Desc = string.IsNullOrEmpty(in2.DeviceDesc) ? in2.LocalDataFileName : in2.DeviceDesc;
            return Task.FromResult(in1Desc + " merged with " + in2Desc);
        }

        /// <summary>
        /// Concatenates the measurement history records in time order
        /// </summary>
        /// <returns></returns>
        public Task<IList<SpartanInterval>> MergeMeasHistRecords()
        {
            // The earlier recording's intervals come first and the later one's follow. Intervals
            // are not sorted or de-duplicated, so overlapping times are kept as they appear.
            var in1Record = this.In1First ? this.InRecord1.Intervals : this.InRecord2.Intervals;
            var in2Record = this.In1First ? this.InRecord2.Intervals : this.InRecord1.Intervals;
            // ToList builds a new list from the two sequences. A null Intervals on either record
            // makes Concat throw, which ends the merge in MergeFiles's catch.
            return Task.FromResult<IList<SpartanInterval>>(in1Record.Concat(in2Record).ToList());
        }

        /// <summary>
        /// Writes the overall data for the merged file
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public override async Task WriteMergedOverallData(FileStream outStream)
        {
            // All fixed-size blocks are placed in one mirror struct and written in a single write.
            // The device description and post-calibration blocks follow as separate writes,
            // because the description's length varies. Each footer is created with 0 and gets its
            // CRC only after its data is set.
            try
            {
                // Build the OverallDataFileSpartanMirror_t to write to the destination file
                OverallDataFileSpartanMirror_t overallFile = new OverallDataFileSpartanMirror_t
                {
                    fileHeader = await this.CreateFileInfoHeader(
                        BlockTagSpartan.Overall, SpartanConstants.Mx21OverallFileVersion, this.MergeRecord.DataFileName,
                        Marshal.SizeOf<OverallDataFileSpartan_t>() - FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false),
                    deviceInfoHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.DeviceInfo, SpartanConstants.DeviceInfoVersion,
                        Marshal.SizeOf<DeviceInfoSpartan_t>()).ConfigureAwait(false),
                    deviceInfoFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.DeviceInfo, 0).ConfigureAwait(false),
                    systemSettingsHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.SystemSettings, SpartanConstants.SystemSettingsVersion,
                        Marshal.SizeOf<SysSettingsSpartan_t>()).ConfigureAwait(false),
                    systemSettingsFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.SystemSettings, 0).ConfigureAwait(false),
                    measurementSettingsHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.MeasSettings, SpartanConstants.MeasSettingsVersion,
                        Marshal.SizeOf<MeasSettingsSpartan_t>()).ConfigureAwait(false),
                    measurementSettingsFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.MeasSettings, 0).ConfigureAwait(false),
                    overallDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Overall, SpartanConstants.OverallDataVersion,
                        Marshal.SizeOf<OverallDataSpartan_t>()).ConfigureAwait(false),
                    overallDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Overall, 0).ConfigureAwait(false),
                    obaDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.OBA, SpartanConstants.ObaDataVersion,
                        Marshal.SizeOf<ObaData48Bins_t>()).ConfigureAwait(false),
                    obaDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.OBA, 0).ConfigureAwait(false),
                    excdDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Excd, SpartanConstants.ExcdDataVersion,
                        Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false),
                    excdDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Excd, 0).ConfigureAwait(false),
                    lnDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Ln, SpartanConstants.LnDataVersion,
                        Marshal.SizeOf<LnDataSpartan_t>()).ConfigureAwait(false),
                    lnDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Ln, 0).ConfigureAwait(false),
                    dailyDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Daily, SpartanConstants.DailyDataVersion,
                        Marshal.SizeOf<DailyNoise_t>()).ConfigureAwait(false),
                    dailyDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Daily, 0).ConfigureAwait(false),
                    profileDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.ProfileData, SpartanConstants.ProfileDataVersion,
                        this.MergeRecord.ProfileData.Length * 4).ConfigureAwait(false),
                    profileDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.ProfileData, 0).ConfigureAwait(false),
                    rangeDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.RangeData, SpartanConstants.RangeDataVersion,
                        this.MergeRecord.RangeData.Length).ConfigureAwait(false),
                    rangeDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.RangeData, 0).ConfigureAwait(false),
                    preCalDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.PreCal, SpartanConstants.PrePostCalVersion,
                        Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    preCalDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.PreCal, 0).ConfigureAwait(false)
                };

                // Set the merged data fields
                overallFile.deviceInfo = this.MergeRecord.DeviceInfo;
                // Each footer CRC is taken over the serialized bytes of the block's own data,
                // starting at offset 0, for that block's marshalled size. Headers and footers are
                // not included.
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, overallFile.deviceInfo.StructToByteArray(), 0, Marshal.SizeOf(overallFile.deviceInfo));
                overallFile.systemSettings = this.MergeRecord.SysSettings;
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, overallFile.systemSettings.StructToByteArray(), 0, Marshal.SizeOf(overallFile.systemSettings));
                // This is awaited before MeasSettings is copied on the next line. Any change it
                // makes to MergeRecord is therefore already in place when the settings are written
                // and CRC'd.
                await this.RevertExchangeRateAdjustment(this.MergeRecord);
                overallFile.measurementSettings = this.MergeRecord.MeasSettings;
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, overallFile.measurementSettings.StructToByteArray(), 0, Marshal.SizeOf(overallFile.measurementSettings));
                overallFile.overallData = this.MergeRecord.OverallData;
                overallFile.overallDataFooter.crc = Crc.Crc16(0, overallFile.overallData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.overallData));
                overallFile.obaData = this.MergeRecord.ObaData;
                overallFile.obaDataFooter.crc = Crc.Crc16(0, overallFile.obaData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.obaData));
                overallFile.excdData = this.MergeRecord.ExcdData;
                overallFile.excdDataFooter.crc = Crc.Crc16(0, overallFile.excdData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.excdData));
                overallFile.lnData = this.MergeRecord.LnData;
                overallFile.lnDataFooter.crc = Crc.Crc16(0, overallFile.lnData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.lnData));
                overallFile.dailyData = this.MergeRecord.DailyNoise;
                overallFile.dailyDataFooter.crc = Crc.Crc16(0, overallFile.dailyData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.dailyData));

                // The profile CRC covers 4 bytes per float, matching the header length given
                // above. For example, 10 floats give a 40-byte buffer.
                overallFile.profileData = this.MergeRecord.ProfileData;
                byte[] buff = new byte[this.MergeRecord.ProfileData.Length * 4];
                Buffer.BlockCopy(overallFile.profileData, 0, buff, 0, buff.Length);
                overallFile.profileDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);

                // The range bytes are copied into a float array for the struct. The array holds
                // length/4 floats: 12 bytes give 3 floats. If the byte count is not a multiple of
                // 4, BlockCopy has too small a target and throws. The CRC is taken over the
                // original bytes.
                buff = this.MergeRecord.RangeData.ToArray();
                overallFile.rangeData = new float[buff.Length / 4];
                Buffer.BlockCopy(buff, 0, overallFile.rangeData, 0, buff.Length);
                overallFile.rangeDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);

                overallFile.preCalData = this.MergeRecord.PreCal;
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, overallFile.preCalData.StructToByteArray(), 0, Marshal.SizeOf(overallFile.preCalData));

                // convert the OverallDataSpartanMirror_t to byte array
                byte[] outBuff = overallFile.StructToByteArray();
                // The whole mirror struct is written in one call. Its layout fixes the order of
                // every header, data block and footer up to pre-calibration.
                await outStream.WriteAsync(outBuff, 0, outBuff.Length).ConfigureAwait(false);

                // Write the Device Description (non-zero terminated string)
                var deviceDescHeader = await this.CreateBlockHeader(
                    BlockTagSpartan.DeviceDesc, SpartanConstants.DeviceDescVersion, 0).ConfigureAwait(false);
                var deviceDescFooter = await this.CreateBlockFooter(
                    BlockTagSpartan.DeviceDesc, 0).ConfigureAwait(false);
                // A null description is written as an empty string. The length is counted in UTF-8
                // bytes, so non-ASCII characters count more than once.
                byte[] tmp = Encoding.UTF8.GetBytes(this.MergeRecord.DeviceDesc ?? string.Empty);

                
                // The header created with length 0 is patched to the real byte count before it is
                // serialized. For example, "A merged with B" sets it to 15.
                deviceDescHeader.length = tmp.Length;
                buff = deviceDescHeader.StructToByteArray();
                // Only SpartanBlockHeaderSize bytes of the serialized header are written, which
                // fixes how much header the file contains no matter how the struct marshals.
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                // When the description is empty, no payload is written, and the footer keeps the
                // value it was created with instead of a computed CRC.
                if (tmp.Length > 0)
                {
                    buff = tmp;
                    await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                    deviceDescFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                }
                // The footer is written after the payload, or straight after the header when the
                // description is empty.
                buff = deviceDescFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the Post Calibration Data
                var postCalDataHeader = await this.CreateBlockHeader(
                    BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion,
                    Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false);
                var postCalDataFooter = await this.CreateBlockFooter(
                    BlockTagSpartan.PostCal, 0).ConfigureAwait(false);
                
                // Post-calibration uses the same header, payload, footer pattern, with its CRC
                // taken over the serialized PostCal bytes.
                buff = postCalDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                var postCal = this.MergeRecord.PostCal.StructToByteArray();
                await outStream.WriteAsync(postCal, 0, postCal.Length).ConfigureAwait(false);
                postCalDataFooter.crc = Crc.Crc16(0, postCal, 0, postCal.Length);
                buff = postCalDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);
                // The flush makes the stream's position and content final before MergeFiles reads
                // Position to get this section's length.
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                e.ToFullExceptionString();
                // Rethrowing keeps the original exception, so MergeFiles's catch reports it as
                // Result false.
                throw;
            }
        }

        /// <summary>
        /// Writes the overall data for the merged file block by block
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public async Task WriteMergedOverallDataBySection(FileStream outStream)
        {
            // Produces the same block sequence as WriteMergedOverallData, including the device
            // description and post-calibration blocks. Here every block is written as its own
            // header, data and footer, and each CRC is taken over exactly the bytes just written
            // for that block.
            try
            {
                // Build the file blocks to write to the destination file
                OverallDataFileSpartan_t overallFile = new OverallDataFileSpartan_t
                {
                    fileHeader = await this.CreateFileInfoHeader(
                        BlockTagSpartan.Overall, SpartanConstants.Mx21OverallFileVersion, this.MergeRecord.DataFileName,
                        Marshal.SizeOf<OverallDataFileSpartan_t>() - FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false),
                    deviceInfoHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.DeviceInfo, SpartanConstants.DeviceInfoVersion,
                        Marshal.SizeOf<DeviceInfoSpartan_t>()).ConfigureAwait(false),
                    deviceInfoFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.DeviceInfo, 0).ConfigureAwait(false),
                    systemSettingsHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.SystemSettings, SpartanConstants.SystemSettingsVersion,
                        Marshal.SizeOf<SysSettingsSpartan_t>()).ConfigureAwait(false),
                    systemSettingsFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.SystemSettings, 0).ConfigureAwait(false),
                    measurementSettingsHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.MeasSettings, SpartanConstants.MeasSettingsVersion,
                        Marshal.SizeOf<MeasSettingsSpartan_t>()).ConfigureAwait(false),
                    measurementSettingsFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.MeasSettings, 0).ConfigureAwait(false),
                    overallDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Overall, SpartanConstants.OverallDataVersion,
                        Marshal.SizeOf<OverallDataSpartan_t>()).ConfigureAwait(false),
                    overallDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Overall, 0).ConfigureAwait(false),
                    obaDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.OBA, SpartanConstants.ObaDataVersion,
                        Marshal.SizeOf<ObaData48Bins_t>()).ConfigureAwait(false),
                    obaDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.OBA, 0).ConfigureAwait(false),
                    excdDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Excd, SpartanConstants.ExcdDataVersion,
                        Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false),
                    excdDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Excd, 0).ConfigureAwait(false),
                    lnDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Ln, SpartanConstants.LnDataVersion,
                        Marshal.SizeOf<LnDataSpartan_t>()).ConfigureAwait(false),
                    lnDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Ln, 0).ConfigureAwait(false),
                    dailyDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.Daily, SpartanConstants.DailyDataVersion,
                        Marshal.SizeOf<DailyNoise_t>()).ConfigureAwait(false),
                    dailyDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.Daily, 0).ConfigureAwait(false),
                    profileDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.ProfileData, SpartanConstants.ProfileDataVersion,
                        this.MergeRecord.ProfileData.Length * 4).ConfigureAwait(false),
                    profileDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.ProfileData, 0).ConfigureAwait(false),
                    rangeDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.RangeData, SpartanConstants.RangeDataVersion,
                        this.MergeRecord.RangeData.Length).ConfigureAwait(false),
                    rangeDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.RangeData, 0).ConfigureAwait(false),
                    preCalDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.PreCal, SpartanConstants.PrePostCalVersion,
                        Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    preCalDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.PreCal, 0).ConfigureAwait(false),
                    deviceDescHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.DeviceDesc, SpartanConstants.DeviceDescVersion, 0).ConfigureAwait(false),
                    deviceDescFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.DeviceDesc, 0).ConfigureAwait(false),
                    postCalDataHeader = await this.CreateBlockHeader(
                        BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion,
                        Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    postCalDataFooter = await this.CreateBlockFooter(
                        BlockTagSpartan.PostCal, 0).ConfigureAwait(false)
                };

                // Write the blocks and fields
                byte[] buff = overallFile.fileHeader.StructToByteArray();
                // Only SpartanFileHeaderSize bytes are written. The header's length field was set
                // from OverallDataFileSpartan_t minus the file header, so it counts everything
                // after it.
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);

                buff = overallFile.deviceInfoHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.deviceInfo = this.MergeRecord.DeviceInfo;
                buff = overallFile.deviceInfo.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                // The CRC has to be set on the footer before the footer is serialized on the next
                // line. Otherwise the footer would carry the creation-time value.
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.deviceInfoFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.systemSettingsHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.systemSettings = this.MergeRecord.SysSettings;
                buff = overallFile.systemSettings.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.systemSettingsFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.measurementSettingsHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.measurementSettings = this.MergeRecord.MeasSettings;
                buff = overallFile.measurementSettings.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.measurementSettingsFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.overallDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.overallData = this.MergeRecord.OverallData;
                buff = overallFile.overallData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.overallDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.overallDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.obaDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.obaData = this.MergeRecord.ObaData;
                buff = overallFile.obaData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.obaDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.obaDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.excdDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.excdData = this.MergeRecord.ExcdData;
                buff = overallFile.excdData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.excdDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.excdDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.lnDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.lnData = this.MergeRecord.LnData;
                buff = overallFile.lnData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.lnDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.lnDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.dailyDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.dailyData = this.MergeRecord.DailyNoise;
                buff = overallFile.dailyData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.dailyDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.dailyDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.profileDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.profileData = this.MergeRecord.ProfileData;
                // Floats are converted to raw bytes at 4 bytes each. The CRC and the header length
                // both use this byte count.
                buff = new byte[overallFile.profileData.Length * 4];
                Buffer.BlockCopy(overallFile.profileData, 0, buff, 0, buff.Length);
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.profileDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.profileDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.rangeDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                // The raw range bytes are written directly. The float copy only fills the struct
                // field, and it throws if the byte count is not a multiple of 4.
                buff = this.MergeRecord.RangeData.ToArray();
                overallFile.rangeData = new float[buff.Length / 4];
                Buffer.BlockCopy(buff, 0, overallFile.rangeData, 0, buff.Length);
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.rangeDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.rangeDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.preCalDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.preCalData = this.MergeRecord.PreCal;
                buff = overallFile.preCalData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.preCalDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // The header length is set to the description's UTF-8 byte count. When the
                // description is empty, only the header and footer are written.
                byte[] tmp = Encoding.UTF8.GetBytes(this.MergeRecord.DeviceDesc ?? string.Empty);
                overallFile.deviceDescHeader.length = tmp.Length;
                buff = overallFile.deviceDescHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                if (tmp.Length > 0)
                {
                    buff = tmp;
                    await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                    overallFile.deviceDescFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                }
                buff = overallFile.deviceDescFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                buff = overallFile.postCalDataHeader.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);
                overallFile.postCalData = this.MergeRecord.PostCal;
                buff = overallFile.postCalData.StructToByteArray();
                await outStream.WriteAsync(buff, 0, buff.Length).ConfigureAwait(false);
                overallFile.postCalDataFooter.crc = Crc.Crc16(0, buff, 0, buff.Length);
                buff = overallFile.postCalDataFooter.StructToByteArray();
                await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);
                // All blocks are flushed together once the post-calibration footer is written.
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                e.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Writes the header block for the TimeHist file
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public override async Task WriteTimeHistoryFileHeaderBlock(FileStream outStream)
        {
            // Build the file blocks to write to the destination file
            var measHistFileHeader = await this.CreateFileInfoHeader(BlockTagSpartan.TimeHist,
                SpartanConstants.Mx21THVersion, "TIMEHIST", 0);
            // The file header is tagged TimeHist with the name "TIMEHIST" and a length of 0. Only
            // SpartanFileHeaderSize bytes of it are written.
            var buff = measHistFileHeader.StructToByteArray();
            await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the merged measurement history data to the output file
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public virtual async Task WriteMergedMeasHistRecords(FileStream outStream)
        {
            // The section is written when either input's translated manifest has a non-empty
            // measurement history entry. If both are 0, nothing is written and the stream does not
            // move.
            if (this.Translate1.FileManifest.measHistManifestEntry.length > 0 ||
                this.Translate2.FileManifest.measHistManifestEntry.length > 0)
            {
                try
                {
                    // Build the file blocks to write to the destination file
                    var measHistFileHeader = await this.CreateFileInfoHeader(
                        BlockTagSpartan.MeasHistData, SpartanConstants.MeasHistVersion, "MEASHIST", 0);
                    var buff = measHistFileHeader.StructToByteArray();
                    await outStream.WriteAsync(buff, 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);
                    // Each interval takes exactly one MeasHistSpartan_t-sized record. For example,
                    // 3 intervals add 3 records after the header, so the section is
                    // SpartanFileHeaderSize plus 3 times that size.
                    var measRecSize = Marshal.SizeOf<MeasHistSpartan_t>();
                    foreach (var intervalInfo in this.MergeRecord.Intervals)
                    {
                        buff = intervalInfo.MeasHist.StructToByteArray();
                        // Records are written in MergeRecord.Intervals order, which
                        // MergeMeasHistRecords set as the earlier recording's intervals followed
                        // by the later one's.
                        await outStream.WriteAsync(buff, 0, measRecSize).ConfigureAwait(false);
                    }
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (System.Exception e)
                {
                    e.ToFullExceptionString();
                    throw;
                }
            }
        }

        #endregion
    }
}

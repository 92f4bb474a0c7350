/*
 * Holds the shared logic of HVM translators, with derived classes supplying the merging
 * translation. The single-argument TranslateFileComplete defaults to no merging. ReadMetaData
 * fills an HvmRecord from a JSON sidecar file beside the data file. The level helpers convert
 * between the record's units and m/s², and GetA8ForWholeBody combines three weighted axis levels
 * into one value scaled to an eight-hour exposure.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;


using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
namespace BrireTo.SDK.TelvoTec
{
    public abstract class HvmTranslator :TranslatorBase, ILanteNor, IHvmTranslator
    {
        /// <summary>
        /// Fixed sizes, counts and offsets that derived translators can read; none of the methods
        /// in this class reads them.
        /// </summary>
        protected readonly int SetupSize = 56;
        protected readonly int RunTimeSize = 8;
        protected readonly int FileNameLengthInBytes = 12;
        protected readonly int FileNameIndex = 28;
        protected readonly int LastSectionLength = 260;
        protected readonly int RecordLength = 2560;
        protected readonly int RunTimeOffset = 2222;
        protected readonly int MaxDataSectionSize = 1920;
        protected readonly int BytesPerSample = 2;
        protected readonly int FileRegisterOffset = 2235;

        protected string MachineName = Environment.MachineName;
        protected DateTime prevRecEndTime = DateTime.MinValue;
        protected int FileVersionOffset = 0;

        /// <summary>
        /// Translates the file without merging its records.
        /// </summary>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            // Passes autoMerge as false, so callers of the base signature always get unmerged
            // records.
            return TranslateFileComplete(fileName, false);
        }

        /// <summary>
        /// Translates the file; with autoMerge, records that follow each other in time are folded
        /// into one.
        /// </summary>
        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);

        public override GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            // Stays null when the record is not an HvmRecord or when no sidecar file exists.
            GeneralInfo result = null;

            if (record is HvmRecord hvmRecord)
            {
                // The sidecar has the same directory and base name with a ".meta" extension, so
                // "run1.dat" is paired with "run1.meta" in the same folder.
                var metaNameFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
                if (File.Exists(metaNameFilename))
                {
                    // Invalid JSON makes JObject.Parse throw, and nothing here catches it, so the
                    // exception reaches the caller.
                    var configInfo = JObject.Parse(File.ReadAllText(metaNameFilename));

                    // Missing string keys give null, while the current values are kept
                    // when "DisplayLimitLine" or "LimitLineValue" is absent.
                    hvmRecord.Model = (string)configInfo?["Model"];
                    // Depends on Model having just been set from the sidecar, so these two lines
                    // must stay in this order.
                    hvmRecord.MeterType = LDConvert.GetMeterTypeFromModel(hvmRecord.Model);
                    hvmRecord.SerialNumber = (string)configInfo?["SerialNumber"];
                    hvmRecord.FwVersion = (string)configInfo?["FirmwareVersion"];
                    hvmRecord.User = (string)configInfo?["User"];
                    hvmRecord.Location = (string)configInfo?["Location"];
                    hvmRecord.JobDescription = (string)configInfo?["JobDescription"];
                    hvmRecord.GenInfoNote = (string)configInfo?["Note"];
                    hvmRecord.DisplayLimitLine = (bool?)configInfo?["DisplayLimitLine"] ?? hvmRecord.DisplayLimitLine;
                    hvmRecord.LimitLineValue = (double?)configInfo?["LimitLineValue"] ?? hvmRecord.LimitLineValue;

                    // The record is updated as a side effect, while the returned GeneralInfo
                    // carries only the four descriptive text fields.
                    result = new GeneralInfo()
                    {
                        User = hvmRecord.User,
                        Location = hvmRecord.Location,
                        JobDescription = hvmRecord.JobDescription,
                        Note = hvmRecord.GenInfoNote
                    };
                }
            }
            return result;
        }

        protected float GetA8ForWholeBody(HvmRecord record, int A8RunTime)
        {
            // Starting at zero means a result at or below zero never replaces it, so the method
            // returns zero when no axis gives a positive value.
            var maxRms = 0.0;
            for (var i = 0; i < 3; i++)
            {
                // Indexes 0 and 1 (X and Y) get factor 1.4 and index 2 (Z) gets 1.0; the sum at
                // index 3 is not part of this loop.
                var bodyPart = (i == 2) ? 1.0 : 1.4;
                var aeqValue = ConvertToMpss((float)GetIndexedAeq(record, i), record.dBReference, record.SelectedUnits, record.Integration);
                // Scales by the square root of the run time over eight hours, so a run time of a
                // quarter of eight hours gives 0.5, and an X level of 2 m/s² yields 1.4 × 2 × 0.5
                // = 1.4.
                var a8 = bodyPart * aeqValue * Math.Sqrt(((double)A8RunTime) / LDConvert.ConvertHoursToSeconds(8));
                if (a8 > maxRms)
                    maxRms = a8;
            }

            // The maximum is computed in m/s² and converted back to the record's own units.
            return ((float)maxRms).FromMps2(record);
        }

        /// <summary>
        /// A level in m/s² in the record's units. ticks is the time stamp of the time history slot
        /// the level belongs to (none for the summary levels).
        /// </summary>
        protected float ConvertUnitsFromMps2(float value, HvmRecord record, long ticks = 0)
        {
            return value.FromMps2(record);
        }

        /// <summary>
        /// A level in the units and integration given in m/s².
        /// </summary>
        protected double ConvertToMpss(float value, ReferenceLevel dbRef, HvmUnits units, IntMethod integration)
        {
            return ((double)value).FromSpecifiedUnitsToMpS2(units, dbRef, integration);
        }

        /// <summary>
        /// Unboxes index to int, so a boxed non-int value throws InvalidCastException, and any
        /// index outside 0 to 3 returns 0.
        /// </summary>
        private double GetIndexedAeq(HvmRecord record, object index)
        {
            double value = 0.0;
            switch ((int)index)
            {
                case 0:
                    value = record.OvAeqX;
                    break;
                case 1:
                    value = record.OvAeqY;
                    break;
                case 2:
                    value = record.OvAeqZ;
                    break;
                case 3:
                    value = record.OvAeqSum;
                    break;
            }
            return value;
        }
    }
}

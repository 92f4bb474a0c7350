/*
 * Defines the abstract base for a parsed data-file record. It holds file and meter metadata, row
 * indices, parse-error state and per-weighting and per-band limit arrays. Newtonsoft.Json can
 * serialize it. Several virtual members throw NotImplementedException, so a subclass must override
 * every one its callers use. The room-acoustics members instead default to "none". Disposal marks
 * the record disposed once and then always hands off to the reactive base class.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Base
{
    /// <summary>
    /// OptOut makes Newtonsoft write every public property unless it is marked ignored, so the
    /// computed ParseErrorOccurred is emitted too.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public abstract class LDRecordBase : ReactiveObservableBase, ILDRecord
    {
        /// <summary>
        /// Set once in Dispose; nothing else in this class reads it.
        /// </summary>
        private bool _isDisposed;

        public abstract bool TmsEnabled { get; }

        public abstract long GetTimeHistoryTimestamp(int entryNum);
        
        #region Metadata-related properties

        public string DataFileName { get; set; }

        public string Model { get; set; }

        public string Manufacturer { get; set; }

        public string SerialNumber { get; set; }

        public string FwVersion { get; set; }

        public string HwVersion { get; set; }

        public virtual string User { get; set; }

        public virtual string Location { get; set; }

        public virtual string JobDescription { get; set; }

        public virtual string GenInfoNote { get; set; }

        public virtual string FilePath { get; set; }

        public virtual long FileSize { get; set; }

        public virtual string Metric1Type { get; set; }

        public virtual float Metric1Level { get; set; }

        public virtual uint StartTimeSeconds { get; set; }

        public virtual uint RunTimeSeconds { get; set; }
        #endregion
        
        /// <summary>
        /// Getter-only and created once, so callers add to this list rather than replace it, and
        /// Newtonsoft fills this existing instance when deserializing.
        /// </summary>
        public IList<string> Issues { get; } = new List<string>();

        public int UserRow { get; set; }

        public int LocationRow { get; set; }

        public int JobDescriptionRow { get; set; }

        public int NoteRow { get; set; }

        public int IssueRow { get; set; }

        /// <summary>
        /// True whenever ParseErrors holds anything other than ParseError.None.
        /// </summary>
        public bool ParseErrorOccurred => ParseErrors != ParseError.None;

        public ParseError ParseErrors { get; set; }

        public virtual long LastModifiedTime { get; set; }

        #region NF, Underrange, and Octave properties
        public float[] NFUnderRangeLimitsRms { get; set; }
        public float[] NFUnderRangeLimitsPeak { get; set; }
        public float[] NFUnderNoiseFloor { get; set; }
        public float[] UnderRangeLimitsOctave { get; set; }
        public float[] UnderRangeLimitsThirdOctave { get; set; }
        public float[] NoiseFloorOctave { get; set; }
        public float[] NoiseFloorThirdOctave { get; set; }
        #endregion

        /// <summary>
        /// Starts at -1 rather than 0, so a parsed count of zero can be told apart from a count
        /// never assigned.
        /// </summary>
        public int NumEvents { get; set; } = -1;

        public int NumOverloads { get; set; } = -1;

        public float NFOverload { get; set; }

        /// <summary>
        /// Defaults to int.MaxValue - 1, that is 2147483646, until a parser assigns a value.
        /// </summary>
        public int SkipThreshold { get; set; } = int.MaxValue - 1;

        public MeterType MeterType { get; set; }

        public uint PurOptions { get; set; }

        public PTBInfo_t PTBInfo { get; set; }

        public string PreampName { get; set; }

        public uint SequenceId { get; set; }

        public string UniqueFileId { get; set; }

        /// <summary>
        /// Arrays are sized here from GalneRo so that per-weighting and per-band indexing holds
        /// before any file is parsed; replacing an array through its setter can break that sizing.
        /// </summary>
        protected LDRecordBase()
        {
            NFUnderRangeLimitsRms = new float[GalneRo.NumWeights];
            NFUnderRangeLimitsPeak = new float[GalneRo.NumWeights];
            NFUnderNoiseFloor = new float[GalneRo.NumWeights];
            UnderRangeLimitsOctave = new float[GalneRo.FullOctaveBins];
            UnderRangeLimitsThirdOctave = new float[GalneRo.ThirdOctaveBins];
            NoiseFloorOctave = new float[GalneRo.FullOctaveBins];
            NoiseFloorThirdOctave = new float[GalneRo.ThirdOctaveBins];
        }

        /// <summary>
        /// Throws unless overridden; a subclass must override this, and each sibling member that
        /// throws, before callers use it.
        /// </summary>
        public virtual JObject GetChartInfo()
        {
            throw new NotImplementedException();
        }

        public virtual void UpdateChartInfo(JObject info)
        {
            throw new NotImplementedException();
        }

        public virtual string GetMetricType()
        {
            throw new NotImplementedException();
        }

        public virtual float GetMetricValue()
        {
            throw new NotImplementedException();
        }

        public virtual string GetDesiredMetricSetting()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The try/finally makes base.Dispose run on every call, including repeated ones, even if
        /// the guarded block throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public virtual string GetFullModelString()
        {
            // The result comes from MeterType, not from the Model property, so setting Model alone
            // leaves this string unchanged.
            return LDConvert.GetFullModelString(MeterType);
        }

        public virtual void SetPreampName() { }

        /// <summary>
        /// Records without room acoustics have none to give.
        /// </summary>
        public virtual bool IsRoomAcousticsAvailable()
        {
            return false;
        }

        /// <summary>
        /// Returns null rather than an empty object, consistent with IsRoomAcousticsAvailable
        /// returning false, so callers must handle null.
        /// </summary>
        public virtual JObject GetRoomsDataAsJson()
        {
            return null;
        }

        public virtual string GetMicrophoneInfo()
        {
            throw new NotImplementedException();
        }

        public virtual Calibration GetPreCalData(bool skipSessionLog = false) {
            throw new NotImplementedException();
        }
    }
}

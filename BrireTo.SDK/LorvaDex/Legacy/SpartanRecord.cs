/*
 * Holds the decoded contents of one measurement record: raw device blocks, settings copied out of
 * them, overall metrics, time history, session log, measurement-history intervals and sound
 * recordings. The user, location, job and note strings are not stored here; they read and write
 * through the inherited MetaRec general-info block. The availability checks combine a flag
 * property on this object with the matching MeasSettings field, the firmware version, the
 * installed options word and the first interval. They only inspect data, so they give meaningful
 * answers only after a reader has filled MeasSettings, Options and Intervals. Time history is
 * returned as lazy slices of the TimeHistory list, and audio lengths are worked out from stream
 * sizes and the audio rate properties.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using Base;
    using Core;
    using Extension;
    using Interface;
    using MetaData;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Runtime.CompilerServices;

    [Serializable]
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        #region Private Members
        bool _isDisposed=false;
        EditBandInfo[] _editBandArray;
        MarkerInfo[] _commentArray;
        JArray _thHeaders;
        JObject _thEditBandAdjustable;
        JObject _thUnits;
        JObject _measHistJson;
        JArray _intervalHeaders;
        JArray _cellFormat;
        JObject _overallFileJson;
        /// <summary>
        /// Returns the keys of the element at index 0 of the static MetricLookup, so callers can
        /// list metric names without creating a record.
        /// </summary>
        public static IEnumerable<string> GetMetrics()
        {
            return MetricLookup[0].Keys;
        }
        readonly float _undefinedValue = -999.9F;
        readonly string _cr = Environment.NewLine;
        readonly float _invertSampleRate = 1.0f;
        #endregion

        /// <summary>
        /// Every flag word defaults to all 32 bits set, except CustomReportFlags0, where 0xfffffffd
        /// leaves only bit 1 clear. Each instance gets its own settings value from this
        /// initializer.
        /// </summary>
        public CustomReportSettingsSpartan_t CustomReportSettings { get; set; } = new CustomReportSettingsSpartan_t
        {
            CustomReportFlags0 = 0xfffffffd,
            CustomReportFlags1 = 0xffffffff,
            CustomReportFlags2 = 0xffffffff,
            CustomReportFlags3 = 0xffffffff,
            CustomReportFlags4 = 0xffffffff,
            CustomReportFlags5 = 0xffffffff,
            CustomReportFlags6 = 0xffffffff,
            CustomReportFlags7 = 0xffffffff
        };
        /// <summary>
        /// These collections start empty rather than null, so Count, Any and the Skip/Take slices
        /// below work on a fresh record. They only fail if a caller assigns null.
        /// </summary>
        public IList<TimeHistoryEntry_t> TimeHistory { get; set; } = new List<TimeHistoryEntry_t>();
        public IList<SessionLogEntry_t> SessionLog { get; set; } = new List<SessionLogEntry_t>();
        public IList<SpartanInterval> Intervals { get; set; } = new List<SpartanInterval>();
        public IList<string> Notes { get; set; } = new List<string>();
        public IList<SpartanSoundRecord> SoundRecords { get; set; } = new List<SpartanSoundRecord>();
        /// <summary>
        /// Only the first element is read in the shown code, as a SpartanOption bit set, by
        /// IsCommunityNoiseAvailable and IsRoomAcousticsOptionInstalled.
        /// </summary>
        public IList<uint> Options { get; set; } = new List<uint>();
        public bool UsesTimeHistoryPeriodEnum { get; set; } = true;

        //Optional constructor allowing threshold override
        public SpartanRecord(int skipThreshold = 100000)
        {
            // The threshold goes to the inherited SkipThreshold. When no argument is given it is
            // 100000.
            SkipThreshold = skipThreshold;
            // The fixed-size arrays are allocated up front so readers can index into them without
            // checking for null. LnPercentiles holds six entries, all 0 until set.
            LnPercentiles = new float[6];
            DoseCriteria = new SpartanDoseCriteria_t[SpartanConstants.DoseChannels];
            DoseAlarm = new AlarmConfig_t[SpartanConstants.DoseAlarms];
            Twa = new Twa_t[SpartanConstants.DoseChannels];
        }

        //Data blocks
        public ManifestBlockSpartan_t FileManifest { get; set; }
        public DeviceInfoSpartan_t DeviceInfo { get; set; }
        public SysSettingsSpartan_t SysSettings { get; set; }
        public MeasSettingsSpartan_t MeasSettings { get; set; }
        public OverallDataSpartan_t OverallData { get; set; }
        public int OverallDataVer { get; set; }
        public ModifiedDataSpartan_t ModOverallData { get; set; }
        public ObaData48Bins_t ObaData { get; set; }
        public ExcdDataSpartan_t ExcdData { get; set; }
        public LnDataSpartan_t LnData { get; set; }
        public DailyNoise_t DailyNoise { get; set; }
        public PrePostCalSpartan_v2_t PreCal { get; set; }
        public PrePostCalSpartan_v2_t PostCal { get; set; }
        public LnStatConfig LnStatConfig { get; set; }
        public float[] ProfileData { get; set; }
        public byte[] RangeData { get; set; }
        public string DeviceDesc { get; set; }
        public IAgencyApprovalInfo AgencyInfo { get; set; }

        //Processed data
        public bool IsOptionsValid { get; set; }//Used when reading ofm files
        public override uint StartTimeSeconds { get; set; }
        public override uint RunTimeSeconds { get; set; }
        public Twa_t[] Twa { get; set; }
        [DisplayableMetric]
        public float Leq { get; set; }
        [DisplayableMetric]
        public float LAeq { get; set; }
        public float LApk { get; set; }
        public uint TApk { get; set; }
        [DisplayableMetric]
        public float LCeq { get; set; }
        [DisplayableMetric]
        public float LCpk { get; set; }
        public uint TCpk { get; set; }
        [DisplayableMetric]
        public float LZeq { get; set; }
        [DisplayableMetric]
        public float LZpk { get; set; }
        public uint TZpk { get; set; }
        [DisplayableMetric]
        public float LAFmax { get; set; }
        [DisplayableMetric]
        public float LCminusA { get; set; }
        [DisplayableMetric]
        public float LAIeq { get; set; }
        [DisplayableMetric]
        public float Dose { get; set; }
        [DisplayableMetric]
        [DisplayString("Lex,8H", DisplayStringType.DisplayString)]
        public float Lex { get; set; }
        public uint OverloadCount { get; set; }
        public float OverloadDuration { get; set; }
        public uint MotionCount { get; set; }
        public uint BumpCount { get; set; }
        public SpartanWeighting FreqWeighting { get; set; }
        public SpartanWeighting PeakWeighting { get; set; }
        public DetectorSelect TimeWeighting { get; set; }

        //Backwards compatible dose parameters (spartan only, not X21C)
        public SpartanDoseCriteria_t[] DoseCriteria { get; set; }
        public AlarmConfig_t[] DoseAlarm { get; set; }
        public bool AnyDoseEnabled { get; set; }
        public bool AnyDoseModeDose { get; set; }
        public bool AnyDoseModeIso { get; set; }

        //Time History
        public bool TimeHistoryEnabled { get; set; }
        public bool TimeHistoryObaEnabled { get; set; }
        public int TimeHistoryPeriod { get; set; }
        public uint LegacyTimeHistoryFlags { get; set; }
        public MinMax TimeHistoryMinMax { get; set; }

        //OBA
        public bool ObaEnabled { get; set; }
        public SpartanWeighting ObaFreqWeighting { get; set; }
        public DetectorSelect ObaTimeWeighting { get; set; }

        //Event Sound
        public bool EventSoundEnabled { get; set; }
        public uint SoundRecTriggerSource { get; set; }
        public float SoundRecTriggerLevel { get; set; }
        public uint SoundRecMinInterval { get; set; }
        public uint SoundRecEventPeriod { get; set; }
        public uint SoundRecPreEventPeriod { get; set; }
        public SoundRecSampleRate SoundRecSampleRate { get; set; }
        public SoundRecFormat SoundRecFormat { get; set; }
        public int AudioSampleRate { get; set; }
        public int AudioBitRate { get; set; }
        public bool SoundRecCompressed { get; set; }

        //Clipping
        public float SPL1 { get; set; }
        public float SPL2 { get; set; }
        public float Peak1 { get; set; }
        public float Peak2 { get; set; }
        public float Peak3 { get; set; }

        //Cal
        public bool AutoCalEnabled { get; set; }
        public bool CalCheckEnabled { get; set; }
        public uint CalCheckTime { get; set; }

        //Timers
        public TimerMode TimerMode { get; set; }
        public uint TimerStartDate { get; set; }
        public uint TimerStopDate { get; set; }
        public int Timer1StartTime { get; set; }
        public int Timer1StopTime { get; set; }
        public bool Timer2Enabled { get; set; }
        public int Timer2StartTime { get; set; }
        public int Timer2StopTime { get; set; }
        public bool Timer3Enabled { get; set; }
        public int Timer3StartTime { get; set; }
        public int Timer3StopTime { get; set; }
        public int TimedStopDuration { get; set; }
        public bool DailyTimerMerged { get; set; }
        public ContinuousModeInterval ContinuousInterval { get; set; }

        //Measurement History
        public bool IntervalTimeSynced { get; set; }

        //DNL
        public int DayTime { get; set; }
        public int EveningTime { get; set; }
        public float EveningPenalty { get; set; }
        public int NightTime { get; set; }
        public float NightPenalty { get; set; }

        //Ln
        public bool LnEnabled { get; set; }
        public float[] LnPercentiles { get; set; }
        public SpartanWeighting LnFreqWeighting { get; set; }
        public DetectorSelect LnTimeWeighting { get; set; }

        //Measurement History
        public bool MeasHistEnabled { get; set; }
        public uint MeasHistInterval { get; set; }

        //Gain Adjustment
        public bool GainEnabled { get; set; }

        /// <summary>
        /// Outside code cannot assign this directly; the only shown way to change it is
        /// SetFileHadMetaRecordProp.
        /// </summary>
        public bool FileHadMetaRecord { get; private set; } = false;
        /// <summary>
        /// This is a low level 'setter' method for cases where the meta record is not available.
        /// It will set the value however it is not considered best practice.
        /// </summary>
        public void SetFileHadMetaRecordProp(bool state, [CallerMemberName] string callerName = "")
        {
            // callerName is filled in by the compiler with the calling member's name. A call from
            // any member not named "Translate" returns without changing anything and raises no
            // error.
            if (callerName == "Translate")
            {
                FileHadMetaRecord = state;
            }
        }
        /// <summary>
        /// When any link in the chain is null, the lifted comparison null &gt; 0 is false. A record
        /// without a meta record therefore reports no edit bands, comments or notes instead of
        /// throwing.
        /// </summary>
        public bool HasEditBands => MetaRec?.EditBandBlock?.EditBands?.Count > 0;
        public bool HasComments => MetaRec?.MarkersBlock?.Markers?.Count > 0;
        public bool HasNotes => !string.IsNullOrEmpty(MetaRec?.GeneralBlock?.GeneralInfo?.Note);
        public string LocalDataFileName { get; set; }
        public uint FwDateTime { get; set; }

        //Note: Spartan manually enters markers
        public string Marker1 { get; set; }
        public string Marker2 { get; set; }
        public string Marker3 { get; set; }
        public string Marker4 { get; set; }
        public string Marker5 { get; set; }
        public string Marker6 { get; set; }
        public string Marker7 { get; set; }
        public string Marker8 { get; set; }
        public string Marker9 { get; set; }
        public string Marker10 { get; set; }
        public string[] Markers { get; set; }
        public TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }
        public TimeHistoryMetricFlags_B2 TimeHistoryMetricFlags_B2 { get; set; }//Not used yet
        public TimeHistoryMetricFlags_B3 TimeHistoryMetricFlags_B3 { get; set; }//Not used yet
        public TimeHistoryMetricFlags_B4 TimeHistoryMetricFlags_B4 { get; set; }//Not used yet
        // subclass properties
        // runtime record info
        public override string User
        {
            // Returns an empty string, never null, when MetaRec or any block under it is missing.
            // The same holds for Location, JobDescription and GenInfoNote.
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.User ?? ""; }
            set
            {
                // With no GeneralInfo to write into, the assigned value is dropped silently, so
                // reading it back gives "". The other three string properties behave the same way.
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.User = value;
                }
            }
        }
        public override string Location
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.Location ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.Location = value;
                }
            }
        }
        public override string JobDescription
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.JobDescription ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.JobDescription = value;
                }
            }
        }
        public override string GenInfoNote
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.Note ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.Note = value;
                }
            }
        }

        public override bool TmsEnabled
        {
            // True when GetTimeHistoryPeriod() returns 0 or a negative value, that is anything
            // below 1.
            get { return GetTimeHistoryPeriod() < 1; }
        }
        public IList<X21MetricMeta> MetricMetaMapping { get; set; }
        /// <summary>
        /// Both counts are live views of the lists, so they change as entries are added.
        /// </summary>
        public int NumberTimeHistoryRecords => TimeHistory.Count;
        public int NumberSessionLogEntries => SessionLog.Count;

        /// <summary>
        /// Time based period for legacy time history records sequenced at fixed rates
        /// </summary>
        public float? ThPeriod { get; set; }

        public (TimeHistoryMetricFlags, IEnumerable<TimeHistoryEntry_t>) GetTimeHistoryRecords730(uint startRecord = 0, int stopRecord = -1)
        {
            // stopRecord is really a record count passed to Take, not an end index.
            // TimeHistory.Count - startRecord mixes int and uint, so the arithmetic is done as
            // long. For example, with 10 entries, startRecord 4 and stopRecord -1 (or 50), the
            // count becomes 6 and entries 4 through 9 are returned.
            if (stopRecord == -1 || stopRecord > TimeHistory.Count - startRecord)
            {
                stopRecord = (int)(TimeHistory.Count - startRecord);
            }
            // Skip and Take are deferred. The sequence is not built until enumerated, and it
            // reflects the list's contents at that time. The current TimeHistoryMetricFlags value
            // is returned with it so the caller knows which metrics the entries carry.
            return (TimeHistoryMetricFlags, TimeHistory.Skip((int)startRecord).Take(stopRecord));
        }

        public IEnumerable<TimeHistoryEntry_t> GetTimeHistoryRecordsX21(int startRecord = 0, int numRecords = -1)
        {
            // A negative numRecords means all remaining records. A count larger than what remains
            // is cut back. For example, with 10 entries, startRecord 8 and numRecords 5, only 2
            // are taken. If startRecord is past the end, the count goes negative and Take yields
            // nothing.
            if (numRecords < 0 || numRecords > TimeHistory.Count - startRecord)
            {
                numRecords = (TimeHistory.Count - startRecord);
            }
            return TimeHistory.Skip(startRecord).Take(numRecords);
        }
        #region ISpartanRecordFunctions
        public bool IsObaAvailable()
        {
            // OBA counts as available when either the property flag or the device setting in
            // MeasSettings is on. Either source alone is enough.
            return ObaEnabled || MeasSettings.OBAEnable != 0;
        }
        public bool IsMeasHistEnabled()
        {
            return MeasHistEnabled || MeasSettings.MeasHistEnable != 0;
        }
        public bool IsMeasHistAvailable()
        {
            // Being enabled is not enough; at least one interval must also have been read. This is
            // what lets the Ln and OBA checks below safely index Intervals[0].
            return IsMeasHistEnabled() && Intervals.Any();
        }
        public bool IsLnEnabled()
        {
            return LnEnabled || MeasSettings.LNEnable != 0;
        }

        public bool IsMeasHistLnAvailable()
        {
            // Three conditions must all hold: measurement history is available, Ln is enabled, and
            // the firmware is at or above the Ln version constant. Only then is the first interval
            // inspected. A null first element gives false through the null-conditional.
            if (IsMeasHistAvailable() && IsLnEnabled() && FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistLnAvailableVersion))
            {
                return Intervals[0]?.LnValues != null;
            }
            return false;
        }

        public bool IsMeasHistObaAvailable()
        {
            // Same pattern as the Ln check, but gated on OBA availability and the OBA firmware
            // version constant.
            if (IsMeasHistAvailable() && IsObaAvailable() && FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistObaAvailableVersion))
            {
                // Assume that if the first Meas Hist interval is available all others will be as well.
                var interval0 = Intervals[0];
                return interval0?.ObaData != null;
            }
            return false;
        }
        public bool IsCommunityNoiseAvailable()
        {
            // The Count check prevents indexing an empty Options list; with no options word, the
            // answer is false. Only the Community bit of the first word is tested.
            return Options.Count > 0 && ((SpartanOption)Options[0]).HasFlag(SpartanOption.Community);
        }
        public override bool IsRoomAcousticsOptionInstalled()
        {
            return Options.Count > 0 && ((SpartanOption)Options[0]).HasFlag(SpartanOption.Rooms);
        }
        public override bool IsRoomAcousticsAvailable()
        {
            // Having the option installed is not enough. The Rooms data must also exist and report
            // valid OBA. A null Rooms gives false through ??.
            if (IsRoomAcousticsOptionInstalled())
            {
                return Rooms?.IsObaValid ?? false;
            }
            return false;
        }
        public override bool IsRoomAcousticsEnabled()
        {
            // True if any one of the NC, RC or NR analyses is enabled.
            return (IsRaNcEnabled() || IsRaRcEnabled() || IsRaNrEnabled());
        }
        public override bool IsRaNcEnabled()
        {
            // Each Ra check needs the shared Ra flag as well as its own flag. A specific flag set
            // while Ra is clear still reports disabled.
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Nc);
        }
        public override bool IsRaRcEnabled()
        {
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Rc);
        }
        public override bool IsRaNrEnabled()
        {
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Nr);
        }
        #endregion
        #region METHODS
        public JObject GetAudioData()
        {
            // Builds a JSON object whose property names are list positions as strings, each
            // holding {"length": milliseconds}. For example, records at positions 0 and 2 with a
            // null at 1 produce keys "0" and "2" only, so the keys can have gaps.
            var audioDataObj = new JObject();
            
            foreach (var record in SoundRecords)
            {
                // Null records, and records without a stream, are skipped and get no key at all.
                if (record != null && record.DataStream != null)
                {
                    try
                    {
                        // A failure while measuring one record, including division by zero in
                        // GetAudioLength, is caught per record. The error is written to the
                        // console, and the loop goes on without a key for that record.
                        var audioLength = GetAudioLength(record.DataStream);
                        
                        // Use the index as the property name
                        int index = SoundRecords.IndexOf(record);
                        string key = index.ToString();
                        
                        audioDataObj[key] = new JObject
                        {
                            { "length", audioLength }
                        };
                    }
                    catch (Exception ex)
                    {
                        // Log the error and continue with the next record
                        Console.WriteLine($"Error processing sound record: {ex.Message}");
                    }
                }
            }
            
            return audioDataObj;
        }

        /// <summary>
        /// Calculates the length of audio data in milliseconds based on the data stream.
        /// </summary>
        private long GetAudioLength(Stream dataStream)
        {
            long length = 0;
            // A stream that cannot seek has no usable Length, so it reports 0 milliseconds rather
            // than being read through.
            if (dataStream.CanSeek)
            {
                long numBytes = dataStream.Length;
                long bitRate = AudioBitRate;
                long sampleRate = AudioSampleRate;
                // The arithmetic is long integer arithmetic: bit rate times sample rate, divided
                // by GalneRo.BitsPerByte, gives bytes per second. For example, a bit rate of 16
                // and a sample rate of 48000 give a product of 768000 before that division. If
                // either rate is 0, or the product is smaller than the divisor, bytesPerSecond
                // becomes 0 and the next line throws DivideByZeroException.
                long bytesPerSecond = (bitRate * sampleRate) / GalneRo.BitsPerByte;
                // Multiplying the byte count by GalneRo.MilliPerSecond before dividing keeps
                // precision that dividing first would lose. Integer division still truncates any
                // fractional millisecond.
                length = (numBytes * GalneRo.MilliPerSecond) / bytesPerSecond;
            }
            return length;
        }
        #endregion
    }
}

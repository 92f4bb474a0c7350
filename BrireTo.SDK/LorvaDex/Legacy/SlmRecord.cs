/*
 * Holds each value read from one meter record as a settable property, grouped by the block it
 * comes from, and the other parts of SlmRecord derive results from them. GetSEL and GetSE use LAeq
 * and RunTime, GetLdn and GetLden use DailyNoise with the day, evening and night times, and GetLn
 * uses LnValues with LnInfo or LnStats. GetPreCalData combines CalHistoryData, OldCalData and
 * SessionLog. CalHistoryData stays empty until InitCalHistoryData runs after CalHistory is set.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A record of a sound level meter (831, 831C, LxT) data file, as SlmTranslator and
    /// SlmBlockParser fill it from the record's blocks. Levels are in dB; times are meter seconds.
    /// </summary>
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, ISlmRecord
    {
        /// <summary>
        /// The displayable metrics of the record by name, for mode 0; filled by
        /// DisplayableMetricHelpers.LoadDisplayableMetrics from the [DisplayableMetric] members.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new Dictionary<int, Dictionary<string, Func<ILDRecord, float>>> { { 0, new Dictionary<string, Func<ILDRecord, float>>() } };

        public SlmRecord()
        {
            // MetaRec gets a ManifestBlock object here, so code reading MetaRec.ManifestBlock on a
            // record that was never filled does not find null.
            MetaRec = new MetaDataRecord { ManifestBlock = new ManifestMetaBlock() };
            FullOctaveSpectra = NewSpectra(SlmConstants.FullOctave);
            ThirdOctaveSpectra = NewSpectra(SlmConstants.ThirdOctave);
            // The table has NumLnStatBins + 1 entries because bin 0 counts the levels under the
            // range, and GetLnFromTable stops above bin 0. An all-zero table, as here, makes GetLn
            // with legacy set return GalneRo.InvalidVal.
            LnInfo = new SlmLnInfo_t { lnTable = new int[SlmConstants.NumLnStatBins + 1] };
            // Dose[i] is an array element, so the assignment changes the stored struct. Setting
            // doseName on a copy held in a local would leave the array's entry null.
            for (int i = 0; i < Dose.Length; i++)
            {
                Dose[i].doseName = string.Empty;
            }
        }

        #region Header

        public int SerialNum { get; set; }
        /// <summary>
        /// GetPreCalData compares this with calibration dates and session log timestamps, so all
        /// three must be on the same meter clock.
        /// </summary>
        public uint StartTime { get; set; }
        public uint EndTime { get; set; }

        /// <summary>
        /// Run time in seconds.
        /// </summary>
        public float RunTime { get; set; }
        public uint PauseTime { get; set; }

        public override uint StartTimeSeconds { get => StartTime; set => StartTime = value; }
        /// <summary>
        /// Negative run times clamp to 0 and fractions are dropped: a RunTime of 12.7 gives 12, and
        /// -3 gives 0.
        /// </summary>
        public override uint RunTimeSeconds { get => (uint)Math.Max(0f, RunTime); set => RunTime = value; }

        /// <summary>
        /// IsFrenchNf30Active passes only whether this is non-null to AgencyApproval.GetAgency.
        /// </summary>
        public IAgencyApprovalInfo AgencyInfo { get; set; }

        #endregion

        #region System, preferences and settings blocks

        public SystemSettings_t SysProperties { get; set; }
        public int SysPropsVersion { get; set; }
        public int SysPropsStructSize { get; set; }
        public bool XducerEnable { get; set; }
        public int XducerUnits { get; set; }
        public string XducerUnitsCustom { get; set; }
        public float XducerSensitivity { get; set; }
        public float VoltageCalibration { get; set; }
        public float RangeCalibration { get; set; }
        public float ObaLowRangeCalibration { get; set; }
        public float GainCalibration { get; set; }

        public UserPreferences_t UserProperties { get; set; }
        public int UserPropsVersion { get; set; }
        public int UserPropsStructSize { get; set; }
        public int DateFormat { get; set; }
        public int DecimalFormat { get; set; }
        public int Language { get; set; }
        public int TaktMetricEnable { get; set; }
        public int GPSControl { get; set; }
        public UnitConversion UnitsSystem { get; set; }
        public RandomCorrection RICorrection { get; set; }
        public float[] FullOctaveReferenceSpectra1 { get; } = new float[GalneRo.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra2 { get; } = new float[GalneRo.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra3 { get; } = new float[GalneRo.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra4 { get; } = new float[GalneRo.FullOctaveBins];
        public float[] ThirdOctaveReferenceSpectra1 { get; } = new float[GalneRo.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra2 { get; } = new float[GalneRo.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra3 { get; } = new float[GalneRo.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra4 { get; } = new float[GalneRo.ThirdOctaveBins];
        public string FullOctaveReferenceSpectra1Name { get; set; }
        public string FullOctaveReferenceSpectra2Name { get; set; }
        public string FullOctaveReferenceSpectra3Name { get; set; }
        public string FullOctaveReferenceSpectra4Name { get; set; }
        public string ThirdOctaveReferenceSpectra1Name { get; set; }
        public string ThirdOctaveReferenceSpectra2Name { get; set; }
        public string ThirdOctaveReferenceSpectra3Name { get; set; }
        public string ThirdOctaveReferenceSpectra4Name { get; set; }

        public MeasControls_t MeasProperties { get; set; }
        public int MeasPropsVersion { get; set; }
        public int MeasPropsStructSize { get; set; }
        public string SetupName { get; set; }
        public uint MeasurementPeriod { get; set; }
        public int SlmGain { get; set; }
        public int AudioCompression { get; set; }
        /// <summary>
        /// GetRmsWeightId, GetPeakWeightId and GetDetectorId map these indexes to the Id enums by
        /// member name through Enum.Parse. An index name with no match in the Id enum throws
        /// instead of mapping.
        /// </summary>
        public WeightingNdx RmsWeightIndex { get; set; }
        public WeightingNdx PeakWeightIndex { get; set; }
        public DetectorNdx DetectorIndex { get; set; }
        public RmsWeightId FrequencyWeighting { get; set; }
        public PeakWeightId PeakWeighting { get; set; }
        public DetectorId Detector { get; set; }
        public IntegrationMethod Integration { get; set; }
        public string OverallTitle { get; set; }
        public SlmDoseSettings[] Dose { get; } = new SlmDoseSettings[SlmConstants.DoseChannels];
        public float SplTrig1 { get; set; }
        public float SplTrig2 { get; set; }
        public float PeakTrig1 { get; set; }
        public float PeakTrig2 { get; set; }
        public float PeakTrig3 { get; set; }
        public string[] MarkerNames { get; } = new string[SlmConstants.NumMarkers];
        public ObaBandwidth ObaBandWidth { get; set; }
        public TimeHistoryPeriod SamplePeriod { get; set; }
        /// <summary>
        /// GetLn reads LnValues[lnIndex] as a percent, and OverallLns holds the stored result at
        /// the same index. For example, bins {2, 0, 3, 5} with lowerdB 30, one bin per dB and 50
        /// percent give a total of 10 and a target of 5. Bin 3 alone reaches 5, so Ln is 30 + 2 =
        /// 32 dB.
        /// </summary>
        public float[] LnValues { get; } = new float[SlmConstants.NumLns];
        /// <summary>
        /// NightAndEveningSeconds takes the night from NightTime to DayTime and the evening from
        /// EveningTime to NightTime, wrapping past midnight. DayTime 7 h, EveningTime 19 h and
        /// NightTime 22 h give a 9 h night, a 3 h evening and a 12 h Lden day. An evening that
        /// would make night plus evening longer than a day counts as 0.
        /// </summary>
        public uint DayTime { get; set; }
        public uint EveningTime { get; set; }
        public uint NightTime { get; set; }
        /// <summary>
        /// DailyLevel multiplies a period's mean linear level by 10^(penalty/10), so a 10 dB
        /// penalty raises that period tenfold before weighting by its length.
        /// </summary>
        public float EveningPenalty { get; set; }
        public float NightPenalty { get; set; }
        public bool MeasSnapShotEnable { get; set; }
        public uint MeasSnapShotPeriod { get; set; }
        public bool EnableExceedAudioSnapshot { get; set; }
        public uint ExcSnapShotPeriod { get; set; }
        public uint SnapShotPreTrig { get; set; }
        public int ExcdTHSpectra { get; set; }
        public TimeHistoryPeriod ExcdTHPeriod { get; set; }
        public int MeasSpectralLn { get; set; }
        public uint ExcdTHCount { get; set; }
        public uint ExcdTHPreCount { get; set; }
        public WeightingNdx ObaWeightIndex { get; set; }
        public float WindScale { get; set; }
        public int WindUnits { get; set; }
        public WindDirection WindDirection { get; set; }
        public float WindThreshold { get; set; }
        public float WindExcdLevel { get; set; }
        public float WindHysteresis { get; set; }
        public uint WindPause { get; set; }
        public float ADC1Scale { get; set; }
        public float ADC1Offset { get; set; }
        public string ADC1Units { get; set; }
        public string ADC1Description { get; set; }
        public float ADC2Scale { get; set; }
        public float ADC2Offset { get; set; }
        public string ADC2Units { get; set; }
        public string ADC2Description { get; set; }
        public WeatherEnable WeatherOption { get; set; }
        public int ObaMaxSpectra { get; set; }
        public InstrumentMode Mode { get; set; }
        public uint ExitTime { get; set; }
        public Frequency LoBand { get; set; }
        public Frequency HiBand { get; set; }
        public Rt60NoiseType Rt60NoiseType { get; set; }
        public float Rt60Attenuation { get; set; }
        public Rt60Method Rt60TriggerMethod { get; set; }
        public Frequency Rt60TriggerSource { get; set; }
        public float Rt60TriggerLevel { get; set; }
        public Rt60Bandwidth Rt60Bandwidth { get; set; }
        public uint Rt60BuildTime { get; set; }
        public Rt60RunTime Rt60RunTime { get; set; }
        public uint Rt60RunCount { get; set; }
        public Rt60SamplePeriod Rt60SamplePeriod { get; set; }
        public int Rt60SaveAverage { get; set; }
        public int Rt60SaveAll { get; set; }
        /// <summary>
        /// GetFftWindowCorrection maps stored values 0, 1 and 2 to 1.5, 1.0 and 3.77, and any other
        /// value to 1.5.
        /// </summary>
        public FftWindow FftWindow { get; set; }
        public FftFrequencySpan FftFreqSpan { get; set; }
        public FftLines FftLines { get; set; }
        public FftRunMode FftRunMode { get; set; }
        public FftTonalityStandard FftTonality { get; set; }
        /// <summary>
        /// Stored n gives n + 1 dB in GetFftToneSeekDelta, so 2 gives 3 dB, and a negative value
        /// gives 1 dB.
        /// </summary>
        public FftToneSeekDelta ToneSeekDelta { get; set; }
        /// <summary>
        /// GetFftRegressionRange turns stored n into 0.75 + 0.25 n, so 2 gives 1.25, and a negative
        /// value gives 0.75.
        /// </summary>
        public FftRegressionRange RegressionRange { get; set; }
        public uint RunTimer { get; set; }
        public int MeasHistEnabled { get; set; }
        public uint MeasCounts { get; set; }
        public ObaRange ObaRange { get; set; }
        public HeaterState VaisalaHeaterState { get; set; }
        public uint VaisalaHeaterEnaTime { get; set; }
        public uint VaisalaHeaterDisTime { get; set; }
        public int MeasAlertTriggerSource { get; set; }
        public float MeasAlertTriggerLevel { get; set; }

        #endregion

        #region Overall

        public slm2 AnyData { get; set; }
        [DisplayableMetric]
        public float Leq { get; set; }
        /// <summary>
        /// GetSEL and GetSE treat a value not above GalneRo.InvalidVal as missing. For example,
        /// LAeq 70 dB over a RunTime of 100 s gives an SEL of 70 + 10·log10(100) = 90 dB.
        /// </summary>
        [DisplayableMetric]
        public float LAeq { get; set; }
        [DisplayableMetric]
        public float LCeq { get; set; }
        [DisplayableMetric]
        public float Peak { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public uint MaxTime { get; set; }
        public uint MinTime { get; set; }
        public uint PeakMaxTime { get; set; }
        public float SEA { get; set; }
        public float LTm5 { get; set; }
        public float LwIeq { get; set; }
        public float Lweq { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; }
        public SpectraInfo_t ThirdOctaveSpectra { get; set; }
        public float[] TWA { get; } = new float[SlmConstants.DoseChannels];
        public uint Trig1Count { get; set; }
        public float Trig1Duration { get; set; }
        public uint Trig2Count { get; set; }
        public float Trig2Duration { get; set; }
        public uint Peak1Count { get; set; }
        public float Peak1Duration { get; set; }
        public uint Peak2Count { get; set; }
        public float Peak2Duration { get; set; }
        public uint Peak3Count { get; set; }
        public float Peak3Duration { get; set; }
        public Overload_t OverLoads { get; set; }
        /// <summary>
        /// Each period's linear sum is divided by its sample count. A period with 0 samples makes
        /// its own getter return GalneRo.InvalidVal, and it is left out of the day-long level,
        /// whose length then counts only the measured periods.
        /// </summary>
        public DailyNoise_t DailyNoise { get; set; }
        public Gps_t GPSData { get; set; }
        public WeatherData_t Weather { get; set; }
        public EnvPreampInfo_t EnvPreampInfo { get; set; }
        public EnvPreampData_t EnvPreampData { get; set; }
        public SystemMetrics_t SystemMetrics { get; set; }

        #endregion

        #region Ln

        /// <summary>
        /// When this is null, GetLn uses SlmConstants.LnBinsPerdB, LnLowerdB and LnUpperdB.
        /// </summary>
        public LnStatConfig LnStatConfig { get; set; }
        /// <summary>
        /// GetLn reads only the first numBins + 1 entries of lnTable.bins, and null bins give
        /// GalneRo.InvalidVal.
        /// </summary>
        public LnStatTable_t LnStats { get; set; }
        /// <summary>
        /// Only GetLn with legacy set reads this. Version 2 tables have SlmConstants.LnBinsPerdB
        /// bins per dB, and any other version has one.
        /// </summary>
        public SlmLnInfo_t LnInfo { get; set; }
        public float[] OverallLns { get; } = new float[SlmConstants.NumLns];
        public int NumOBA { get; set; }
        public LnStatTable_t[] ObaSpectraLn { get; set; }
        public int[,] SpectralLns { get; set; }

        #endregion

        #region Calibration

        /// <summary>
        /// GetPreCalData falls back to this block's date and scale when no CalHistoryData entry is
        /// at or before StartTime. It uses this block's calibrationLevel unless the session log
        /// gives one.
        /// </summary>
        public CalHistory_t OldCalData { get; set; }
        /// <summary>
        /// InitCalHistoryData copies the entries with a nonzero calibrationDate into
        /// CalHistoryData, sorted by date. Until that runs, GetPreCalData sees none of them.
        /// </summary>
        public CalHistory2_t CalHistory { get; set; }
        public CalCheckHistory_t CalCheckHistory { get; set; }

        /// <summary>
        /// The calibrations of CalHistory that were made (date set), oldest first.
        /// </summary>
        public List<CalData2_t> CalHistoryData { get; } = new List<CalData2_t>();

        #endregion

        #region Session log, time history, events, intervals, FFT, RT60

        /// <summary>
        /// GetPreCalData takes cal_level from the last entry, in list order, whose flags low byte
        /// is ActionCal and whose timestamp is at or before StartTime.
        /// </summary>
        public SessionLog SessionLog { get; } = new SessionLog();
        public TimeHistoryManager THMngr { get; } = new TimeHistoryManager();
        public TimeHistoryOptions TimeHistOptions { get; } = new TimeHistoryOptions();
        public bool TimeHistoryTruncated { get; set; }
        /// <summary>
        /// Rt60CalcData averages the Sample entries that have IncludeInAvg set.
        /// UpdateDecaysWithMetaData sets that flag, so it must run first for exclusions in the
        /// metadata to count.
        /// </summary>
        public List<EventInfo> Events { get; } = new List<EventInfo>();
        public List<EventTriggerConfig_t> EventTriggers { get; } = new List<EventTriggerConfig_t>();
        public List<IntervalInfo> Intervals { get; } = new List<IntervalInfo>();
        public MeasureFft FftOverall { get; } = new MeasureFft();
        public List<MeasureFft> FftHistory { get; } = new List<MeasureFft>();

        /// <summary>
        /// The room measurement: source position 1 and its receiver, whose T2 holds the RT60
        /// average.
        /// </summary>
        public RoomTx P1 { get; } = new RoomTx();

        #endregion

        public override bool TmsEnabled => false;

        /// <summary>
        /// Time stamp of time history record entryNum, or 0 when there is none.
        /// </summary>
        public override long GetTimeHistoryTimestamp(int entryNum)
        {
            // An index outside THMngr.THRecs gives 0 instead of throwing, so a result of 0 also
            // means there is no entry.
            return entryNum >= 0 && entryNum < THMngr.THRecs.Count ? THMngr.THRecs[entryNum].TimeStamp : 0;
        }

        private static SpectraInfo_t NewSpectra(int type)
        {
            // Bands are indexed in 1/3 octave steps in both spectra (SlmBlockParser.ProcessBlockOverall).
            return new SpectraInfo_t
            {
                type = type,
                overallSpectra = new float[GalneRo.ThirdOctaveBins],
                maxSpectra = new float[GalneRo.ThirdOctaveBins],
                minSpectra = new float[GalneRo.ThirdOctaveBins]
            };
        }
    }
}

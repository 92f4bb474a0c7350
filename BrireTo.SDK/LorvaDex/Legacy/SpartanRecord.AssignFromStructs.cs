/*
 * Fills a SpartanRecord from the fixed structs read out of a Spartan data file, with one
 * AssignPropertiesFromStruct overload per struct type. Most overloads just keep the struct they
 * are given. The settings overload spreads its struct into typed properties through IsOn and
 * DoseCriterion, and the overall-data overload derives dB levels through EquivalentLevel. The
 * overloads share record state: Leq picks its detector by the FreqWeighting that the settings
 * overload sets, and EquivalentLevel divides by the RunTimeSeconds that the overall-data overload
 * sets first. The settings should therefore be assigned before the overall data. The four room
 * acoustics overloads build up one Rooms object and keep each part whatever order they arrive in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// The displayable metrics of the record by name, for mode 0; filled by
        /// DisplayableMetricHelpers.LoadDisplayableMetrics from the [DisplayableMetric] members.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new Dictionary<int, Dictionary<string, Func<ILDRecord, float>>> { { 0, new Dictionary<string, Func<ILDRecord, float>>() } };

        public void AssignPropertiesFromStruct(FileInfoHeaderSpartan_t fileHeader)
        {
            // A null name becomes an empty string, so DataFileName is never null after this call.
            DataFileName = fileHeader.name ?? string.Empty;
        }

        /// <summary>
        /// Keeps the settings and mirrors them into the record's dose, alarm, time history, OBA,
        /// sound recording, trigger, timer, community noise, Ln, interval and marker properties.
        /// </summary>
        public void AssignPropertiesFromStruct(MeasSettingsSpartan_t settings)
        {
            // The whole struct is kept in MeasSettings as well as being spread into the typed
            // properties below.
            MeasSettings = settings;

            // The stored numbers are cast straight into the SDK enums, so both must share their
            // numbering. An unknown number becomes an undefined enum value rather than an error.
            FreqWeighting = (SpartanWeighting)settings.FrequencyWeighting;
            TimeWeighting = (DetectorSelect)settings.TimeWeighting;
            PeakWeighting = (SpartanWeighting)settings.PeakWeighting;

            // Four dose channels in order, so DoseCriteria[0] is Dos1 and DoseCriteria[3] is Dos4.
            DoseCriteria = new[]
            {
                DoseCriterion(settings.Dos1Enable, settings.Dos1Title, settings.Dos1Mode, settings.Dos1FrequencyWeighting, settings.Dos1TimeWeighting,
                    settings.Dos1PeakWeighting, settings.Dos1ExchangeRate, settings.Dos1ThresholdEnable, settings.Dos1ThresholdLevel,
                    settings.Dos1CriterionLevel, settings.Dos1CriterionTime, settings.Dos1ShiftTime),
                DoseCriterion(settings.Dos2Enable, settings.Dos2Title, settings.Dos2Mode, settings.Dos2FrequencyWeighting, settings.Dos2TimeWeighting,
                    settings.Dos2PeakWeighting, settings.Dos2ExchangeRate, settings.Dos2ThresholdEnable, settings.Dos2ThresholdLevel,
                    settings.Dos2CriterionLevel, settings.Dos2CriterionTime, settings.Dos2ShiftTime),
                DoseCriterion(settings.Dos3Enable, settings.Dos3Title, settings.Dos3Mode, settings.Dos3FrequencyWeighting, settings.Dos3TimeWeighting,
                    settings.Dos3PeakWeighting, settings.Dos3ExchangeRate, settings.Dos3ThresholdEnable, settings.Dos3ThresholdLevel,
                    settings.Dos3CriterionLevel, settings.Dos3CriterionTime, settings.Dos3ShiftTime),
                DoseCriterion(settings.Dos4Enable, settings.Dos4Title, settings.Dos4Mode, settings.Dos4FrequencyWeighting, settings.Dos4TimeWeighting,
                    settings.Dos4PeakWeighting, settings.Dos4ExchangeRate, settings.Dos4ThresholdEnable, settings.Dos4ThresholdLevel,
                    settings.Dos4CriterionLevel, settings.Dos4CriterionTime, settings.Dos4ShiftTime),
            };
            // These flags are derived from DoseCriteria, so disabled channels never count toward
            // them.
            AnyDoseEnabled = DoseCriteria.Any(d => d.Enabled);
            AnyDoseModeDose = DoseCriteria.Any(d => d.Enabled && d.Mode == DoseMode_t.Dose);
            // Any enabled mode other than Dose counts as ISO. If two enabled channels use
            // different modes, both flags are true.
            AnyDoseModeIso = DoseCriteria.Any(d => d.Enabled && d.Mode != DoseMode_t.Dose);

            // Two alarm configs, with alarm 1 at index 0. The limit of the second alarm comes from
            // the field named Alarm2_LimitLevel.
            DoseAlarm = new[]
            {
                new AlarmConfig_t { Enabled = IsOn(settings.Alarm1Enable), LEDIndicator = IsOn(settings.Alarm1LEDIndicator), Source = settings.Alarm1Source,
                    ActionLevel = settings.Alarm1ActionLevel, LimitLevel = settings.Alarm1LimitLevel },
                new AlarmConfig_t { Enabled = IsOn(settings.Alarm2Enable), LEDIndicator = IsOn(settings.Alarm2LEDIndicator), Source = settings.Alarm2Source,
                    ActionLevel = settings.Alarm2ActionLevel, LimitLevel = settings.Alarm2_LimitLevel },
            };

            // Through IsOn only PROP_ON reads as enabled; every other stored value gives false.
            TimeHistoryEnabled = IsOn(settings.TimeHistoryEnable);
            TimeHistoryObaEnabled = IsOn(settings.TimeHistOBAEnable);
            TimeHistoryPeriod = settings.TimeHistoryPeriod;
            LegacyTimeHistoryFlags = settings.TimeHistoryFlags;
            // The min/max selection and the flag word are kept as stored; only the cast to MinMax
            // changes the type.
            TimeHistoryMinMax = (MinMax)settings.TimeHistMinMax;

            // OBAEnable is compared with zero rather than passed through IsOn, so any nonzero
            // value enables it.
            ObaEnabled = settings.OBAEnable != 0;
            ObaFreqWeighting = (SpartanWeighting)settings.OBAFreqWeight;
            ObaTimeWeighting = (DetectorSelect)settings.OBATimeWeight;

            EventSoundEnabled = IsOn(settings.EventSoundRecEnable);
            SoundRecTriggerSource = settings.SoundRecTrigSrc;
            SoundRecTriggerLevel = settings.SoundRecTrigLvl;
            SoundRecMinInterval = settings.SoundRecMinInterval;
            SoundRecEventPeriod = settings.SoundRecEventPeriod;
            SoundRecPreEventPeriod = settings.SoundRecPreEventPeriod;
            SoundRecSampleRate = settings.SoundRecSampleRate;
            SoundRecFormat = settings.SoundRecFormat;

            SPL1 = settings.SPL1;
            SPL2 = settings.SPL2;
            Peak1 = settings.Peak1;
            Peak2 = settings.Peak2;
            Peak3 = settings.Peak3;

            AutoCalEnabled = IsOn(settings.AutoCalEnable);
            CalCheckEnabled = IsOn(settings.CalCheckEnable);
            CalCheckTime = settings.CalCheckTime;

            // The timer values are copied one to one. Only the mode and the continuous interval
            // are cast to enums, and the three enable flags go through IsOn.
            TimerMode = (TimerMode)settings.TimerMode;
            TimerStartDate = settings.TimerStartDate;
            TimerStopDate = settings.TimerStopDate;
            Timer1StartTime = settings.Timer1StartTime;
            Timer1StopTime = settings.Timer1StopTime;
            Timer2Enabled = IsOn(settings.Timer2Enable);
            Timer2StartTime = settings.Timer2StartTime;
            Timer2StopTime = settings.Timer2StopTime;
            Timer3Enabled = IsOn(settings.Timer3Enable);
            Timer3StartTime = settings.Timer3StartTime;
            Timer3StopTime = settings.Timer3StopTime;
            TimedStopDuration = settings.TimedStopDuration;
            DailyTimerMerged = IsOn(settings.DailyTimerMerge);
            ContinuousInterval = (ContinuousModeInterval)settings.ContModeInterval;

            // Day, evening and night start times and penalties are copied unchanged; no combined
            // level is worked out here.
            DayTime = settings.DayTime;
            EveningTime = settings.EveningTime;
            EveningPenalty = settings.EveningPenalty;
            NightTime = settings.NightTime;
            NightPenalty = settings.NightPenalty;

            LnEnabled = IsOn(settings.LNEnable);
            // The six percentile settings in order, with LNPerc1 at index 0.
            LnPercentiles = new[] { settings.LNPerc1, settings.LNPerc2, settings.LNPerc3, settings.LNPerc4, settings.LNPerc5, settings.LNPerc6 };
            LnFreqWeighting = (SpartanWeighting)settings.LNFrequencyWeighting;
            LnTimeWeighting = (DetectorSelect)settings.LNTimeWeighting;

            MeasHistEnabled = IsOn(settings.MeasHistEnable);
            MeasHistInterval = (uint)settings.MeasHistInterval;
            IntervalTimeSynced = IsOn(settings.IntervalTimeSync);
            GainEnabled = IsOn(settings.GainEnable);

            Marker1 = settings.Marker1;
            Marker2 = settings.Marker2;
            Marker3 = settings.Marker3;
            Marker4 = settings.Marker4;
            Marker5 = settings.Marker5;
            Marker6 = settings.Marker6;
            Marker7 = settings.Marker7;
            Marker8 = settings.Marker8;
            Marker9 = settings.Marker9;
            Marker10 = settings.Marker10;
            // Markers is built after the ten assignments above, so it holds this call's values
            // with Marker1 at index 0.
            Markers = new[] { Marker1, Marker2, Marker3, Marker4, Marker5, Marker6, Marker7, Marker8, Marker9, Marker10 };

            // The four time history flag words are copied as stored, with TimeHistFlags1 going
            // into the property without a suffix.
            TimeHistoryMetricFlags = settings.TimeHistFlags1;
            TimeHistoryMetricFlags_B2 = settings.TimeHistFlags2;
            TimeHistoryMetricFlags_B3 = settings.TimeHistFlags3;
            TimeHistoryMetricFlags_B4 = settings.TimeHistFlags4;

            RoomAcousticsEnable = settings.RoomAcousticsEnableFlags;
        }

        /// <summary>
        /// Keeps the overall data and works out the start, run time, counts and the levels of
        /// each frequency weighting from its detectors, which hold power ratios (the linear level
        /// summed over the run time).
        /// </summary>
        public void AssignPropertiesFromStruct(OverallDataSpartan_t overallData)
        {
            // RunTimeSeconds is set here, before any level below, because EquivalentLevel and the
            // Lex test both read it.
            OverallData = overallData;
            StartTimeSeconds = overallData.startTime;
            RunTimeSeconds = overallData.overallCount;
            MotionCount = overallData.overallMotionCount;
            BumpCount = overallData.overallBumpCount;
            // With no twa array, Twa keeps its earlier value. Otherwise ToArray gives the record
            // its own copy, so later changes to the struct's array do not reach it.
            if (overallData.twa != null)
            {
                Twa = overallData.twa.ToArray();
            }

            var detectors = overallData.detectors;
            // With no detectors, or fewer than one per weighting, the method returns after the
            // counts. The levels, peaks, Lex and Dose then keep their earlier values.
            if (detectors == null || detectors.Length < SpartanConstants.NumWeightings)
            {
                return;
            }

            // Each eq level is the detector's summed linear energy divided by the run time. For
            // example, energy 7200 over 3600 s passes 2 to ToDecibels.
            LAeq = EquivalentLevel(detectors[(int)SpartanWeighting.A].linear.level);
            LCeq = EquivalentLevel(detectors[(int)SpartanWeighting.C].linear.level);
            LZeq = EquivalentLevel(detectors[(int)SpartanWeighting.Z].linear.level);
            // Leq follows the weighting chosen in the settings when that weighting indexes a
            // detector, and falls back to LAeq otherwise.
            Leq = (int)FreqWeighting < detectors.Length ? EquivalentLevel(detectors[(int)FreqWeighting].linear.level) : LAeq;
            LAIeq = EquivalentLevel(detectors[(int)SpartanWeighting.A].impulse.level);
            // Difference of the two levels just set, in dB.
            LCminusA = LCeq - LAeq;

            // Peaks and the fast maximum are single maxima, not sums, so they are converted
            // without dividing by the run time. Their times are copied from tmax unchanged.
            LApk = detectors[(int)SpartanWeighting.A].peak.max.ToDecibels();
            TApk = detectors[(int)SpartanWeighting.A].peak.tmax;
            LCpk = detectors[(int)SpartanWeighting.C].peak.max.ToDecibels();
            TCpk = detectors[(int)SpartanWeighting.C].peak.tmax;
            LZpk = detectors[(int)SpartanWeighting.Z].peak.max.ToDecibels();
            TZpk = detectors[(int)SpartanWeighting.Z].peak.tmax;
            LAFmax = detectors[(int)SpartanWeighting.A].fast.max.ToDecibels();

            // Lex,8h: the A-weighted level normalised to an 8 hour day.
            Lex = RunTimeSeconds > 0 ? CalculateLepd(LAeq, RunTimeSeconds, GalneRo.SecondsPer8Hours) : GalneRo.InvalidVal;
            // GetDose is reached only on this path, so a record whose detectors are missing or
            // short keeps its earlier Dose.
            Dose = GetDose();
        }

        public void AssignPropertiesFromStruct(DailyNoise_t dailyNoise)
        {
            DailyNoise = dailyNoise;
        }

        public void AssignPropertiesFromStruct(LnStatConfig_t lnStatConfig)
        {
            // The struct is wrapped in a new LnStatConfig object, whereas the neighbouring
            // overloads keep their structs as they are.
            LnStatConfig = new LnStatConfig(lnStatConfig);
        }

        public void AssignPropertiesFromStruct(LnDataSpartan_t lnData)
        {
            LnData = lnData;
        }

        public void AssignPropertiesFromStruct(ExcdDataSpartan_t excdData)
        {
            ExcdData = excdData;
        }

        public void AssignPropertiesFromStruct(PTBInfo_t ptbInfo)
        {
            PTBInfo = ptbInfo;
        }

        /// <summary>
        /// The room's octave bands; the NC, RC and NR ratings already read are kept.
        /// </summary>
        public void AssignPropertiesFromStruct(RaObaResult_t roomsOba)
        {
            // Nc, Rc and Nr are read from the previous object with null propagation. They are null
            // when no Rooms existed, so the OBA result may come before or after the ratings.
            Rooms = new RoomAcoustics(roomsOba) { Nc = Rooms?.Nc, Rc = Rooms?.Rc, Nr = Rooms?.Nr };
        }

        public void AssignPropertiesFromStruct(RaNcResult_t roomsNc)
        {
            // Rooms is created empty when no OBA result came first. A later OBA call carries this
            // rating over.
            Rooms = Rooms ?? new RoomAcoustics();
            Rooms.Nc = new NoiseCriteria(roomsNc);
        }

        public void AssignPropertiesFromStruct(RaRcResult_t roomsRc)
        {
            Rooms = Rooms ?? new RoomAcoustics();
            Rooms.Rc = new RoomCriteria(roomsRc);
        }

        public void AssignPropertiesFromStruct(RaNrResult_t roomsNr)
        {
            Rooms = Rooms ?? new RoomAcoustics();
            Rooms.Nr = new NoiseRating(roomsNr);
        }

        private float EquivalentLevel(float energy)
        {
            // A run time of zero gives InvalidVal instead of dividing by zero.
            return RunTimeSeconds > 0 ? (energy / RunTimeSeconds).ToDecibels() : GalneRo.InvalidVal;
        }

        /// <summary>
        /// Only the exact PROP_ON value counts as on; every other value, including undefined ones,
        /// is off.
        /// </summary>
        private static bool IsOn(PropOnOff_t value)
        {
            return value == PropOnOff_t.PROP_ON;
        }

        /// <summary>
        /// Builds one dose channel from its twelve settings. The weightings and the exchange rate
        /// are cast to SDK enums by numeric value, and the on/off fields go through IsOn.
        /// </summary>
        private static SpartanDoseCriteria_t DoseCriterion(PropOnOff_t enable, string title, DoseMode_t mode, FreqWeighting_t freqWeighting,
            DetectorSelect_t timeWeighting, PeakWeighting_t peakWeighting, ExchangeRateId_t exchangeRate, PropOnOff_t thresholdEnable,
            float thresholdLevel, float criterionLevel, float criterionTime, float shiftTime)
        {
            return new SpartanDoseCriteria_t
            {
                Enabled = IsOn(enable),
                Title = title,
                Mode = mode,
                FreqWeighting = (SpartanWeighting)freqWeighting,
                TimeWeighting = (DetectorSelect)timeWeighting,
                PeakWeighting = (SpartanWeighting)peakWeighting,
                // The settings keep the exchange rate as its dB value once AdjustOddballSettings
                // has run, the same numbers as SpartanExchangeRate.
                ExchangeRate = (SpartanExchangeRate)exchangeRate,
                ThresholdEnabled = IsOn(thresholdEnable),
                ThresholdLevel = thresholdLevel,
                CriterionLevel = criterionLevel,
                CriterionTime = criterionTime,
                ShiftTime = shiftTime,
            };
        }
    }
}

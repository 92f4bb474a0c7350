using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ZennoFenStd;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, ISlmRecord
    {
        /// <summary>
        /// The events MarineMammalsProtection found in the record's sound records, and their sums.
        /// </summary>
        public MarineMammalsSummaryData MarineMammalsSummary { get; set; }

        public List<MarineMammalsData> MarineMammalsResults { get; set; }

        /// <summary>
        /// LAE: the A-weighted sound exposure level of the run, LAeq + 10·log10(run time in s).
        /// </summary>
        public float GetSEL()
        {
            return LAeq > GalneRo.InvalidVal && RunTime > 0 ? LAeq + (float)(10 * Math.Log10(RunTime)) : GalneRo.InvalidVal;
        }

        /// <summary>
        /// The A-weighted sound exposure in Pa²·h over the run (hours 0), or over the given number
        /// of hours at the run's LAeq (8 for EA8, 40 for EA40).
        /// </summary>
        public float GetSE(int hours)
        {
            if (!(LAeq > GalneRo.InvalidVal))
            {
                return GalneRo.InvalidVal;
            }
            double duration = hours == 0 ? RunTime / (double)GalneRo.SecondsPerHour : hours;
            return (float)(GalneRo.TwentyMicroPaSquared * Math.Pow(10, LAeq / 10.0) * duration);
        }

        /// <summary>
        /// Ln of percentile LnValues[lnIndex]; with stored, the value worked out when the record
        /// was read (OverallLns) instead of one computed from the table now.
        /// </summary>
        public float GetLn(int lnIndex, bool legacy, bool stored)
        {
            return stored ? OverallLns[lnIndex] : GetLn(lnIndex, legacy);
        }

        /// <summary>
        /// The French NF S 31-110 mode: the record's firmware is the LNE approved one and the
        /// agency approval option is on.
        /// </summary>
        public bool IsFrenchNf30Active()
        {
            return new AgencyApproval().GetAgency(FwVersion, MeterType, AgencyInfo != null) == Agency.LNE;
        }

        public float GetLdn()
        {
            var (night, evening) = NightAndEveningSeconds(false);
            return DailyLevel((DailyNoise.Ldn_Day, DailyNoise.T_Ldn_Day, GalneRo.SecondsPerDay - night, 0f),
                (DailyNoise.Ldn_Night, DailyNoise.T_Ldn_Night, night, NightPenalty));
        }

        public float GetLdnDay() => PeriodLevel(DailyNoise.Ldn_Day, DailyNoise.T_Ldn_Day);

        public float GetLdnNight() => PeriodLevel(DailyNoise.Ldn_Night, DailyNoise.T_Ldn_Night);

        public float GetLden()
        {
            var (night, evening) = NightAndEveningSeconds(true);
            return DailyLevel((DailyNoise.Lden_Day, DailyNoise.T_Lden_Day, GalneRo.SecondsPerDay - night - evening, 0f),
                (DailyNoise.Lden_Eve, DailyNoise.T_Lden_Eve, evening, EveningPenalty),
                (DailyNoise.Lden_Night, DailyNoise.T_Lden_Night, night, NightPenalty));
        }

        public float GetLdenDay() => PeriodLevel(DailyNoise.Lden_Day, DailyNoise.T_Lden_Day);

        public float GetLdenEve() => PeriodLevel(DailyNoise.Lden_Eve, DailyNoise.T_Lden_Eve);

        public float GetLdenNight() => PeriodLevel(DailyNoise.Lden_Night, DailyNoise.T_Lden_Night);

        /// <summary>
        /// Seconds of the night (NightTime to DayTime) and of the evening (EveningTime to
        /// NightTime), each wrapped over midnight; an evening that would overlap the night is none.
        /// </summary>
        private (int night, int evening) NightAndEveningSeconds(bool withEvening)
        {
            int night = GalneRo.SecondsPerDay - ((int)NightTime - (int)DayTime);
            night = night < 0 ? night + GalneRo.SecondsPerDay : night;
            int evening = withEvening ? (int)NightTime - (int)EveningTime : 0;
            evening = evening < 0 ? evening + GalneRo.SecondsPerDay : evening;
            return (night, night + evening > GalneRo.SecondsPerDay ? 0 : evening);
        }

        /// <summary>
        /// The mean level of a period from its accumulated linear level and its sample count.
        /// </summary>
        private static float PeriodLevel(float sum, uint samples)
        {
            return samples > 0 ? SlmConvert.ToDecibels(sum / samples, true) : GalneRo.InvalidVal;
        }

        /// <summary>
        /// The day-long level: each measured period's mean linear level, raised by its penalty in
        /// dB, weighs by the period's nominal length.
        /// </summary>
        private static float DailyLevel(params (float sum, uint samples, int seconds, float penalty)[] periods)
        {
            double total = 0, length = 0;
            foreach (var p in periods.Where(p => p.samples != 0))
            {
                length += p.seconds;
                total += Math.Pow(10, p.penalty / 10) * p.sum / p.samples * p.seconds;
            }
            double mean = total / length;
            return mean > 0 ? SlmConvert.ToDecibels(mean, true) : GalneRo.InvalidVal;
        }

        /// <summary>
        /// The calibration in effect when the run started: the last one of the calibration history
        /// made at or before the start (else the calibration block of older firmware), at the
        /// level of the last calibration the session log holds before the start, unless
        /// skipSessionLog.
        /// </summary>
        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            CalData2_t calData = CalHistoryData.Where(c => c.calibrationDate <= StartTime).Cast<CalData2_t?>().LastOrDefault()
                ?? new CalData2_t { calibrationDate = OldCalData.calibrationDate, calibrationScale = OldCalData.calibrationScale };
            float level = OldCalData.calibrationLevel;
            bool fromLog = false;
            if (!skipSessionLog)
            {
                SessionLog_t? cal = SessionLog.RunRecords
                    .Where(r => (ActionCause)(r.flags & 0xff) == ActionCause.ActionCal && r.timestamp <= StartTime)
                    .Cast<SessionLog_t?>().LastOrDefault();
                fromLog = cal.HasValue;
                level = cal?.data.cal_level ?? level;
            }
            return new Calibration(CalibrationType.Normal, PreampName, Model, SerialNumber, calData, level, fromLog);
        }

        /// <summary>
        /// None of the blocks an SLM record is read from names its microphone, so there is none to give.
        /// </summary>
        public override string GetMicrophoneInfo()
        {
            return string.Empty;
        }
    }
}

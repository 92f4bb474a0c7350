/*
 * Sets out what a record translated from a Spartan file exposes: its meta record and measurement
 * settings, and lists of time history entries, session log entries, intervals, notes, sound
 * records and options. It also gives how the time history period is stated, which time history
 * metrics are on, and checks for Ln and octave band data.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A record translated from a Spartan (.ld7) data file.
    /// </summary>
    public interface ISpartanRecord : ILDRecord
    {
        SpartanMetaRecord MetaRec { get; set; }

        MeasSettingsSpartan_t MeasSettings { get; set; }

        IList<TimeHistoryEntry_t> TimeHistory { get; set; }

        IList<SessionLogEntry_t> SessionLog { get; set; }

        IList<SpartanInterval> Intervals { get; set; }

        IList<string> Notes { get; set; }

        IList<SpartanSoundRecord> SoundRecords { get; set; }

        IList<uint> Options { get; set; }

        bool UsesTimeHistoryPeriodEnum { get; set; }

        float? ThPeriod { get; set; }

        /// <summary>
        /// The time history metric flags span four enum types: this one and the _B2, _B3 and _B4
        /// sets below.
        /// </summary>
        TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }

        TimeHistoryMetricFlags_B2 TimeHistoryMetricFlags_B2 { get; set; }

        TimeHistoryMetricFlags_B3 TimeHistoryMetricFlags_B3 { get; set; }

        TimeHistoryMetricFlags_B4 TimeHistoryMetricFlags_B4 { get; set; }

        IList<X21MetricMeta> MetricMetaMapping { get; set; }

        bool IsLnEnabled();

        bool IsObaAvailable();
    }
}

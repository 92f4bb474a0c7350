/*
 * An event of an SLM record held as settable properties: the exceedance figures (times, levels,
 * event time history counts, trigger level and overload booleans), the version 4 trigger, level
 * and weather structs with their values also kept as separate floats, and full and third octave
 * Leq and Lmax spectra. Each instance creates its own event time history manager and RT60
 * measurement. These two are get-only, so they are filled in place and never replaced.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An event (exceedance) of an SLM record, or an RT60 decay: its times, levels (dB), spectra,
    /// event time history and RT60 result.
    /// </summary>
    public class EventInfo
    {
        public int Id { get; set; }
        public uint THIndex { get; set; }
        public uint StartTime { get; set; }
        public float Duration { get; set; }
        public float Leq { get; set; }
        public float MaxSPL { get; set; }
        public float PeakMax { get; set; }
        public uint MaxSPLTime { get; set; }
        public int NumTHSamples { get; set; }
        public int NumPreTrigTHSamples { get; set; }
        public int NumPostTrigTHSamples { get; set; }
        public float TrigLevel { get; set; }
        public float TriggerLevel { get; set; }
        public int TriggerSource { get; set; }
        public bool OverLoad { get; set; }
        public bool ObaOverLoad { get; set; }
        public bool THOverLoad { get; set; }
        public bool ObaTHOverLoad { get; set; }
        public int SRNumber { get; set; }
        public long ExcTHIndex { get; set; }
        public int EventRecordVersion { get; set; }
        public ulong StartTimeMicro { get; set; }
        public ulong MaxSPLTimeMicro { get; set; }
        /// <summary>
        /// This is a struct property, so reading it returns a copy. To change one of its fields,
        /// the whole struct must be assigned back.
        /// </summary>
        public EventTrigger_t EventTriggerInfo { get; set; }
        public EventLevels_t EventLevelInfo { get; set; }
        public EventWeather_t EventWeatherInfo { get; set; }
        public float LAeq { get; set; }
        public float LAmax { get; set; }
        public float LApeak { get; set; }
        public float LCeq { get; set; }
        public float LCmax { get; set; }
        public float LCpeak { get; set; }
        public float LZeq { get; set; }
        public float LZmax { get; set; }
        public float LZpeak { get; set; }
        public float LMaxWindSpeed { get; set; }
        public float LMaxWindDir { get; set; }
        public float MaxWindSpeed { get; set; }
        public float MaxWindDir { get; set; }
        public float[] FullOctaveLeq { get; set; }
        public float[] FullOctaveLMax { get; set; }
        public float[] ThirdOctaveLeq { get; set; }
        public float[] ThirdOctaveLMax { get; set; }
        /// <summary>
        /// ETHRecs starts as an empty array. SetNumVals must size it before samples can be stored
        /// by index.
        /// </summary>
        public EventTimeHistoryManager ETHData { get; } = new EventTimeHistoryManager();
        public MeasureRt60 T2 { get; } = new MeasureRt60();
    }
}

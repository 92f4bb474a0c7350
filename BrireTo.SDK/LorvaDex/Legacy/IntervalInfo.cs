namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One measurement history interval of an SLM record: its levels as stored, its times, and its
    /// levels in dB for the record's weighting and detector.
    /// </summary>
    public class IntervalInfo
    {
        public int Id { get; set; }
        public slm2 AnyData { get; set; }
        public uint StartTime { get; set; }
        public uint EndTime { get; set; }
        public float RunTime { get; set; }
        public uint PauseTime { get; set; }
        public float Leq { get; set; }
        public float Max { get; set; }
        public float Min { get; set; }
        public float Peak { get; set; }
    }
}

using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Settings of one dosimeter channel as held by SpartanRecord.
    /// </summary>
    [Serializable]
    public struct SpartanDoseCriteria_t
    {
        public bool Enabled;
        public string Title;
        public DoseMode_t Mode;
        public SpartanWeighting FreqWeighting;
        public DetectorSelect TimeWeighting;
        public SpartanWeighting PeakWeighting;
        public SpartanExchangeRate ExchangeRate;
        public bool ThresholdEnabled;
        public float ThresholdLevel;
        public float CriterionLevel;
        public float CriterionTime;     // hours
        public float ShiftTime;         // hours
    }
}

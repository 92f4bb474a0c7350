using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Settings of one dose alarm as held by SpartanRecord.
    /// </summary>
    [Serializable]
    public struct AlarmConfig_t
    {
        public bool Enabled;
        public bool LEDIndicator;
        public DosAlarmSrc_t Source;
        public float ActionLevel;
        public float LimitLevel;
    }
}

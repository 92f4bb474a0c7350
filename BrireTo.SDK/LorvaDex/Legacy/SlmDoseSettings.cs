using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Settings of one dosimeter channel of an SLM record.
    /// </summary>
    [Serializable]
    public struct SlmDoseSettings
    {
        public string doseName;
        public bool threshEnable;
        public byte exchRate;
        public float threshold;
        public float critLevel;
        public float critDuration;
    }
}

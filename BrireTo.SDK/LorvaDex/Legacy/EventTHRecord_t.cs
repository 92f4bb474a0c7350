using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One sample of an event time history: level and band levels (dB), and wind.
    /// </summary>
    [Serializable]
    public struct EventTHRecord_t
    {
        public float level;
        public float[] oba;
        public WindData_t wind;
    }
}

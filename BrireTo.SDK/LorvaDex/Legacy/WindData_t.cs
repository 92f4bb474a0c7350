using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Wind of one event time history sample.
    /// </summary>
    [Serializable]
    public struct WindData_t
    {
        public float max_speed;
        public float direction;
    }
}

using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One time history slot of a vibration meter record: the rms and peak levels of each axis
    /// and of their sum, in the record's units, stamped at the end of the slot's period.
    /// </summary>
    public class H1IntervalData
    {
        public float RmsX { get; set; }
        public float RmsY { get; set; }
        public float RmsZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakX { get; set; }
        public float PeakY { get; set; }
        public float PeakZ { get; set; }
        public float PeakSum { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}

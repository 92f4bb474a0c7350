using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One time history record of an SLM record: an action (start, stop; bit 31 of Flag) or a
    /// sample with its values in dB (THFloatVals) and its 1/1 and 1/3 octave spectra.
    /// </summary>
    public class TimeHistoryRecord
    {
        public uint Flag { get; set; }
        public long TimeStamp { get; set; }
        public ushort Action { get; set; }
        public int RecordNum { get; set; }
        public float Duration { get; set; }
        public float[] THFloatVals { get; set; }
        public float[,] THFullOctaveOba { get; set; }
        public float[,] THThirdOctaveOba { get; set; }

        /// <summary>
        /// Sizes the value arrays for numFloat values, numOba11 1/1 octave and numOba13 1/3 octave
        /// spectra.
        /// </summary>
        public void AllocArrays(int numFloat, int numOba11, int numOba13)
        {
            THFloatVals = new float[numFloat];
            THFullOctaveOba = new float[numOba11, Core.GalneRo.FullOctaveBins];
            THThirdOctaveOba = new float[numOba13, Core.GalneRo.ThirdOctaveBins];
        }
    }
}

using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, ISlmRecord
    {
        /// <summary>
        /// Noise bandwidth factor of each FftWindow stored value: Hanning, rectangular, flat top.
        /// </summary>
        private static readonly float[] FftWindowNoiseBandwidth = { 1.5f, 1.0f, 3.77f };

        /// <summary>
        /// The number of lines of the FFT spectra, as the overall spectrum's head gives it.
        /// </summary>
        public int GetFftNumLines()
        {
            return (int)FftOverall.Fft.stInfo.numLines;
        }

        /// <summary>
        /// Noise bandwidth of the FFT window in line spacings (1.5 for Hanning, the default).
        /// </summary>
        public float GetFftWindowCorrection()
        {
            int window = (int)FftWindow;
            return window >= 0 && window < FftWindowNoiseBandwidth.Length ? FftWindowNoiseBandwidth[window] : FftWindowNoiseBandwidth[0];
        }

        /// <summary>
        /// ISO 1996-2 tone seek criterion in dB: stored value n gives n + 1 dB.
        /// </summary>
        public float GetFftToneSeekDelta()
        {
            return (int)ToneSeekDelta < 0 ? 1f : (int)ToneSeekDelta + 1f;
        }

        /// <summary>
        /// ISO 1996-2 regression range in critical bandwidths on each side of a tone: stored value
        /// n gives 0.75 + 0.25 n, so 0 is the standard's 0.75.
        /// </summary>
        public float GetFftRegressionRange()
        {
            return (int)RegressionRange < 0 ? 0.75f : 0.75f + 0.25f * (int)RegressionRange;
        }
    }
}

using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Constants shared by the records, translators and services: time units, invalid levels,
    /// band counts, exchange rates and the room criteria curves.
    /// </summary>
    public static class GalneRo
    {
        /// <summary>
        /// Meters count time stamps in seconds from this moment, in their own local time.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// The level given for a value that is missing or cannot be computed.
        /// </summary>
        public const float InvalidVal = -99.9f;

        public const float FloatFudgeFactor = 0.01f;

        public const int BitsPerByte = 8;
        public const int nBytesFloat = sizeof(float);
        public const int nBytesSingle = sizeof(float);

        public const int MilliPerSecond = 1000;
        public const int SecondsPerHour = 3600;
        public const int SecondsPerDay = 86400;
        public const int SecondsPer8Hours = 8 * SecondsPerHour;
        public const int SecondsPer40Hours = 40 * SecondsPerHour;

        /// <summary>
        /// The square of the reference pressure, 20 µPa, in Pa².
        /// </summary>
        public const double TwentyMicroPaSquared = 20e-6 * 20e-6;

        public const int TwoDecimals = 2;

        public const int NumWeights = 3;
        public const int FullOctaveBins = 11;
        public const int ThirdOctaveBins = 33;

        /// <summary>
        /// The dose q factors of the 3, 4, 5 and 6 dB exchange rates, by exchange rate index.
        /// </summary>
        public static readonly float[] ExchangeRateConstant = { 10f, 13.2877f, 16.60964f, 20f };

        public const string ModelName730 = "730";

        /// <summary>
        /// The character that follows the time stamp of a note line that is a marker.
        /// </summary>
        public const string X21_MARKER_CHAR = "#";

        public const int MaxExcelRows = 1048576;

        public const string LocalhostName = "localhost";
        public const string IPv4Localhost = "127.0.0.1";
        public const ushort DefaultLocalhostBasePort = 49152;

        public const uint SealStateMask = 0xFF;
        public const uint ValidPTBSeal = 0x01;

        public const int MarineMammalsEventTriggerLevel = 185;
        public const int MarineMammalsPrePeakTime = 100;
        public const int MarineMammalsPostPeakTime = 400;
        public const double FishSELThreshold = 187.0;

        #region Room acoustics

        public static readonly SpartanWeighting RaStandardsFreqWeighting = SpartanWeighting.Z;
        public static readonly DetectorSelect RaStandardsTimeWeighting = DetectorSelect.Linear;

        /// <summary>
        /// The octave bands of the room criteria, 16 Hz to 8 kHz.
        /// </summary>
        public static readonly float[] RaObaFrequency = { 16f, 31.5f, 63f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f };

        public const int MinNc = 15;
        public const int MaxNc = 70;
        public const int MinRc = 25;
        public const int MaxRc = 50;
        public const int MinNr = 0;
        public const int MaxNr = 130;

        /// <summary>
        /// The tabulated NC curves, NC-15 to NC-70 in steps of 5, over RaObaFrequency.
        /// </summary>
        public static readonly float[][] NcCurvesBy5 =
        {
            new float[] { 78, 61, 47, 36, 28, 22, 18, 14, 12, 11 },
            new float[] { 79, 63, 50, 40, 33, 26, 22, 20, 17, 16 },
            new float[] { 80, 65, 54, 44, 37, 31, 27, 24, 22, 22 },
            new float[] { 81, 68, 57, 48, 41, 35, 32, 29, 28, 27 },
            new float[] { 82, 71, 60, 52, 45, 40, 36, 34, 33, 32 },
            new float[] { 84, 74, 64, 56, 50, 44, 41, 39, 38, 37 },
            new float[] { 85, 76, 67, 60, 54, 49, 46, 44, 43, 42 },
            new float[] { 87, 79, 71, 64, 58, 54, 51, 49, 48, 47 },
            new float[] { 89, 82, 74, 67, 62, 58, 56, 54, 53, 52 },
            new float[] { 90, 85, 77, 71, 66, 63, 60, 59, 58, 57 },
            new float[] { 90, 88, 80, 75, 71, 68, 65, 64, 63, 62 },
            new float[] { 90, 90, 84, 79, 75, 72, 71, 70, 68, 68 },
        };

        /// <summary>
        /// One NC curve per whole rating from MinNc to MaxNc, interpolated between the tabulated
        /// curves.
        /// </summary>
        public static readonly float[][] NcCurves = Enumerable.Range(MinNc, MaxNc - MinNc + 1)
            .Select(nc =>
            {
                int low = (nc - MinNc) / 5;
                int high = Math.Min(low + 1, NcCurvesBy5.Length - 1);
                float part = ((nc - MinNc) % 5) / 5f;
                return NcCurvesBy5[low].Zip(NcCurvesBy5[high], (a, b) => (float)Math.Round(a + (b - a) * part, 1)).ToArray();
            })
            .ToArray();

        /// <summary>
        /// One RC curve per whole rating from MinRc to MaxRc: a line of -5 dB per octave through
        /// the rating at 1 kHz.
        /// </summary>
        public static readonly float[][] RcCurves = Enumerable.Range(MinRc, MaxRc - MinRc + 1)
            .Select(rc => RaObaFrequency.Select(f => (float)Math.Round(rc + 5 * Math.Log(1000 / f, 2))).ToArray())
            .ToArray();

        /// <summary>
        /// One NR curve per whole rating from MinNr to MaxNr: a + b * NR per band, 31.5 Hz to
        /// 8 kHz; the 16 Hz band carries the 31.5 Hz level.
        /// </summary>
        public static readonly float[][] NrCurves = Enumerable.Range(MinNr, MaxNr - MinNr + 1)
            .Select(nr =>
            {
                float[] a = { 55.4f, 55.4f, 35.5f, 22.0f, 12.0f, 4.8f, 0f, -3.5f, -6.1f, -8.0f };
                float[] b = { 0.681f, 0.681f, 0.790f, 0.870f, 0.930f, 0.974f, 1f, 1.015f, 1.025f, 1.030f };
                return a.Select((x, i) => (float)Math.Round(x + b[i] * nr, 1)).ToArray();
            })
            .ToArray();

        #endregion
    }
}

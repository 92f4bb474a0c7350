/*
 * Holds RaOba levels, rounded to whole values, together with Rc, Nc and Nr results. It maps a
 * frequency to its position in GalneRo.RaObaFrequency and an index to a row of one of GalneRo's
 * curve tables.
 */
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class RoomAcoustics : IRoomAcoustics
    {

        public float[] RaOba { get; set; }
        public RoomCriteria Rc { get; set; }
        public NoiseCriteria Nc { get; set; }
        public NoiseRating Nr { get; set; }

        public bool IsObaValid { get; set; }

        /// <summary>
        /// The default instance uses ten zero levels.
        /// </summary>
        public RoomAcoustics() : this(new float[10]) { }

        public RoomAcoustics(RaObaResult_t raOba) : this(raOba.Oba) { }

        public RoomAcoustics(float[] raOba)
        {
            // Math.Round's default rounds to even, so 2.5 becomes 2 and 3.5 becomes 4. A null
            // array throws here.
            RaOba = raOba.Select(v => (float)Math.Round(v)).ToArray();
            // A single level at or below InvalidVal + 0.05 marks the whole set invalid. An empty
            // array counts as valid.
            IsObaValid = !RaOba.Any(x => x <= GalneRo.InvalidVal + 0.05f);
        }

        public int GetRaObaIndex(float freq)
        {
            int ndx = -1;
            bool isMatch = false;
            int i = 0;
            // The scan stops at the first frequency within GalneRo.FloatFudgeFactor of freq and
            // returns its index, otherwise -1.
            do
            {
                isMatch = Math.Abs(GalneRo.RaObaFrequency[i] - freq) < GalneRo.FloatFudgeFactor;
                ndx = isMatch ? i : ndx;
            }
            while (++i < GalneRo.RaObaFrequency.Length && !isMatch);
            return ndx;
        }

        public float[] GetNcCurve(int ndx)
        {
            // Out-of-range indices, including the -1 from GetRaObaIndex, return an empty array
            // instead of throwing.
            if (ndx < 0 || ndx >= GalneRo.NcCurves.Length)
            {
                return Array.Empty<float>();
            }
            return GalneRo.NcCurves[ndx];
        }

        public float[] GetNcCurveBy5(int ndx)
        {
            if (ndx < 0 || ndx >= GalneRo.NcCurvesBy5.Length)
            {
                return Array.Empty<float>();
            }

            return GalneRo.NcCurvesBy5[ndx];
        }

        public float[] GetRcCurve(int ndx)
        {
            if (ndx < 0 || ndx >= GalneRo.RcCurves.Length)
            {
                return Array.Empty<float>();
            }

            return GalneRo.RcCurves[ndx];
        }

        public float[] GetNrCurve(int ndx)
        {
            if (ndx < 0 || ndx >= GalneRo.NrCurves.Length)
            {
                return Array.Empty<float>();
            }

            return GalneRo.NrCurves[ndx];
        }

    }
}

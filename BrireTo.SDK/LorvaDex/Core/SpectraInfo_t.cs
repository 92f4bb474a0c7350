/*
 * Band type, width and range with overall, max and min spectra; no StructLayout and no fixed array
 * sizes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    public struct SpectraInfo_t
    {
        public int type;            // SlmConstants.FullOctave or SlmConstants.ThirdOctave
        public int bandWidth;
        public int range;
        public float[] overallSpectra;
        public float[] maxSpectra;
        public float[] minSpectra;
    }
}

/*
 * The user preferences block as a sequential struct for byte conversion. The display, units and
 * option settings are wrapped in set_ types. Four 1/1 octave and four 1/3 octave reference spectra
 * each pair by number with a name field further down.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The preferences block: display formats, options mask, FFT units and reference spectra.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct UserPreferences_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// LayoutKind.Sequential keeps the fields in declaration order, so moving or inserting a
        /// field changes the layout used for conversion.
        /// </summary>
        public set_UnsignedInt OptionsMask;
        public set_Enum DateFormat;
        public set_Enum DecimalFormat;
        public set_Enum Language;
        public set_Enum TaktMetricEnable;
        public set_Enum GPSMode;
        public set_Enum UnitsSystem;
        public set_Enum RICorrection;
        public set_Enum FftUserXducerUnits;
        /// <summary>
        /// Reference spectra 1 to 4 of each band width, all eight placed before any of the names.
        /// </summary>
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra1;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra2;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra3;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra4;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra1;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra2;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra3;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra4;
        /// <summary>
        /// Names follow the same order as the spectra above, so the name numbered n labels the
        /// spectrum numbered n of the same band width.
        /// </summary>
        public set_String FullOctaveReferenceSpectra1Name;
        public set_String FullOctaveReferenceSpectra2Name;
        public set_String FullOctaveReferenceSpectra3Name;
        public set_String FullOctaveReferenceSpectra4Name;
        public set_String ThirdOctaveReferenceSpectra1Name;
        public set_String ThirdOctaveReferenceSpectra2Name;
        public set_String ThirdOctaveReferenceSpectra3Name;
        public set_String ThirdOctaveReferenceSpectra4Name;
    }
}

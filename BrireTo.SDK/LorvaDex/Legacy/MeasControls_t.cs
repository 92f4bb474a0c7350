/*
 * Lays out the SLM settings block as a sequential struct in which each field is one meter setting
 * wrapped in a set_ type, and the byte array conversion interface reads and writes the fields in
 * declaration order. Lists of settings are embedded inline as fixed-length arrays sized by
 * SlmConstants, so the struct's byte size follows those constants and the sizes of the set_ types.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The settings block of an SLM record. The block holds this struct, then a 16 byte setup name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct MeasControls_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Declaration order is byte order: adding, removing or moving any field shifts the offset
        /// of every later field, so blocks already stored would then be read into the wrong
        /// settings.
        /// </summary>
        public set_UnsignedInt IntervalTime;
        public set_String OverallTitle;
        public set_Int SlmGain;
        public set_Enum AudioCompression;
        public set_Enum SlmFrequencyWeighting;
        public set_Enum SlmPeakFrequencyWeighting;
        public set_Enum SlmDetector;
        public set_Enum IntegrationInput;
        /// <summary>
        /// Holds the mode as a number in the InstrumentMode numbering, where 0 is the plain Slm
        /// mode; the RT60_ and FFT_ fields further down take their place in the block whatever the
        /// mode is.
        /// </summary>
        public set_Enum InstrumentMode;
        public set_Enum ObaBandwidth;
        public set_Enum ObaRange;
        public set_Enum ObaWeighting;
        public set_Enum ObaMaxSpectrumMode;
        public set_Enum TimeHistoryEnable;
        public set_Enum TimeHistoryPeriod;
        public set_UnsignedInt TimeHistoryOptions1;
        public set_UnsignedInt TimeHistoryOptions2;
        public set_UnsignedInt TimeHistoryOptions3;
        public set_Enum MeasurementHistoryEnable;
        public set_UnsignedInt MeasurementCounter;
        public set_UnsignedInt RunTimer;
        public set_UnsignedInt ExitTime;
        public set_Enum ExceedanceHistoryEnable;
        public set_Enum ExceedanceTimeHistoryEnable;
        public set_Enum ExceedanceSpectralTimeHistoryEnable;
        public set_Enum ExceedanceTimeHistoryPeriod;
        public set_UnsignedInt EventTHCount;
        public set_UnsignedInt EventTHPreCount;
        /// <summary>
        /// Marshalled inline as exactly NumEventCounters set_Float values, so the managed array has
        /// to have that length to match its SizeConst when converted.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumEventCounters)]
        public set_Float[] EventLevel;
        /// <summary>
        /// The six dose arrays all have DoseChannels elements and lie one after another, so a
        /// channel index that is valid for one is valid for all, and each array's full length comes
        /// before the next array starts.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_String[] DoseName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Enum[] DoseThresholdEnable;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Enum[] DoseExRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseThreshold;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseCriterionLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseCriterionTime;
        /// <summary>
        /// MarkerNames takes NumMarkers set_String slots inline, so changing that constant changes
        /// the block size and every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumMarkers)]
        public set_String[] MarkerNames;
        public set_UnsignedInt DayTime;
        public set_UnsignedInt EveningTime;
        public set_UnsignedInt NightTime;
        public set_Float EveningPenalty;
        public set_Float NightPenalty;
        public set_Enum SaveMsmtAudioSnapshot;
        public set_UnsignedInt MsmtAudioSnapshotPeriod;
        public set_Enum SaveExcdAudioSnapshot;
        public set_UnsignedInt ExcdAudioSnapshotPeriod;
        public set_UnsignedInt ExcdAudioSnapshotPreTriggerPeriod;
        public set_Enum SpectralLnMode;
        public set_Percentiles Percentiles;
        public set_Float WindScale;
        public set_Enum WindUnits;
        public set_Enum WindDirection;
        public set_Float WindThreshold;
        public set_Float WindExcdLevel;
        public set_Float WindHysteresis;
        public set_UnsignedInt WindPause;
        /// <summary>
        /// The two ADC groups repeat the same layout: scale and offset floats, then units and
        /// description strings.
        /// </summary>
        public set_Float ADC1Scale;
        public set_Float ADC1Offset;
        public set_String ADC1Units;
        public set_String ADC1Description;
        public set_Float ADC2Scale;
        public set_Float ADC2Offset;
        public set_String ADC2Units;
        public set_String ADC2Description;
        public set_Enum EnableWeather;
        public set_Enum LowestFrequency;
        public set_Enum HighestFrequency;
        public set_Enum RT60_NoiseType;
        public set_Float RT60_NoiseAttenuation;
        public set_Enum RT60_Method;
        public set_Enum RT60_TriggerSource;
        public set_Float RT60_TriggerLevel;
        /// <summary>
        /// Its data is read in the Rt60Bandwidth numbering; MeasureRt60.SetMaxBins gives
        /// FullOctaveBins bands for 1, ThirdOctaveBins for 2, and zero bands for Off or any other
        /// value.
        /// </summary>
        public set_Enum RT60_Bandwidth;
        public set_UnsignedInt RT60_BuildTime;
        public set_Enum RT60_RunTime;
        public set_UnsignedInt RT60_RunCount;
        public set_Enum RT60_ByTimeSamplePeriod;
        public set_Enum RT60_SaveAverageTimeSeries;
        public set_Enum RT60_SaveAllTimeSeries;
        public set_Enum FFT_WindowType;
        public set_Enum FFT_FreqSpan;
        public set_Enum FFT_NumLines;
        public set_Enum FFT_RunMode;
        public set_Enum FftIntegration;
        public set_Enum Tonality_1996_2;
        public set_Enum ToneSeekDelta;
        public set_Enum RegressionSpan;
        public set_Enum VaisalaHeaterState;
        public set_UnsignedInt VaisalaHeaterEnaTime;
        public set_UnsignedInt VaisalaHeaterDisTime;
        public set_Enum MeasAlertTriggerSource;
        public set_Float MeasAlertTriggerLevel;

        /// <summary>
        /// Range of the sound recordings: 0 is the low range, whose audio calibration takes
        /// SystemSettings_t.ObaLowRangeCalibration (MarineMammalsProtection).
        /// </summary>
        public set_Enum SRRange;
    }
}

/*
 * Decodes the tagged binary blocks of a sound level meter data file into an SlmRecord, with one
 * public method per block kind. Each method gets the stream positioned at the block's data, the
 * record to fill, and a BlockInfo giving type, version, start, lengths and record count. Most
 * methods read at most the marshalled size of one struct, skip any bytes the block holds beyond
 * that, decode with LDConvert.ByteArrayToStruct and copy fields onto the record. Several parsers
 * depend on what earlier blocks left on the record: the controls block sets the weightings,
 * detector, integration, band width and time-history counts that the overall, interval,
 * time-history and event parsers read. The instance keeps only the 32-bit limit flag, an optional
 * log and a count of FFT history blocks refused at the 500-entry cap. Private helpers expand
 * simple interval records, load spectra and adjust values for older firmware or specific models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;

using RA_OBA_RESULT = BrireTo.SDK.LorvaDex.Core.RaObaResult_t;
using RA_NC_RESULT = BrireTo.SDK.LorvaDex.Core.RaNcResult_t;
using RA_RC_RESULT = BrireTo.SDK.LorvaDex.Core.RaRcResult_t;

namespace BrireTo.SDK.TelvoTec
{
    //================================================================
    // SlmBlockParser
    //================================================================
    public class SlmBlockParser
    {
        /// <summary>
        /// Only matters in a 32-bit process. There, when true, time-history parsing stops at
        /// GalneRo.MaxExcelRows records and FFT history stops growing at 500 entries. In a 64-bit
        /// process both limits are ignored whatever this holds.
        /// </summary>
        private readonly bool _limitFor32Bit;
        /// <summary>
        /// Null when no provider was passed to the constructor. It is used only through a
        /// null-conditional call, to record exceptions raised while the newer event record fields
        /// are copied.
        /// </summary>
        private readonly ILogFile _log;
        /// <summary>
        /// Counts FFT history blocks refused while the history list held exactly 500 entries. It is
        /// reset to zero whenever a block is accepted, so it reflects only the refused run since
        /// the last accepted block.
        /// </summary>
        private int _excessFftHistories = 0;
        public int ExcessFftHistories { get { return _excessFftHistories; } }

        //================================================================
        // SlmBlockParser constructor
        //================================================================
        public SlmBlockParser(bool limitFor32Bit, ILogProvider logProvider = null)
        {
            _limitFor32Bit = limitFor32Bit;
            // GetLog is only called when a provider is supplied; otherwise the log stays null and
            // nothing is logged.
            _log = logProvider?.GetLog(LogType.GeneralLog);
        }


        //================================================================
        // ProcessBlockSystem
        //================================================================
        public void ProcessBlockSystem(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            SystemSettings_t systemSettings = new SystemSettings_t();

            // The read is bounded by the smaller of the struct's marshalled size and the block's
            // data length. A shorter block fills only the leading part of the struct, and a longer
            // one has its surplus skipped. Example: a 200-byte struct in a 240-byte block reads
            // 200 bytes and seeks 40 further.
            int structSize = Marshal.SizeOf(systemSettings);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                // The skip leaves the stream at the end of this block's data, where the caller's
                // next block header is expected.
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            systemSettings = LDConvert.ByteArrayToStruct<SystemSettings_t>(buf, 0);
            // Runs before any field is copied out, so XducerUnits on the record already holds the
            // corrected value. It reads FwVersion, so the record's firmware version has to be
            // known before this block is parsed.
            CorrectSystemSettingsForVersionNumber(dataRec, ref systemSettings);

            // The whole struct is kept together with its block version and on-disk data size, in
            // addition to the individual fields unpacked below.
            rec.SysProperties = systemSettings;
            rec.SysPropsVersion = bi.ver;
            rec.SysPropsStructSize = bi.dataLen;

            // Any nonzero stored value counts as enabled.
            rec.XducerEnable = systemSettings.XducerEnable.data != 0;
            rec.XducerUnits = systemSettings.XducerUnits.data;
            rec.XducerUnitsCustom = systemSettings.XducerUnitsCustom.ToString();
            rec.XducerSensitivity = systemSettings.XducerSensitivity.data;
            rec.VoltageCalibration = systemSettings.VoltageCalibration;
            rec.RangeCalibration = systemSettings.RangeCalibration;
            rec.ObaLowRangeCalibration = systemSettings.ObaLowRangeCalibration;
            rec.GainCalibration = systemSettings.GainCalibration;
        }


        //================================================================
        // ProcessBlockPreference
        //================================================================
        public void ProcessBlockPreference(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            UserPreferences_t userPref = new UserPreferences_t();

            // Same bounded read as the system block: at most the struct size is read and any extra
            // data in the block is skipped.
            int structSize = Marshal.SizeOf(userPref);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            userPref = LDConvert.ByteArrayToStruct<UserPreferences_t>(buf, 0);
            // The version correction runs before the unit-type comparison below, so the comparison
            // sees corrected units on both sides.
            CorrectUserPreferencesForVersionNumber(dataRec, ref userPref);

            // The FFT user units follow the transducer block when their unit types differ.
            int xducerBlockUnitType = (rec.SysProperties.XducerUnits.data >> 16);
            // Each packed units value carries its unit type in the bits above the lower 16. The
            // comparison ignores the lower 16 bits, so two values of the same type but different
            // units count as equal here.
            int fftUserUnitType = (userPref.FftUserXducerUnits.data >> 16);

            // This reads rec.SysProperties, so ProcessBlockSystem must already have filled this
            // record; otherwise the comparison is made against a default struct.
            if (xducerBlockUnitType != fftUserUnitType)
            {
                // The whole packed value is copied, not only the type, so after a mismatch the FFT
                // user units are exactly the transducer units.
                userPref.FftUserXducerUnits.data = rec.SysProperties.XducerUnits.data;
            }

            rec.UserProperties = userPref;
            rec.UserPropsVersion = bi.ver;
            rec.UserPropsStructSize = bi.dataLen;

            rec.DateFormat = userPref.DateFormat.data;
            rec.DecimalFormat = userPref.DecimalFormat.data;
            rec.Language = userPref.Language.data;
            rec.TaktMetricEnable = userPref.TaktMetricEnable.data;
            rec.GPSControl = userPref.GPSMode.data;
            rec.UnitsSystem = (UnitConversion)userPref.UnitsSystem.data;
            rec.RICorrection = (RandomCorrection)userPref.RICorrection.data;

            // Copies element by element into arrays that already exist on the record. Both those
            // arrays and the struct's data arrays need at least GalneRo.FullOctaveBins entries.
            for (int nDx = 0; nDx < GalneRo.FullOctaveBins; nDx++)
            {
                rec.FullOctaveReferenceSpectra1[nDx] = userPref.FullOctaveReferenceSpectra1.data[nDx];
                rec.FullOctaveReferenceSpectra2[nDx] = userPref.FullOctaveReferenceSpectra2.data[nDx];
                rec.FullOctaveReferenceSpectra3[nDx] = userPref.FullOctaveReferenceSpectra3.data[nDx];
                rec.FullOctaveReferenceSpectra4[nDx] = userPref.FullOctaveReferenceSpectra4.data[nDx];
            }

            // Same copy for the third-octave reference spectra, bounded by
            // GalneRo.ThirdOctaveBins.
            for (int nDx = 0; nDx < GalneRo.ThirdOctaveBins; nDx++)
            {
                rec.ThirdOctaveReferenceSpectra1[nDx] = userPref.ThirdOctaveReferenceSpectra1.data[nDx];
                rec.ThirdOctaveReferenceSpectra2[nDx] = userPref.ThirdOctaveReferenceSpectra2.data[nDx];
                rec.ThirdOctaveReferenceSpectra3[nDx] = userPref.ThirdOctaveReferenceSpectra3.data[nDx];
                rec.ThirdOctaveReferenceSpectra4[nDx] = userPref.ThirdOctaveReferenceSpectra4.data[nDx];
            }

            rec.FullOctaveReferenceSpectra1Name = userPref.FullOctaveReferenceSpectra1Name.data;
            rec.FullOctaveReferenceSpectra2Name = userPref.FullOctaveReferenceSpectra2Name.data;
            rec.FullOctaveReferenceSpectra3Name = userPref.FullOctaveReferenceSpectra3Name.data;
            rec.FullOctaveReferenceSpectra4Name = userPref.FullOctaveReferenceSpectra4Name.data;
            rec.ThirdOctaveReferenceSpectra1Name = userPref.ThirdOctaveReferenceSpectra1Name.data;
            rec.ThirdOctaveReferenceSpectra2Name = userPref.ThirdOctaveReferenceSpectra2Name.data;
            rec.ThirdOctaveReferenceSpectra3Name = userPref.ThirdOctaveReferenceSpectra3Name.data;
            rec.ThirdOctaveReferenceSpectra4Name = userPref.ThirdOctaveReferenceSpectra4Name.data;
        }


        //================================================================
        // ProcessBlockControls
        //================================================================
        public void ProcessBlockControls(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            MeasControls_t measControls = new MeasControls_t();

            int structSize = Marshal.SizeOf(measControls);
            // The controls block ends with a 16-byte setup name, so only dataLen - 16 bytes belong
            // to the struct. Example: with a 1200-byte struct, a 1016-byte block reads 1000 struct
            // bytes, while a 1316-byte block reads 1200 and skips 100 before the name.
            int len = bi.dataLen - 16;
            int size = Math.Min(structSize, len);
            byte[] buf = new byte[size];

            fs.Read(buf, 0, size);

            if (len > structSize)
            {
                fs.Seek(len - structSize, SeekOrigin.Current);
            }

            // The name is read after any skipped surplus, so it always comes from the last 16
            // bytes of the block.
            byte[] Dbuf = new byte[16];
            fs.Read(Dbuf, 0, Dbuf.Length);
            // Zeroing the last byte bounds the name at 15 characters, whatever the file stores
            // there.
            Dbuf[15] = 0;
            rec.SetupName = LDConvert.ByteArrayToString(Dbuf);

            measControls = LDConvert.ByteArrayToStruct<MeasControls_t>(buf, 0);
            // For the model strings that CorrectControlsForModel lists, the spectral Ln mode is
            // zeroed before anything is copied. MeasSpectralLn below then reads 0 for those
            // models, and the spectral Ln parsers find no spectra.
            CorrectControlsForModel(dataRec, ref measControls);

            rec.MeasProperties = measControls;
            rec.MeasPropsVersion = bi.ver;
            // Unlike the other blocks, the stored size is the struct part only, without the
            // 16-byte name.
            rec.MeasPropsStructSize = len;

            rec.MeasurementPeriod = measControls.IntervalTime.data;
            rec.SlmGain = measControls.SlmGain.data;
            rec.AudioCompression = measControls.AudioCompression.data;

            // Weighting and detector values are cut to their low byte before the enum cast, so
            // higher bits in the stored value are ignored.
            rec.RmsWeightIndex = (WeightingNdx)(byte)measControls.SlmFrequencyWeighting.data;
            rec.PeakWeightIndex = (WeightingNdx)(byte)measControls.SlmPeakFrequencyWeighting.data;
            rec.DetectorIndex = (DetectorNdx)(byte)measControls.SlmDetector.data;

            // These Id forms are what ProcessBlockOverall, ProcessBlockOverallFFT,
            // ProcessBlockIntervals and ExpandSimple switch on. This block therefore has to be
            // parsed before any of them.
            rec.FrequencyWeighting = rec.GetRmsWeightId((WeightingNdx)(byte)measControls.SlmFrequencyWeighting.data);
            rec.PeakWeighting = rec.GetPeakWeightId((WeightingNdx)(byte)measControls.SlmPeakFrequencyWeighting.data);
            rec.Detector = rec.GetDetectorId((DetectorNdx)(byte)measControls.SlmDetector.data);

            rec.OverallTitle = measControls.OverallTitle.data;

            // Dose
            for (int nDx = 0; nDx < SlmConstants.DoseChannels; nDx++)
            {
                // Assumes rec.Dose and every dose array in the struct hold at least DoseChannels
                // entries. The exchange rate is cut to a byte, and any nonzero threshold flag
                // counts as enabled.
                rec.Dose[nDx].doseName = measControls.DoseName[nDx].data;
                rec.Dose[nDx].threshEnable = measControls.DoseThresholdEnable[nDx].data != 0;
                rec.Dose[nDx].exchRate = (byte)measControls.DoseExRate[nDx].data;
                rec.Dose[nDx].threshold = measControls.DoseThreshold[nDx].data;
                rec.Dose[nDx].critLevel = measControls.DoseCriterionLevel[nDx].data;
                rec.Dose[nDx].critDuration = measControls.DoseCriterionTime[nDx].data;
            }

            // The EventLevel slots are fixed: slots 0 and 1 are the two SPL triggers, and slots 2
            // to 4 are the three peak triggers. ProcessBlockEvents assigns its counters in the
            // same order.
            rec.SplTrig1 = measControls.EventLevel[0].data;
            rec.SplTrig2 = measControls.EventLevel[1].data;
            rec.PeakTrig1 = measControls.EventLevel[2].data;
            rec.PeakTrig2 = measControls.EventLevel[3].data;
            rec.PeakTrig3 = measControls.EventLevel[4].data;

            // Markers
            for (int nDx = 0; nDx < SlmConstants.NumMarkers; nDx++)
            {
                rec.MarkerNames[nDx] = measControls.MarkerNames[nDx].data;
            }

            rec.ObaBandWidth = (ObaBandwidth)measControls.ObaBandwidth.data;
            rec.SamplePeriod = (TimeHistoryPeriod)measControls.TimeHistoryPeriod.data;

            // Set THFlags
            rec.THMngr.THFlags1 = measControls.TimeHistoryOptions1.data;
            // The flags are stored before the branch below because SetNumVals derives its counts
            // from them.
            rec.THMngr.THFlags2 = measControls.TimeHistoryOptions2.data;
            rec.THMngr.THFlags3 = measControls.TimeHistoryOptions3.data;

            // Value counts are derived only when PurOptions has the bit with value 32 set and time
            // history is enabled. Otherwise all three counts are zero, which makes
            // ProcessBlockTimeHistory compute a block length of 0 and read nothing.
            if ((rec.PurOptions & 32) > 0 && measControls.TimeHistoryEnable.data > 0)
            {
                rec.THMngr.SetNumVals(); // Set the NumOba11Vals, NumOba13Vals and NumFloatVals based on THFlags
            }
            else
            {
                rec.THMngr.NumOba11Vals = 0; // set these to zero to indicate no time histories
                rec.THMngr.NumOba13Vals = 0;
                rec.THMngr.NumFloatVals = 0;
            }

            rec.Integration = (IntegrationMethod)measControls.IntegrationInput.data;

            // The spectra info is copied out, changed and assigned back. This keeps the change
            // whether the property hands back a copy or the stored object.
            SpectraInfo_t sp = rec.FullOctaveSpectra;

            sp.range = measControls.ObaRange.data;
            sp.bandWidth = 0;

            // Band width values 1 and 3 enable the full-octave spectra, and values 2 and 3 the
            // third-octave spectra. Example: 3 sets bandWidth 1 on both, 2 only on the
            // third-octave one, and 0 or any other value leaves both at 0.
            if (measControls.ObaBandwidth.data == 1 || measControls.ObaBandwidth.data == 3)
            {
                sp.bandWidth = 1;
            }

            sp.type = SlmConstants.FullOctave;

            rec.FullOctaveSpectra = sp;

            sp = rec.ThirdOctaveSpectra;
            sp.range = measControls.ObaRange.data;
            sp.bandWidth = 0;

            if (measControls.ObaBandwidth.data == 2 || measControls.ObaBandwidth.data == 3)
            {
                sp.bandWidth = 1;
            }

            sp.type = SlmConstants.ThirdOctave;

            rec.ThirdOctaveSpectra = sp;

            // Ln
            for (int nDx = 0; nDx < SlmConstants.NumLns; nDx++)
            {
                // Assumes Percentiles holds at least NumLns entries and rec.LnValues is already
                // allocated to that size.
                rec.LnValues[nDx] = measControls.Percentiles.data[nDx];
            }

            // Noise Dose times of day
            rec.DayTime = measControls.DayTime.data;
            rec.EveningTime = measControls.EveningTime.data;
            rec.NightTime = measControls.NightTime.data;

            // Penalties are copied as stored, with no unit conversion.
            rec.EveningPenalty = measControls.EveningPenalty.data;
            rec.NightPenalty = measControls.NightPenalty.data;

            // Audio Snapshot
            rec.MeasSnapShotEnable = measControls.SaveMsmtAudioSnapshot.data != 0;
            // Snapshot enables are any nonzero stored value; periods and the pre-trigger time are
            // copied unchanged.
            rec.MeasSnapShotPeriod = measControls.MsmtAudioSnapshotPeriod.data;

            rec.EnableExceedAudioSnapshot = measControls.SaveExcdAudioSnapshot.data != 0;
            rec.ExcSnapShotPeriod = measControls.ExcdAudioSnapshotPeriod.data;
            rec.SnapShotPreTrig = measControls.ExcdAudioSnapshotPreTriggerPeriod.data;

            rec.ExcdTHSpectra = measControls.ExceedanceSpectralTimeHistoryEnable.data;
            rec.ExcdTHPeriod = (TimeHistoryPeriod)measControls.ExceedanceTimeHistoryPeriod.data;

            rec.MeasSpectralLn = measControls.SpectralLnMode.data;

            // The counts are cast to UInt32, so the stored values are taken to be non-negative.
            rec.ExcdTHCount = (UInt32)measControls.EventTHCount.data;
            rec.ExcdTHPreCount = (UInt32)measControls.EventTHPreCount.data;

            // The octave band weighting uses the same byte cut as the RMS and peak weightings
            // above.
            rec.ObaWeightIndex = (WeightingNdx)(byte)measControls.ObaWeighting.data;

            rec.WindScale = measControls.WindScale.data;
            rec.WindUnits = measControls.WindUnits.data;
            rec.WindDirection = (WindDirection)measControls.WindDirection.data;
            rec.WindThreshold = measControls.WindThreshold.data;
            rec.WindExcdLevel = measControls.WindExcdLevel.data;
            rec.WindHysteresis = measControls.WindHysteresis.data;
            rec.WindPause = measControls.WindPause.data;

            rec.ADC1Scale = measControls.ADC1Scale.data;
            rec.ADC1Offset = measControls.ADC1Offset.data;
            rec.ADC1Units = measControls.ADC1Units.data;
            rec.ADC1Description = measControls.ADC1Description.data;

            rec.ADC2Scale = measControls.ADC2Scale.data;
            rec.ADC2Offset = measControls.ADC2Offset.data;
            rec.ADC2Units = measControls.ADC2Units.data;
            rec.ADC2Description = measControls.ADC2Description.data;

            rec.WeatherOption = (WeatherEnable)measControls.EnableWeather.data;

            rec.ObaMaxSpectra = measControls.ObaMaxSpectrumMode.data;

            // Only stored modes 0 to 2 carry the extended settings. Any other value resets Mode to
            // Slm and leaves the RT60, FFT, timer and heater fields at whatever the record already
            // held.
            rec.Mode = (InstrumentMode)measControls.InstrumentMode.data;
            if ((int)rec.Mode >= 0 && (int)rec.Mode <= 2)
            {
                rec.ExitTime = measControls.ExitTime.data;
                rec.LoBand = (Frequency)measControls.LowestFrequency.data;
                rec.HiBand = (Frequency)measControls.HighestFrequency.data;

                // Rt60
                rec.Rt60NoiseType = (Rt60NoiseType)measControls.RT60_NoiseType.data;
                // The RT60 trigger method stored here is what ProcessBlockEventTimeHistory and
                // ProcessBlockRaAbtsLevel compare against 0 to choose backward integration.
                rec.Rt60Attenuation = measControls.RT60_NoiseAttenuation.data;
                rec.Rt60TriggerMethod = (Rt60Method)measControls.RT60_Method.data;
                rec.Rt60TriggerSource = (Frequency)measControls.RT60_TriggerSource.data;
                rec.Rt60TriggerLevel = measControls.RT60_TriggerLevel.data;
                rec.Rt60Bandwidth = (Rt60Bandwidth)measControls.RT60_Bandwidth.data;
                rec.Rt60BuildTime = measControls.RT60_BuildTime.data;
                rec.Rt60RunTime = (Rt60RunTime)measControls.RT60_RunTime.data;
                rec.Rt60RunCount = measControls.RT60_RunCount.data;
                rec.Rt60SamplePeriod = (Rt60SamplePeriod)measControls.RT60_ByTimeSamplePeriod.data;
                rec.Rt60SaveAverage = measControls.RT60_SaveAverageTimeSeries.data;
                rec.Rt60SaveAll = measControls.RT60_SaveAllTimeSeries.data;

                // Fft
                rec.FftWindow = (FftWindow)measControls.FFT_WindowType.data;
                // Span and line count are later copied onto the overall FFT and each FFT history
                // entry.
                rec.FftFreqSpan = (FftFrequencySpan)measControls.FFT_FreqSpan.data;

                rec.FftLines = (FftLines)measControls.FFT_NumLines.data;
                rec.FftRunMode = (FftRunMode)measControls.FFT_RunMode.data;
                rec.FftTonality = (FftTonalityStandard)measControls.Tonality_1996_2.data;
                rec.ToneSeekDelta = (FftToneSeekDelta)measControls.ToneSeekDelta.data;
                rec.RegressionRange = (FftRegressionRange)measControls.RegressionSpan.data;

                rec.RunTimer = measControls.RunTimer.data;
                rec.MeasHistEnabled = measControls.MeasurementHistoryEnable.data;
                rec.MeasCounts = measControls.MeasurementCounter.data;

                // The OBA range is stored again here as an enum, next to the raw value already put
                // into both spectra infos.
                rec.ObaRange = (ObaRange)measControls.ObaRange.data;
                rec.VaisalaHeaterState = (HeaterState)measControls.VaisalaHeaterState.data;
                rec.VaisalaHeaterEnaTime = measControls.VaisalaHeaterEnaTime.data;
                rec.VaisalaHeaterDisTime = measControls.VaisalaHeaterDisTime.data;
            }
            else
            {
                rec.Mode = InstrumentMode.Slm; // the default
            }

            // Alert trigger fields are copied only from controls blocks of version 19 or later;
            // earlier blocks leave the record's values untouched.
            if (bi.ver >= 19)
            {
                rec.MeasAlertTriggerSource = measControls.MeasAlertTriggerSource.data;
                rec.MeasAlertTriggerLevel = measControls.MeasAlertTriggerLevel.data;
            }

        }


        //================================================================
        // ProcessBlockCal
        //================================================================
        public void ProcessBlockCal(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            CalHistory_t cal = new CalHistory_t();

            // Same bounded read and skip as the other single-struct blocks.
            int structSize = Marshal.SizeOf(cal);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            cal = LDConvert.ByteArrayToStruct<CalHistory_t>(buf, 0);
            // Only the raw struct is kept; nothing else on the record is derived from it here.
            dataRec.OldCalData = cal;
        }


        //================================================================
        // ProcessBlockOverall
        //================================================================
        public void ProcessBlockOverall(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Define rec variable
            SlmRecord rec = dataRec;

            // The block holds a full slm2 snapshot. The record keeps all of it in AnyData and also
            // pulls out single values chosen by the weighting, detector and integration that the
            // controls block set.
            slm2 allData = new slm2();

            int structSize = Marshal.SizeOf(allData);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            allData = LDConvert.ByteArrayToStruct<slm2>(buf, 0);
            rec.AnyData = allData;

            DetectorTs_t Dets;

            // RMS values come from the weighting chosen for RMS, and any unrecognised value falls
            // back to A. Peak values pick their own weighting in the same way, so Peak and Leq may
            // come from different weightings.
            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    Dets = allData.a;
                    break;
                case RmsWeightId.C:
                    Dets = allData.c;
                    break;
                case RmsWeightId.Z:
                    Dets = allData.z;
                    break;
                default:
                    Dets = allData.a;
                    break;
            }

            DetectorTs_t PeakDets;

            switch (rec.PeakWeighting)
            {
                case PeakWeightId.A:
                    PeakDets = allData.a;
                    break;
                case PeakWeightId.C:
                    PeakDets = allData.c;
                    break;
                case PeakWeightId.Z:
                    PeakDets = allData.z;
                    break;
                default:
                    PeakDets = allData.a;
                    break;
            }

            LevelTs_t Ts;

            // Within the RMS weighting, the detector picks the impulse, fast or slow level set,
            // with fast used for any other value.
            switch (rec.Detector)
            {
                case DetectorId.Impulse:
                    Ts = Dets.impulse;
                    break;
                case DetectorId.Fast:
                    Ts = Dets.fast;
                    break;
                case DetectorId.Slow:
                    Ts = Dets.slow;
                    break;
                default:
                    Ts = Dets.fast;
                    break;
            }

            int i1, i2, i3;

            // Full-octave bands go into every third slot of the spectra arrays, starting at slot
            // 1. Octave entry 0 fills slot 1, entry 1 fills slot 4, entry 2 fills slot 7, and so
            // on while the slot stays below ThirdOctaveBins. This runs only when PurOptions has
            // the bit with value 2 set.
            if ((rec.PurOptions & 2) > 0)
            {
                i1 = 1;
                i2 = 3;
                i3 = 0;

                while (i1 < GalneRo.ThirdOctaveBins)
                {
                    Detector_t Det = allData.octave[i3];
                    SpectraInfo_t Spectra = rec.FullOctaveSpectra;

                    // The spectra info is copied in, one slot is filled, and it is assigned back
                    // on each pass so that every band's write is kept.
                    LoadSpectraData(ref Spectra, rec.Detector, i1, Det, rec.Integration);

                    rec.FullOctaveSpectra = Spectra;
                    i1 += i2;
                    i3++;
                }
            }

            // Third-octave bands map one to one onto slots 0 to ThirdOctaveBins - 1. This runs
            // only when PurOptions has the bit with value 1 set.
            if ((rec.PurOptions & 1) > 0)
            {
                i1 = 0;
                i2 = 1;
                i3 = 0;

                while (i1 < GalneRo.ThirdOctaveBins)
                {
                    Detector_t Det = allData.third[i3];
                    SpectraInfo_t Spectra = rec.ThirdOctaveSpectra;

                    LoadSpectraData(ref Spectra, rec.Detector, i1, Det, rec.Integration);

                    rec.ThirdOctaveSpectra = Spectra;
                    i1 += i2;
                    i3++;
                }
            }

            // A zero or negative start time in the block keeps whatever start time the record
            // already had; the end time is always replaced.
            rec.StartTime = allData.starttime > 0 ? allData.starttime : rec.StartTime;
            rec.EndTime = allData.endtime;
            // RunTime is the count divided by 10, so a count of 36000 gives 3600.0.
            rec.RunTime = ((float)allData.count / 10);
            rec.PauseTime = allData.pausetime;

            rec.PreampName = " ";

            rec.Peak = SlmConvert.ToDecibels(PeakDets.peak.max, true);

            // With linear integration Leq comes from the RMS weighting's linear level; otherwise
            // it comes from the chosen detector's level.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.Leq = SlmConvert.ToDecibels(Dets.linear.level, true);
            }
            else
            {
                rec.Leq = SlmConvert.ToDecibels(Ts.level, true);
            }

            // Min, Max and their times always come from the chosen detector, even under linear
            // integration.
            rec.Min = SlmConvert.ToDecibels(Ts.min, true);
            rec.Max = SlmConvert.ToDecibels(Ts.max, true);
            rec.MaxTime = Ts.tmax;
            rec.MinTime = Ts.tmin;
            rec.PeakMaxTime = PeakDets.peak.tmax;
            rec.SEA = SlmConvert.ToDecibels(PeakDets.peak.level, true);

            // LAeq and LCeq always use the A and C weightings, whatever the RMS weighting is. With
            // exponential integration and an unrecognised detector both become InvalidVal, instead
            // of falling back to fast as Ts does.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.LAeq = SlmConvert.ToDecibels(allData.a.linear.level, true);
                rec.LCeq = SlmConvert.ToDecibels(allData.c.linear.level, true);
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        rec.LAeq = SlmConvert.ToDecibels(allData.a.impulse.level, true);
                        rec.LCeq = SlmConvert.ToDecibels(allData.c.impulse.level, true);
                        break;
                    case DetectorId.Fast:
                        rec.LAeq = SlmConvert.ToDecibels(allData.a.fast.level, true);
                        rec.LCeq = SlmConvert.ToDecibels(allData.c.fast.level, true);
                        break;
                    case DetectorId.Slow:
                        rec.LAeq = SlmConvert.ToDecibels(allData.a.slow.level, true);
                        rec.LCeq = SlmConvert.ToDecibels(allData.c.slow.level, true);
                        break;
                    default:
                        rec.LAeq = GalneRo.InvalidVal;
                        rec.LCeq = GalneRo.InvalidVal;
                        break;
                }
            }

            // The block's last four bytes, found from bi.start and bi.len, hold one float that
            // becomes LTm5. This absolute seek and read leave the stream at bi.start + bi.len,
            // which is where the next block is expected.
            fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);
            byte[] Dbuf = new byte[4];
            fs.Read(Dbuf, 0, 4);

            float ftmp = BitConverter.ToSingle(Dbuf, 0);
            rec.LTm5 = SlmConvert.ToDecibels(ftmp, true);
            // LwIeq and Lweq always use the impulse and linear levels of the RMS weighting,
            // whatever the detector setting.
            rec.LwIeq = SlmConvert.ToDecibels(Dets.impulse.level, true);
            rec.Lweq = SlmConvert.ToDecibels(Dets.linear.level, true);
        }


        //================================================================
        // ProcessBlockOverallFFT
        //================================================================
        public void ProcessBlockOverallFFT(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Follows the same selection as ProcessBlockOverall, but each single value goes
            // through a units conversion built from the record instead of a plain decibel
            // conversion.
            SlmRecord rec = dataRec;

            slm2 allData = new slm2();

            int structSize = Marshal.SizeOf(allData);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            // The converter is built once per block from the record's current state and applied to
            // every value below, the trailing LTm5 float included.
            var conv = FftCore.GenerateUnitsConversionFunc(dataRec, -1);

            allData = LDConvert.ByteArrayToStruct<slm2>(buf, 0);
            rec.AnyData = allData;

            DetectorTs_t Dets;

            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    Dets = allData.a;
                    break;
                case RmsWeightId.C:
                    Dets = allData.c;
                    break;
                case RmsWeightId.Z:
                    Dets = allData.z;
                    break;
                default:
                    Dets = allData.a;
                    break;
            }

            DetectorTs_t PeakDets;

            switch (rec.PeakWeighting)
            {
                case PeakWeightId.A:
                    PeakDets = allData.a;
                    break;
                case PeakWeightId.C:
                    PeakDets = allData.c;
                    break;
                case PeakWeightId.Z:
                    PeakDets = allData.z;
                    break;
                default:
                    PeakDets = allData.a;
                    break;
            }

            LevelTs_t Ts;

            switch (rec.Detector)
            {
                case DetectorId.Impulse:
                    Ts = Dets.impulse;
                    break;
                case DetectorId.Fast:
                    Ts = Dets.fast;
                    break;
                case DetectorId.Slow:
                    Ts = Dets.slow;
                    break;
                default:
                    Ts = Dets.fast;
                    break;
            }

            int i1, i2, i3;

            // The band spectra still pass through LoadSpectraData, which uses ToDecibels, so only
            // the single values use the units converter.
            if ((rec.PurOptions & 2) > 0)
            {
                i1 = 1;
                i2 = 3;
                i3 = 0;

                while (i1 < GalneRo.ThirdOctaveBins)
                {
                    Detector_t Det = allData.octave[i3];
                    SpectraInfo_t Spectra = rec.FullOctaveSpectra;

                    LoadSpectraData(ref Spectra, rec.Detector, i1, Det, rec.Integration);

                    rec.FullOctaveSpectra = Spectra;
                    i1 += i2;
                    i3++;
                }
            }

            if ((rec.PurOptions & 1) > 0)
            {
                i1 = 0;
                i2 = 1;
                i3 = 0;

                while (i1 < GalneRo.ThirdOctaveBins)
                {
                    Detector_t Det = allData.third[i3];
                    SpectraInfo_t Spectra = rec.ThirdOctaveSpectra;

                    LoadSpectraData(ref Spectra, rec.Detector, i1, Det, rec.Integration);

                    rec.ThirdOctaveSpectra = Spectra;
                    i1 += i2;
                    i3++;
                }
            }

            // Start, end, run and pause times follow the same rules as in ProcessBlockOverall.
            rec.StartTime = allData.starttime > 0 ? allData.starttime : rec.StartTime;
            rec.EndTime = allData.endtime;
            rec.RunTime = ((float)allData.count / 10);
            rec.PauseTime = allData.pausetime;

            rec.PreampName = " ";

            rec.Peak = conv.Invoke(PeakDets.peak.max);

            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.Leq = conv.Invoke(Dets.linear.level);
            }
            else
            {
                rec.Leq = conv.Invoke(Ts.level);
            }

            rec.Min = conv.Invoke(Ts.min);
            rec.Max = conv.Invoke(Ts.max);
            rec.MaxTime = Ts.tmax;
            rec.MinTime = Ts.tmin;
            rec.PeakMaxTime = PeakDets.peak.tmax;
            rec.SEA = conv.Invoke(PeakDets.peak.level);

            // As in ProcessBlockOverall, an unrecognised detector under exponential integration
            // gives InvalidVal for both values, not a converted level.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.LAeq = conv.Invoke(allData.a.linear.level);
                rec.LCeq = conv.Invoke(allData.c.linear.level);
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        rec.LAeq = conv.Invoke(allData.a.impulse.level);
                        rec.LCeq = conv.Invoke(allData.c.impulse.level);
                        break;
                    case DetectorId.Fast:
                        rec.LAeq = conv.Invoke(allData.a.fast.level);
                        rec.LCeq = conv.Invoke(allData.c.fast.level);
                        break;
                    case DetectorId.Slow:
                        rec.LAeq = conv.Invoke(allData.a.slow.level);
                        rec.LCeq = conv.Invoke(allData.c.slow.level);
                        break;
                    default:
                        rec.LAeq = GalneRo.InvalidVal;
                        rec.LCeq = GalneRo.InvalidVal;
                        break;
                }
            }

            // The trailing float is again read from the block's last four bytes, leaving the
            // stream at the block's end.
            fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);
            byte[] Dbuf = new byte[4];
            fs.Read(Dbuf, 0, 4);

            var ftmp = BitConverter.ToSingle(Dbuf, 0);
            rec.LTm5 = conv.Invoke(ftmp);
            rec.LwIeq = conv.Invoke(Dets.impulse.level);
            rec.Lweq = conv.Invoke(Dets.linear.level);
        }


        //================================================================
        // ProcessBlockDose
        //================================================================
        public void ProcessBlockDose(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            Twa_t[] Doses = new Twa_t[SlmConstants.DoseChannels];

            // The block is DoseChannels Twa_t structs back to back. Example: if the struct were 12
            // bytes and there were 4 channels, 48 bytes are read and struct n is decoded at byte n
            // * 12.
            int structSize = Marshal.SizeOf(Doses[0]) * SlmConstants.DoseChannels;
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // The surplus is measured against the full array size, so the skip happens only when
            // the block is larger than all channels together.
            if (bi.dataLen > structSize)
            {
                fs.Seek(bi.dataLen - structSize, SeekOrigin.Current);
            }

            for (int nDx = 0; nDx < SlmConstants.DoseChannels; ++nDx)
            {
                Doses[nDx] = LDConvert.ByteArrayToStruct<Twa_t>(buf, nDx * Marshal.SizeOf(Doses[0]));
                // Only each channel's level is kept, converted to decibels into rec.TWA.
                rec.TWA[nDx] = SlmConvert.ToDecibels(Doses[nDx].level, true);
            }
        }


        //================================================================
        // ProcessBlockLnTable
        //================================================================
        public void ProcessBlockLnTable(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // A length that is not a multiple of four is skipped whole and leaves the record
            // unchanged, since the table is read as 4-byte entries.
            if (0 != bi.dataLen % 4)
            {
                fs.Seek(bi.dataLen, SeekOrigin.Current);
                return;
            }

            // Since the LnStatConfig block is supposed to be stored BEFORE the LnStatTable block
            // we should be able to assume the LnStatConfig is defined, or being correctly defaulted here
            SlmRecord rec = dataRec;
            LnStatConfig Ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            // The config in use, whether read earlier or created here with defaults, is stored
            // back on the record, so later Ln blocks use the same instance.
            rec.LnStatConfig = Ln;

            LnTable_t lnTab = new LnTable_t();

            int structSize = Marshal.SizeOf(lnTab);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            // The bin count is the number of 4-byte entries read, less one. Example: 404 bytes
            // read gives 404 / 4 - 1 = 100 bins.
            int lnTabSize = len / 4 - 1;
            fs.Read(buf, 0, len);

            lnTab = LDConvert.ByteArrayToStruct<LnTable_t>(buf, 0);  // important!!!

            // Legacy parse here
            LnStatTable_t newTab = new LnStatTable_t();
            // Version, bin count and raw table are kept together; ProcessBlockSpectralLn stores
            // its per-spectrum tables in the same form.
            newTab.version = bi.ver;
            newTab.numBins = lnTabSize;
            newTab.lnTable = lnTab;

            // Store this new record.
            rec.LnStats = newTab;

            float modUpperdB = Math.Abs(Ln.CalculateUpperdB(lnTabSize, true) - Ln.UpperdB);

            // Only the version of the existing Ln info changes here; the rest of it is left as it
            // was.
            SlmLnInfo_t lnFix = rec.LnInfo;
            lnFix.version = bi.ver;

            // Call this, for its side effect, to correct the legacy Ln values.
            rec.LnInfo = lnFix;

            // Update LnStat values, based on changes in LnInfo
            for (int lnIndex = 0; lnIndex < SlmConstants.NumLns; ++lnIndex)
            {
                // The overall Ln values are recomputed after LnInfo is set, so GetLn works from
                // the updated info; NumLns entries are filled.
                rec.OverallLns[lnIndex] = rec.GetLn(lnIndex);
            }
        }

        //================================================================
        // ProcessBlockLegacyLnTable
        //================================================================
        public void ProcessBlockLegacyLnTable(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // Since the LnStatConfig block is supposed to be stored BEFORE the LnStatTable block
            // we should be able to assume the LnStatConfig is defined, or being correctly defaulted here
            LnStatConfig Ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            rec.LnStatConfig = Ln;

            // Version 2 blocks use the NumLnStatBins table and carry four more bytes than the
            // table itself. All other versions use NumStatBins.
            bool origLn = bi.ver == 2; // about 60 dB more granular...

            int tabSize = origLn ? SlmConstants.NumLnStatBins : SlmConstants.NumStatBins;
            // len8 is the table's byte size, and len9 caps the buffer at the block length. len10
            // is what a complete block of this version occupies. For version 2 that is the 4-byte
            // sample count plus all 4 * NumLnStatBins table bytes. For other versions it is the
            // 4-byte sample count plus the table without its first entry, which adds up to 4 *
            // NumStatBins.
            int len8 = 4 * tabSize;
            int len9 = Math.Min(len8, bi.dataLen);
            byte[] buf = new byte[len9];

            int len10 = len8 + (origLn ? 4 : 0);

            SlmLnInfo_t info = rec.LnInfo;
            info.version = bi.ver;

            // The first four bytes hold the sample count, in every version.
            fs.Read(buf, 0, 4);
            info.samples = BitConverter.ToInt32(buf, 0);

            // Version 2 reads all tabSize entries into slots 0 and up. Other versions read tabSize
            // - 1 entries into slots 1 and up, and slot 0 is then forced to 0. Example: with 5
            // bins, a non-version-2 block fills slots 1 to 4 and clears slot 0.
            int offset = origLn ? 0 : 1;
            fs.Read(buf, 0, len9 - offset * 4);

            for (int nDx = 0; nDx < tabSize - offset; ++nDx)
            {
                int target = nDx + offset;
                info.lnTable[target] = BitConverter.ToInt32(buf, nDx * 4);
            }

            info.lnTable[0] = origLn ? info.lnTable[0] : 0;
            // The base level is always the default lower limit, whatever any config block said,
            // and status is set to 1.
            info.baseDB = SlmConstants.LnLowerdB;
            info.status = 1;

            rec.LnInfo = info;

            // Update LnStat values, based on changes in LnInfo
            for (int lnIndex = 0; lnIndex < SlmConstants.NumLns; ++lnIndex)
            {
                // The overall Ln values are rebuilt here with GetLn's second argument true, unlike
                // the call in ProcessBlockLnTable.
                rec.OverallLns[lnIndex] = rec.GetLn(lnIndex, true);
            }

            // Any surplus beyond the size a complete block of this version occupies is skipped
            // last, after the table has been stored.
            if (bi.dataLen > len10)
            {
                fs.Seek(bi.dataLen - len10, SeekOrigin.Current);
            }
        }
        //================================================================
        // ProcessBlockSession
        //================================================================
        public void ProcessBlockSession(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            SessionLog_t Log = new SessionLog_t();

            // A block with no records, or with fewer bytes than records, is skipped whole. This
            // also keeps the division below from ever dividing by zero.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            int structSize = Marshal.SizeOf(Log);
            // Each record occupies dataLen / numRecords bytes. At most the struct size is read
            // from each, and any remainder is skipped. Example: 400 bytes over 10 records gives
            // 40-byte records; with a 32-byte struct, 8 bytes are skipped after each one.
            int len17 = bi.dataLen / bi.numRecords;
            int len18 = Math.Min(structSize, len17);
            byte[] buf = new byte[len18];

            // The count is recomputed from the whole-number record size. It can exceed numRecords
            // when the division truncates. Example: 23 bytes over 10 records gives 2-byte records
            // and 11 reads.
            int nRecs = bi.dataLen / len17;

            for (int nDx = 0; nDx < nRecs; ++nDx)
            {
                // Stops at the end of the stream, so a cut-off file yields the records present
                // before the cut.
                if (fs.Position >= fs.Length)
                {
                    break;
                }

                fs.Read(buf, 0, len18);
                Log = LDConvert.ByteArrayToStruct<SessionLog_t>(buf, 0);

                // Backward compatibility for File version < 3
                if (bi.ver < 3)
                {
                    // The cause is taken from the low byte of flags. In these older files a
                    // calibration record keeps its level in count scaled by 10, and a calibration
                    // change scaled by 100. Example: a count of 940 gives 94.0 for a calibration
                    // and 9.4 for a change.
                    switch ((ActionCause)(ushort)(Log.flags & 0x00ff))
                    {
                        case ActionCause.ActionCal:
                            Log.data.cal_level = Log.count / 10f;
                            break;
                        case ActionCause.ActionCalChange:
                            Log.data.cal_level = Log.count / 100f;
                            break;
                    }
                }

                // Seek past extra data if necessary.
                if (len17 > len18)
                {
                    fs.Seek(len17 - len18, SeekOrigin.Current);
                }

                // Records are appended to the session log in file order.
                rec.SessionLog.AddRunRecord(Log);
            }
        }

        //================================================================
        // ProcessBlockVoice
        //================================================================
        public void ProcessBlockVoice(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            // The voice block holds numRecords 16-bit samples after a 16-bit sample rate. Bytes
            // before them are skipped so that exactly 44 plus the sample bytes remain when the
            // rate is read. Example: 1000 samples in a 2100-byte block skips 56 bytes first.
            int totalLen = (bi.numRecords * 2);

            var br = new BinaryReader(fs);

            var DataSize = (2 * bi.numRecords);
            if (totalLen + 44 < bi.dataLen)
            {
                fs.Seek(bi.dataLen - (totalLen + 44), SeekOrigin.Current);
            }

            // Object initializers run in order, so DataOffset is taken after the rate has been
            // read and points at the first sample. The remaining fields describe mono 16-bit wave
            // data at a fixed gain.
            var sr = new SoundRecord()
            {
                SampleRate = br.ReadInt16(),
                Channels = 1,
                DataOffset = fs.Position,
                DataSize = DataSize,
                Gain = 5,
                Id = -1,
                NumBitsPerSample = 16,
                NumSamples = bi.numRecords,
                PreRecord = 0,
                Format = AudioFormat.Wave,
                Type = 9
            };

            var construct = new ConcatenatedStream();
            // The stored stream is a wave header created here, followed by a SubStream over the
            // sample bytes in the file.
            construct.Add(WaveAudio.CreateHeader(sr.SampleRate, sr.Channels, sr.NumBitsPerSample, sr.DataSize));
            construct.Add(new SubStream(fs, fs.Position, DataSize));
            sr.DataStream = construct;

            // Voice entries go into their own list, separate from the audio blocks.
            rec.SessionLog.VoiceData.Add(sr);
        }


        //================================================================
        // ProcessBlockAudio
        //================================================================
        public void ProcessBlockAudio(Stream fs, SlmRecord dataRec, BlockInfo bi, ref AudioBlockInfo abi)
        {
            // Throws before anything is read, because the method peeks and restores the position
            // and builds SubStreams that need seeking.
            if (!fs.CanRead || !fs.CanSeek)
            {
                throw new ArgumentException(@"The stream must be readable and seekable.", "fs");
            }

            SlmRecord rec = dataRec;
            SoundRecord sr = new SoundRecord();

            BinaryReader br = new BinaryReader(fs);

            // The first four bytes are peeked and the position put back, so each branch below
            // starts at the block's first byte.
            long dataStart = fs.Position;
            byte[] buf = br.ReadBytes(4);

            fs.Position = dataStart;

            // The lower-cased tag picks the kind: "oggs" is Ogg, "riff" is a wave with its own
            // header, and anything else is a raw sample block with a five-integer preamble.
            string audioType = Encoding.UTF8.GetString(buf).ToLower();

            if ("oggs" == audioType)
            {
                // abi is passed by ref and carries state across the audio blocks of one file. The
                // first block fixes format and token; a later block that conflicts sets abi.valid
                // false and returns without adding a record.
                if (abi.firstRec)
                {
                    abi.firstRec = false;
                    abi.format = AudioFormat.Ogg;
                    abi.token = audioType;
                }

                // An Ogg block is accepted when it is first, when the format already is Ogg, or
                // when no token is set; in that last case the format switches to Ogg. After a riff
                // block it is rejected by the next check.
                if (AudioFormat.Ogg != abi.format && string.IsNullOrEmpty(abi.token))
                {
                    abi.format = AudioFormat.Ogg;
                    abi.token = audioType;
                }

                if (AudioFormat.Ogg != abi.format && (audioType != abi.token))
                {
                    abi.valid = false;
                    return;
                }

                sr.Format = AudioFormat.Ogg;

                // Ogg data is not parsed. The stream moves past the whole block, and the record
                // keeps a SubStream over it from the block start.
                fs.Position += bi.dataLen;

                sr.DataStream = new SubStream(fs, dataStart, bi.dataLen);
            }
            else
            {
                sr.Format = AudioFormat.Wave;

                if ("riff" == audioType)
                {
                    if (abi.firstRec)
                    {
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wave;
                        abi.token = audioType;
                    }

                    // A riff block is accepted after any Wave-format block, raw or riff, and when
                    // no token is set. After an Ogg block the token "oggs" differs from "riff", so
                    // it is rejected.
                    if (AudioFormat.Wave != abi.format && string.IsNullOrEmpty(abi.token))
                    {
                        abi.format = AudioFormat.Wave;
                        abi.token = audioType;
                    }


                    if (AudioFormat.Wave != abi.format && (audioType != abi.token))
                    {
                        abi.valid = false;
                        return;
                    }

                    // ReadHeader starts at the block start restored above and reports rate,
                    // channels, bits per sample and data chunk size.
                    WaveAudio.ReadHeader(br, out int sampleRate, out int channels, out int numBitsPerSample, out int dataChunkSize);

                    // The sample count is the data size in bits divided by bits per sample, worked
                    // in long so large chunks do not overflow. Example: 88200 bytes at 16 bits
                    // gives 44100, counting all channels together.
                    sr.NumSamples = (int)((long)dataChunkSize * 8 / numBitsPerSample);
                    sr.Type = 11;
                    sr.SampleRate = sampleRate;
                    sr.NumBitsPerSample = numBitsPerSample;
                    sr.Channels = channels;
                    sr.DataSize = dataChunkSize;
                    sr.Id = 0;
                    sr.Gain = 1;

                    // Both the position after the block and the SubStream's extent use a fixed
                    // 44-byte header plus the data chunk size, measured from the block start.
                    fs.Seek(dataStart + dataChunkSize + 44, SeekOrigin.Begin);

                    sr.DataStream = new SubStream(fs, dataStart, dataChunkSize + 44);
                }
                else
                {
                    // A raw first block fixes Wave with an empty token.
                    if (abi.firstRec)
                    {
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wave;
                        abi.token = string.Empty;
                    }

                    // A raw block is rejected only when the format is not Wave and a token is set,
                    // which the checks above leave true only after an Ogg block.
                    if (AudioFormat.Wave != abi.format && !string.IsNullOrEmpty(abi.token))
                    {
                        abi.valid = false;
                        return;
                    }

                    // Raw blocks start with five Int32 values: pre-record count, sample count,
                    // type, sample rate and gain.
                    long pos = fs.Position;
                    sr.PreRecord = br.ReadInt32();
                    sr.NumSamples = br.ReadInt32();
                    sr.Type = br.ReadInt32();
                    sr.SampleRate = br.ReadInt32();
                    sr.Gain = br.ReadInt32();

                    // Any negative value marks the block invalid. The position goes back to the
                    // start of the preamble, and no record is added.
                    if (sr.PreRecord < 0 || sr.NumSamples < 0 || sr.Type < 0 || sr.SampleRate < 0 || sr.Gain < 0)
                    {
                        fs.Position = pos;
                        abi.valid = false;
                        return;
                    }

                    // Both parts are 16-bit samples. Example: 1000 pre-record and 4000 record
                    // samples give 2000 and 8000 bytes, so DataSize is 10000.
                    int preRecBytes = 2 * sr.PreRecord;
                    int recordBytes = 2 * sr.NumSamples;

                    sr.DataSize = preRecBytes + recordBytes;

                    // Bytes beyond DataSize + 44 in the block are skipped before the samples.
                    // Example: a 10100-byte block with DataSize 10000 skips 56 bytes.
                    long offsetSlug = ((sr.DataSize + 44) < bi.dataLen) ? (bi.dataLen - (sr.DataSize + 44)) : 0;
                    if (offsetSlug > 0)
                    {
                        fs.Seek(offsetSlug, SeekOrigin.Current);
                    }

                    // The wave is assembled with the pre-record part first. It takes the header,
                    // then the preRecBytes that follow the record samples in the file, then the
                    // record samples at the current position. So the file stores the main samples
                    // before the pre-trigger samples.
                    var construct = new ConcatenatedStream();
                    construct.Add(WaveAudio.CreateHeader(sr.SampleRate, sr.Channels, sr.NumBitsPerSample, sr.DataSize));
                    construct.Add(new SubStream(fs, fs.Position + recordBytes, preRecBytes));
                    construct.Add(new SubStream(fs, fs.Position, recordBytes));
                    sr.DataStream = construct;
                }

                // For both wave kinds DataOffset is the block start, not the first sample; the Ogg
                // path does not set it here.
                sr.DataOffset = dataStart;
            }

            // Rejected blocks returned earlier, so only accepted blocks reach the audio list.
            rec.SessionLog.AudioData.Add(sr);
        }


        //================================================================
        // ProcessBlockEvents
        //================================================================
        public void ProcessBlockEvents(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            EventCounter_t[] Events = new EventCounter_t[SlmConstants.NumEventCounters];

            // The block is NumEventCounters EventCounter_t structs back to back. Counter n is
            // decoded at n * structSize / NumEventCounters, which equals n times one struct's
            // size.
            int structSize = Marshal.SizeOf(Events[0]) * SlmConstants.NumEventCounters;
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // The surplus is again measured against the full array size, not the bytes actually
            // read.
            if (bi.dataLen > structSize)
            {
                fs.Seek(bi.dataLen - structSize, SeekOrigin.Current);
            }

            for (int nDx = 0; nDx < SlmConstants.NumEventCounters; ++nDx)
            {
                Events[nDx] = LDConvert.ByteArrayToStruct<EventCounter_t>(buf, nDx * structSize / SlmConstants.NumEventCounters);
            }

            // Counters follow the controls block's EventLevel order: two SPL triggers, then three
            // peak triggers. Five entries are read, so NumEventCounters must be at least five.
            rec.Trig1Count = Events[0].count;
            rec.Trig1Duration = Events[0].elapsed_time;
            rec.Trig2Count = Events[1].count;
            rec.Trig2Duration = Events[1].elapsed_time;
            rec.Peak1Count = Events[2].count;
            rec.Peak1Duration = Events[2].elapsed_time;
            rec.Peak2Count = Events[3].count;
            rec.Peak2Duration = Events[3].elapsed_time;
            rec.Peak3Count = Events[4].count;
            rec.Peak3Duration = Events[4].elapsed_time;
        }


        //================================================================
        // ProcessBlockTimeHistory
        //================================================================
        public bool ProcessBlockTimeHistory(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Returned to the caller. It becomes true when a value in the weather-and-other branch
            // is NaN (weather excepted) or lies outside -1e12 to 2e12. dB and octave values are
            // never tested.
            bool floatShort = false;

            SlmRecord rec = dataRec;

            //
            // Adjust blockLen according to the selected options
            //
            int blockLen = rec.THMngr.NumFloatVals + (rec.THMngr.NumOba11Vals * GalneRo.FullOctaveBins) + (rec.THMngr.NumOba13Vals * GalneRo.ThirdOctaveBins);

            // blockLen is the number of floats in one data record: the scalar values, plus
            // FullOctaveBins per full-octave item and ThirdOctaveBins per third-octave item. When
            // it is 0 the method returns false without reading or moving the stream.
            if (blockLen > 0)
            {
                // The record header already holds the first value in its level field, so each
                // record carries (blockLen - 1) more values after the header. Example: blockLen 12
                // with 4-byte singles gives 44 selector bytes.
                int selectorSize = ((blockLen - 1) * GalneRo.nBytesSingle);

                TimeHistory_t History = new TimeHistory_t();

                int recSize = Marshal.SizeOf(History);
                int len = Math.Min(recSize, bi.dataLen);
                byte[] buf = new byte[len];

                // The count treats every record, action records too, as a header plus selector
                // bytes. Example: 5600 bytes with a 12-byte header and 44 selector bytes gives 100
                // records.
                int nRecs = bi.dataLen / (recSize + selectorSize);
                int adjust = selectorSize;

                rec.THMngr.NumTHRecords = nRecs;

                //
                // Save info for deferred reading of the time history values
                //
                rec.THMngr.RecLen = recSize;
                rec.THMngr.THStructVer = bi.ver;
                // The offset is the position before the first record is read, which is where the
                // record data starts.
                rec.THMngr.THDataOffset = fs.Position;

                // A 32-bit process with the limit on parses at most GalneRo.MaxExcelRows records;
                // otherwise all nRecs are parsed.
                int maxRecords = System.Environment.Is64BitProcess || (false == _limitFor32Bit) ? nRecs : GalneRo.MaxExcelRows;

                long lastValidTimeStamp = 0;

                // To protect against read error, use the stream position to test for end of the stream
                rec.TimeHistOptions.MetricsOrderMapping.Clear();
                rec.TimeHistOptions.MetricsArrayIndexes.Clear();

                // The first data record rebuilds the two metric lists cleared just above, and
                // every later record reuses them.
                bool firstRecord = true;

                // Also stops at the end of the stream, so a cut-off file gives fewer records than
                // nRecs.
                for (int rDx = 0; (rDx < nRecs) && (rDx < maxRecords) && (fs.Position < fs.Length); ++rDx)
                {
                    TimeHistoryRecord Rec = new TimeHistoryRecord();

                    fs.Read(buf, 0, len);
                    History = LDConvert.ByteArrayToStruct<TimeHistory_t>(buf, 0);

                    Rec.Flag = History.flag;
                    Rec.TimeStamp = History.timestamp;

                    // Records with the top flag bit set are action records. They keep their action
                    // and record number, and their selector bytes are skipped unread. All other
                    // records are data records.
                    if (true == Convert.ToBoolean(History.flag & 0x80000000))
                    {
                        Rec.Action = History.action;
                        Rec.RecordNum = History.record;
                        fs.Seek(adjust, SeekOrigin.Current);

                        // If this is a START_RECORD, save the TimeStamp away until STOP_RECORD 
                        if (0 != (2 & (ushort)Rec.Action))
                        {
                            // An action with bit value 2 remembers its timestamp. A later action
                            // with bit value 1 whose timestamp is not after that one is moved one
                            // tick past it. Example: start 500 followed by stop 500 gives stop
                            // 501.
                            lastValidTimeStamp = Rec.TimeStamp;
                        }
                        else if ((0 != (1 & (ushort)Rec.Action)) && (lastValidTimeStamp >= Rec.TimeStamp))
                        {
                            // Correct erroneous shelved, or paused-shelved recording when the start/stop time was the same
                            Rec.TimeStamp = lastValidTimeStamp + 1;
                        }
                    }
                    else
                    {
                        // Data records also update the remembered timestamp, so the stop
                        // correction compares against the latest record of either kind that set
                        // it.
                        lastValidTimeStamp = Rec.TimeStamp;

                        // The arrays are sized from the counts the controls block set through
                        // SetNumVals.
                        Rec.AllocArrays(rec.THMngr.NumFloatVals, rec.THMngr.NumOba11Vals, rec.THMngr.NumOba13Vals);

                        Rec.Duration = History.duration;
                        // A data record's number is its index in this block, with action records
                        // counted.
                        Rec.RecordNum = rDx;

                        int numItems = rec.THMngr.NumTimeHistoryItems;
                        int numOct1Index = 0;
                        int numOct3Index = 0;
                        int floatIndex = 0;
                        int selectionIndex = 0;

                        float fTmpVal = GalneRo.InvalidVal;
                        byte[] byteArr = new byte[GalneRo.nBytesFloat];

                        // Fill the time history arrays according to the selector array
                        for (int nDx = 0; nDx < numItems; ++nDx)
                        {
                            // Calculate the arrayIndex to select the item in TimeHistoryOptions
                            if (firstRecord)
                            {
                                // The 1-based item number maps to a selection index and a display
                                // order. These are computed only on the first data record and
                                // reused by every later one, so all records are read with the
                                // first record's layout.
                                selectionIndex = TimeHistoryOptions.GetSelectionIndex(rec.THMngr, (nDx + 1));
                                rec.TimeHistOptions.MetricsArrayIndexes.Add(selectionIndex);
                                rec.TimeHistOptions.MetricsOrderMapping.Add(TimeHistoryOptions.GetOrder(selectionIndex));
                            }

                            // Each item reads one float, or a full band set for octave items. The
                            // very first value of a record comes from the header's level field
                            // instead of the stream, which is why the selector size counts one
                            // float less.
                            THOptionType optionType = TimeHistoryOptions.GetTHOptionType(rec.TimeHistOptions.MetricsArrayIndexes[nDx]);
                            switch (optionType)
                            {
                                //
                                // Conventional weighted/ unweighted histories
                                //
                                case THOptionType.dB:
                                case THOptionType.LxT:
                                    if (nDx == 0)
                                    {
                                        fTmpVal = History.level;
                                    }
                                    else
                                    {
                                        fs.Read(byteArr, 0, GalneRo.nBytesFloat);
                                        fTmpVal = BitConverter.ToSingle(byteArr, 0);
                                    }

                                    // dB and LxT values are stored as decibels without range
                                    // checks.
                                    Rec.THFloatVals[floatIndex++] = SlmConvert.ToDecibels(fTmpVal, true);
                                    break;
                                //
                                // Full Octave Bands.
                                //
                                case THOptionType.FullOctave:
                                    // A full-octave item reads FullOctaveBins values in turn. When
                                    // it is the first item, its first band comes from the header
                                    // level.
                                    for (int fIdx = 0; fIdx < GalneRo.FullOctaveBins; fIdx++)
                                    {
                                        if (nDx == 0 && fIdx == 0)
                                        {
                                            fTmpVal = History.level;
                                        }
                                        else
                                        {
                                            fs.Read(byteArr, 0, GalneRo.nBytesFloat);
                                            fTmpVal = BitConverter.ToSingle(byteArr, 0);
                                        }
                                        Rec.THFullOctaveOba[numOct1Index, fIdx] = SlmConvert.ToDecibels(fTmpVal, true);
                                    }

                                    // Counts full-octave items so the next one fills the next row
                                    // of THFullOctaveOba.
                                    numOct1Index++;
                                    break;
                                //
                                // Third Octave Bands.
                                //
                                case THOptionType.ThirdOctave:
                                    for (int tIdx = 0; tIdx < GalneRo.ThirdOctaveBins; tIdx++)
                                    {
                                        if (nDx == 0 && tIdx == 0)
                                        {
                                            fTmpVal = History.level;
                                        }
                                        else
                                        {
                                            fs.Read(byteArr, 0, GalneRo.nBytesFloat);
                                            fTmpVal = BitConverter.ToSingle(byteArr, 0);
                                        }
                                        Rec.THThirdOctaveOba[numOct3Index, tIdx] = SlmConvert.ToDecibels(fTmpVal, true);
                                    }

                                    // Counts third-octave items so the next one fills the next row
                                    // of THThirdOctaveOba.
                                    numOct3Index++;
                                    break;
                                //
                                // Weather
                                //
                                case THOptionType.Weather:
                                // Weather and any unrecognised item type are stored unconverted,
                                // after the clean-up steps below.
                                default:
                                    //
                                    // Use level as Speed because MP3 conversion overwrites level with Leq!
                                    //
                                    if (nDx == 0)
                                    {
                                        fTmpVal = History.level;
                                    }
                                    else
                                    {
                                        fs.Read(byteArr, 0, GalneRo.nBytesFloat);
                                        fTmpVal = BitConverter.ToSingle(byteArr, 0);

                                        // Fix the data range for 0bsolete Weather data - specifically wind speed and wind average
                                        if (THOptionType.Weather == optionType && fTmpVal <= -1e+11f)
                                        {
                                            fTmpVal = GalneRo.InvalidVal;
                                        }
                                    }

                                    // NaN becomes InvalidVal. It raises the returned flag only for
                                    // non-weather items.
                                    if (float.IsNaN(fTmpVal))
                                    {
                                        floatShort |= (THOptionType.Weather != optionType);
                                        fTmpVal = GalneRo.InvalidVal;
                                    }

                                    //
                                    // Somewhere around version 3.58 or 3.59, the values for the weather changed from -1
                                    //  to GalneRo.InvalidVal (-1e+12 to 2e+12).  Fix this now.
                                    //
                                    if (-1e+12f == fTmpVal ||
                                        2e+12f == fTmpVal)
                                    {
                                        fTmpVal = GalneRo.InvalidVal;
                                    }

                                    // A value still outside -1e12 to 2e12 becomes InvalidVal and
                                    // raises the flag, weather included. The exact -1e12 and 2e12
                                    // values were already mapped just above, so they do not raise
                                    // it.
                                    if (fTmpVal < -1e+12 || fTmpVal > 2e+12)
                                    {
                                        floatShort = true;
                                        fTmpVal = GalneRo.InvalidVal;
                                    }

                                    //
                                    // Fix the data range for 0bsolete Weather data - specifically wind speed (and wind average?)
                                    //
                                    if (THOptionType.Weather == optionType && fTmpVal <= -1e+11)
                                    {
                                        System.Console.WriteLine("");
                                        fTmpVal = GalneRo.InvalidVal;
                                    }

                                    // floatIndex is shared with the dB branch, so scalar values of
                                    // every type land in THFloatVals in item order.
                                    Rec.THFloatVals[floatIndex++] = fTmpVal;
                                    break;
                            }
                        }

                        // Add history record and mark firstRecord as false
                        firstRecord = false;
                    }

                    // Action and data records both go into THRecs, so list positions follow the
                    // records' order in the block.
                    rec.THMngr.THRecs.Add(Rec);
                }

                // When records were left unread, because of the 32-bit cap or an early end of
                // stream, NumTHRecords is cut to what was actually read. TimeHistoryTruncated is
                // set only by the cap. The seek skips (nRecs - maxRecords) whole records; example:
                // 80000 records with a 50000 cap skip 30000 * (recSize + selectorSize) bytes. For
                // an early end without the cap the skip is zero.
                if (maxRecords < nRecs || rec.THMngr.THRecs.Count < nRecs)
                {
                    rec.TimeHistoryTruncated = maxRecords < nRecs;
                    rec.THMngr.NumTHRecords = rec.THMngr.THRecs.Count;
                    adjust = (nRecs - maxRecords) * (recSize + selectorSize);
                    fs.Seek(adjust, SeekOrigin.Current);
                }
            }

            return floatShort;
        }

        //================================================================
        // ProcessBlockIntervals
        //================================================================
        public void ProcessBlockIntervals(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // An empty block, or one shorter than its record count, is skipped whole; this also
            // keeps the division below from dividing by zero.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            // Interval records hold the whole slm2; simple records (MHSimple) hold SlmLevels_t and
            // the Level_t of each band of the selected band width, expanded to slm2.
            int recLen = bi.dataLen / bi.numRecords;

            // Each record occupies dataLen / numRecords bytes. After each record the stream is set
            // to recStart + recLen, so records larger or smaller than the structs read stay
            // aligned.
            for (int nDx = 0; nDx < bi.numRecords && fs.Position < fs.Length; ++nDx)
            {
                long recStart = fs.Position;
                slm2 allData = new slm2();

                // Simple records hold a levels struct, then full-octave levels if that band width
                // is active, then third-octave levels if that one is. ExpandSimple turns them into
                // an slm2 so both kinds are handled alike below.
                if (BlockTag.MHSimple == bi.type)
                {
                    // The levels struct read is bounded by the whole record length; the band
                    // levels that follow are read at their own struct size.
                    SlmLevels_t lev = ReadStruct<SlmLevels_t>(fs, recLen);
                    Level_t[] lev11 = new Level_t[GalneRo.FullOctaveBins];
                    Level_t[] lev13 = new Level_t[GalneRo.ThirdOctaveBins];

                    if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        for (int iDx = 0; iDx < GalneRo.FullOctaveBins; ++iDx)
                        {
                            lev11[iDx] = ReadStruct<Level_t>(fs, Marshal.SizeOf(lev11[iDx]));
                        }
                    }

                    if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        for (int iDx = 0; iDx < GalneRo.ThirdOctaveBins; ++iDx)
                        {
                            lev13[iDx] = ReadStruct<Level_t>(fs, Marshal.SizeOf(lev13[iDx]));
                        }
                    }

                    ExpandSimple(rec, ref allData, lev, lev11, lev13);
                }
                else
                {
                    // Full records hold an slm2 read up to the record length.
                    allData = ReadStruct<slm2>(fs, recLen);
                }

                fs.Seek(recStart + recLen, SeekOrigin.Begin);

                // Same fallbacks as ProcessBlockOverall: an unrecognised RMS or peak weighting
                // means A, and an unrecognised detector means fast.
                DetectorTs_t Dets = rec.FrequencyWeighting == RmsWeightId.C ? allData.c : rec.FrequencyWeighting == RmsWeightId.Z ? allData.z : allData.a;
                DetectorTs_t PeakDets = rec.PeakWeighting == PeakWeightId.C ? allData.c : rec.PeakWeighting == PeakWeightId.Z ? allData.z : allData.a;
                LevelTs_t Ts = rec.Detector == DetectorId.Impulse ? Dets.impulse : rec.Detector == DetectorId.Slow ? Dets.slow : Dets.fast;

                // The Id is the position in the record's interval list, so intervals from more
                // than one block keep numbering on.
                rec.Intervals.Add(new IntervalInfo
                {
                    Id = rec.Intervals.Count,
                    AnyData = allData,
                    StartTime = allData.starttime,
                    EndTime = allData.endtime,
                    RunTime = (float)allData.count / 10,
                    PauseTime = allData.pausetime,
                    Leq = SlmConvert.ToDecibels(rec.Integration == IntegrationMethod.Linear ? Dets.linear.level : Ts.level, true),
                    Max = SlmConvert.ToDecibels(Ts.max, true),
                    Min = SlmConvert.ToDecibels(Ts.min, true),
                    Peak = SlmConvert.ToDecibels(PeakDets.peak.max, true)
                });
            }
        }


        //================================================================
        // ProcessBlockNoiseFloor
        //================================================================
        public void ProcessBlockNoiseFloor(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            // ReadStruct reads at most the smaller of the struct size and the block length; the
            // surplus is skipped below.
            NoiseFloor_t nf = ReadStruct<NoiseFloor_t>(fs, bi.dataLen);

            // seek past extra data
            int len = Math.Min(Marshal.SizeOf(nf), bi.dataLen);
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            rec.NFPreampType = (PreampType)nf.preampType;
            rec.NFOverload = nf.overload;
            // Fixed counts are copied into arrays already on the record: NumWeights entries for
            // the per-weighting limits, and band counts for the octave and third-octave values.
            Array.Copy(nf.underRangeRms, rec.NFUnderRangeLimitsRms, GalneRo.NumWeights);
            Array.Copy(nf.underRangePeak, rec.NFUnderRangeLimitsPeak, GalneRo.NumWeights);
            Array.Copy(nf.noiseFloor, rec.NFUnderNoiseFloor, GalneRo.NumWeights);
            Array.Copy(nf.underRangeOctave, rec.UnderRangeLimitsOctave, GalneRo.FullOctaveBins);
            Array.Copy(nf.underRangeThirdOctave, rec.UnderRangeLimitsThirdOctave, GalneRo.ThirdOctaveBins);
            Array.Copy(nf.noiseFloorOctave, rec.NoiseFloorOctave, GalneRo.FullOctaveBins);
            Array.Copy(nf.noiseFloorThirdOctave, rec.NoiseFloorThirdOctave, GalneRo.ThirdOctaveBins);
        }


        //================================================================
        // ReadStruct: reads at most maxLen bytes of T (missing bytes read as zero)
        //================================================================
        private static T ReadStruct<T>(Stream fs, int maxLen) where T : struct
        {
            // The length is clamped at 0 so a negative maxLen reads nothing, and at the struct
            // size so a longer block is not read past the struct.
            int len = Math.Max(0, Math.Min(Marshal.SizeOf<T>(), maxLen));
            byte[] buf = new byte[len];
            fs.Read(buf, 0, len);
            return LDConvert.ByteArrayToStruct<T>(buf, 0);
        }

        //================================================================
        // ProcessBlockEventRecord
        //================================================================
        public void ProcessBlockEventRecord(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            EventRecord_t exceed = new EventRecord_t();

            int structSize = Marshal.SizeOf(exceed);
            int spectraSize = 0;

            // Each event record is an EventRecord_t part followed by optional spectra, an Leq and
            // an Lmax per band for each active band width. Example: with both widths active and
            // 4-byte floats that is 8 * FullOctaveBins + 8 * ThirdOctaveBins bytes.
            if ((rec.PurOptions & 2) > 0)
            {
                if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                {
                    spectraSize += (2 * GalneRo.nBytesFloat) * GalneRo.FullOctaveBins;
                }
            }

            if ((rec.PurOptions & 1) > 0)
            {
                if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                {
                    spectraSize += (2 * GalneRo.nBytesFloat) * GalneRo.ThirdOctaveBins;
                }
            }

            // The block is skipped whole when it is empty, shorter than its record count, or when
            // one record could not hold even the spectra.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords || bi.dataLen / bi.numRecords < spectraSize)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            // Despite its name, nRecs is the size of one record in bytes; the count is numRecs
            // below. Example: 3000 bytes over 10 records gives 300-byte records, and 176 spectra
            // bytes leave 124 for the struct part.
            int nRecs = bi.dataLen / bi.numRecords;
            int exceedanceSize = nRecs - spectraSize;
            int len = Math.Min(structSize, exceedanceSize);
            byte[] buf24 = new byte[len];

            int numRecs = bi.dataLen / nRecs;

            EventInfo eventInfo = null;

            for (int nDx = 0; nDx < numRecs; ++nDx)
            {
                eventInfo = new EventInfo();

                // At most the struct size is read; the rest of the struct part is skipped before
                // the spectra.
                fs.Read(buf24, 0, len);
                exceed = LDConvert.ByteArrayToStruct<EventRecord_t>(buf24, 0);

                // Seek past extra data
                if (exceedanceSize > len)
                {
                    fs.Seek(exceedanceSize - len, SeekOrigin.Current);
                }

                // The Id is the position within this block only, starting at 0, although the
                // events join the record's shared event list.
                eventInfo.Id = nDx;
                eventInfo.THIndex = exceed.THrecord;
                eventInfo.StartTime = exceed.timestamp;
                eventInfo.Duration = exceed.duration;
                // Event levels use ToDecibels with false, while the spectra below use true.
                eventInfo.Leq = SlmConvert.ToDecibels(exceed.level, false);
                eventInfo.MaxSPL = SlmConvert.ToDecibels(exceed.max, false);
                eventInfo.PeakMax = SlmConvert.ToDecibels(exceed.pkmax, false);
                eventInfo.MaxSPLTime = exceed.tmax;
                eventInfo.NumTHSamples = exceed.ExTHcount;
                eventInfo.NumPreTrigTHSamples = exceed.ExTHpretrigger;
                eventInfo.NumPostTrigTHSamples = exceed.ExTHposttrigger;
                eventInfo.TrigLevel = SlmConvert.ToDecibels(exceed.triglevel, false);
                // TriggerLevel starts as the older trigger level and is replaced by the trigger
                // struct's level for block versions above 3.
                eventInfo.TriggerLevel = eventInfo.TrigLevel;
                // Flag bits 0x800 and 0x400 give the OBA and broadband overloads. The two
                // time-history overload fields are true for any nonzero flag.
                eventInfo.ObaOverLoad = Convert.ToBoolean(exceed.flag & 0x00000800);
                eventInfo.OverLoad = Convert.ToBoolean(exceed.flag & 0x00000400);
                eventInfo.THOverLoad = Convert.ToBoolean(exceed.flag);
                eventInfo.ObaTHOverLoad = Convert.ToBoolean(exceed.flag);
                eventInfo.SRNumber = exceed.NumSR;
                eventInfo.ExcTHIndex = exceed.CurrExTHlocation;

                // An exception while copying the newer fields is logged if a log exists. The event
                // is still added, with whatever was set before the exception.
                try
                {
                    // Structures added in fw versions > v3.90, eventually V4.0
                    eventInfo.EventRecordVersion = bi.ver;
                    if (bi.ver > 3)
                    {
                        eventInfo.StartTimeMicro = LDConvert.ConvertMicroToMilliSeconds(exceed.timestamp_usec);
                        eventInfo.MaxSPLTimeMicro = LDConvert.ConvertMicroToMilliSeconds(exceed.tmax_usec);

                        eventInfo.EventTriggerInfo = exceed.trigger;
                        eventInfo.TriggerSource = exceed.trigger.source_id;
                        eventInfo.TriggerLevel = SlmConvert.ToDecibels(exceed.trigger.level, false);

                        eventInfo.EventLevelInfo = exceed.levels;
                        eventInfo.LAeq = SlmConvert.ToDecibels(exceed.levels.a_leq, false);
                        eventInfo.LAmax = SlmConvert.ToDecibels(exceed.levels.a_lmax, false);
                        eventInfo.LApeak = SlmConvert.ToDecibels(exceed.levels.a_lpeak, false);

                        eventInfo.LCeq = SlmConvert.ToDecibels(exceed.levels.c_leq, false);
                        eventInfo.LCmax = SlmConvert.ToDecibels(exceed.levels.c_lmax, false);
                        eventInfo.LCpeak = SlmConvert.ToDecibels(exceed.levels.c_lpeak, false);

                        eventInfo.LZeq = SlmConvert.ToDecibels(exceed.levels.z_leq, false);
                        eventInfo.LZmax = SlmConvert.ToDecibels(exceed.levels.z_lmax, false);
                        eventInfo.LZpeak = SlmConvert.ToDecibels(exceed.levels.z_lpeak, false);

                        eventInfo.EventWeatherInfo = exceed.weather;
                        eventInfo.LMaxWindSpeed = exceed.weather.lmax_wind_speed;
                        eventInfo.LMaxWindDir = exceed.weather.lmax_wind_dir;
                        eventInfo.MaxWindSpeed = exceed.weather.max_wind_speed;
                        eventInfo.MaxWindDir = exceed.weather.max_wind_dir;
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error(ex, LogLevel.Error);
                }

                byte[] buf25 = new byte[4];
                float ftmp = 0.0f;

                // The spectra follow the struct part and any skipped bytes, in the order used to
                // size them: full-octave Leq, full-octave Lmax, third-octave Leq, then
                // third-octave Lmax.
                if ((rec.PurOptions & 2) > 0)
                {
                    if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        eventInfo.FullOctaveLeq = new float[GalneRo.FullOctaveBins];
                        eventInfo.FullOctaveLMax = new float[GalneRo.FullOctaveBins];

                        for (int nDx2 = 0; nDx2 < GalneRo.FullOctaveBins; ++nDx2)
                        {
                            fs.Read(buf25, 0, GalneRo.nBytesFloat);
                            ftmp = BitConverter.ToSingle(buf25, 0);
                            eventInfo.FullOctaveLeq[nDx2] = SlmConvert.ToDecibels(ftmp, true);
                        }

                        for (int nDx2 = 0; nDx2 < GalneRo.FullOctaveBins; ++nDx2)
                        {
                            fs.Read(buf25, 0, GalneRo.nBytesFloat);
                            ftmp = BitConverter.ToSingle(buf25, 0);
                            eventInfo.FullOctaveLMax[nDx2] = SlmConvert.ToDecibels(ftmp, true);
                        }
                    }
                }

                if ((rec.PurOptions & 1) > 0)
                {
                    if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        eventInfo.ThirdOctaveLeq = new float[GalneRo.ThirdOctaveBins];
                        eventInfo.ThirdOctaveLMax = new float[GalneRo.ThirdOctaveBins];

                        for (int nDx3 = 0; nDx3 < GalneRo.ThirdOctaveBins; ++nDx3)
                        {
                            fs.Read(buf25, 0, GalneRo.nBytesFloat);
                            ftmp = BitConverter.ToSingle(buf25, 0);
                            eventInfo.ThirdOctaveLeq[nDx3] = SlmConvert.ToDecibels(ftmp, true);
                        }

                        for (int nDx3 = 0; nDx3 < GalneRo.ThirdOctaveBins; ++nDx3)
                        {
                            fs.Read(buf25, 0, GalneRo.nBytesFloat);
                            ftmp = BitConverter.ToSingle(buf25, 0);
                            eventInfo.ThirdOctaveLMax[nDx3] = SlmConvert.ToDecibels(ftmp, true);
                        }
                    }
                }

                // Every parsed event is appended, with or without spectra.
                rec.Events.Add(eventInfo);
            }
        }

        //================================================================
        // ProcessBlockEventTimeHistory
        //================================================================
        public void ProcessBlockEventTimeHistory(Stream fs, SlmRecord dataRec, BlockInfo bi, long ethOffset)
        {
            SlmRecord rec = dataRec;

            // This block holds the samples of one event and is matched to events already in
            // rec.Events, so the event record block must come first. Every matching event reads
            // its own run of samples from the stream, in list order.
            for (int eIdx = 0; eIdx < rec.Events.Count; ++eIdx)
            {
                EventInfo eptr = rec.Events[eIdx];

                // For some reason, the eptr.ExcTHIndex seems to be off by one, but called with bi.start + 4
                if (Math.Abs(eptr.ExcTHIndex - ethOffset) < 30)
                {
                    // An event takes the data when its ExcTHIndex is within 30 of ethOffset;
                    // example: 1004 matches an offset of 1000. Events outside that window are left
                    // untouched.
                    eptr.ETHData.EventTHRecordVersion = bi.ver;

                    // A negative pre-trigger count is clamped to 0 before the sample total is
                    // formed.
                    if (eptr.NumPreTrigTHSamples < 0)
                    {
                        eptr.NumPreTrigTHSamples = 0;
                    }

                    // The spectra count comes from the exceedance spectra setting and the OBA band
                    // width. In RT60 mode spectra are forced on and the RT60 band width is used
                    // instead.
                    int tmp1 = rec.ExcdTHSpectra;
                    int tmp2 = (int)rec.ObaBandWidth;

                    // Rt60ByToD seems to return bad data from fw (refer to RTA_HERE search)
                    if (InstrumentMode.RT60 == rec.Mode)
                    {
                        tmp1 = 1;
                        tmp2 = (int)rec.Rt60Bandwidth;
                    }

                    int NumSpectra = CalcNumSpectra(tmp1, tmp2);
                    // The total is main plus pre-trigger plus post-trigger samples; example: 100 +
                    // 20 + 30 gives 150.
                    int NumSamples = (int)(eptr.NumTHSamples + eptr.NumPreTrigTHSamples + eptr.NumPostTrigTHSamples);

                    eptr.ETHData.SetNumVals(NumSamples, NumSpectra);
                    // The RT60 sample count is set from the time history's own count, so the
                    // by-time buffers match it.
                    eptr.T2.SampleCount = eptr.ETHData.NumSamples;

                    var tmpBuf = new byte[4]; /* float buffer */

                    //
                    // Figure out how to read the samples - by Freq or SampleNumber
                    //
                    float tmpFloat;

                    // RT60 handling here is keyed on the raw stored instrument mode value 1 in
                    // MeasProperties, not on rec.Mode.
                    bool isRt60 = (1 == rec.MeasProperties.InstrumentMode.data);

                    if (isRt60)
                    {
                        // The by-time buffers are set up once per event, and the linear band
                        // values read below are written into them.
                        if (!eptr.T2.ByTimeAverageInitialized)
                        {
                            eptr.T2.InitByTimeAverage();
                        }
                    }

                    Rt60ByTime_t Rt60ByTime = eptr.T2.Rt60ByTime;

                    // Each sample is one level float and ObaSize band floats. For record versions
                    // above 1 with weather enabled, two wind floats follow: max speed, then
                    // direction.
                    for (int timeIndex = 0; timeIndex < eptr.ETHData.NumSamples; ++timeIndex)
                    {
                        // read floating point lev
                        fs.Read(tmpBuf, 0, GalneRo.nBytesFloat);
                        tmpFloat = BitConverter.ToSingle(tmpBuf, 0);
                        eptr.ETHData.ETHRecs[timeIndex].level = SlmConvert.ToDecibels(tmpFloat, false);

                        for (int octaveIndex = 0; octaveIndex < eptr.ETHData.ObaSize; ++octaveIndex)
                        {
                            fs.Read(tmpBuf, 0, GalneRo.nBytesFloat);

                            tmpFloat = BitConverter.ToSingle(tmpBuf, 0);
                            eptr.ETHData.ETHRecs[timeIndex].oba[octaveIndex] = SlmConvert.ToDecibels(tmpFloat, false);

                            // RT60 keeps the band values linear here; they are turned into
                            // decibels only after the slopes are computed below.
                            if (isRt60)
                            {
                                Rt60ByTime.freq[octaveIndex].sample[timeIndex] = tmpFloat;
                            }
                        }

                        if (eptr.ETHData.EventTHRecordVersion > 1 && rec.WeatherOption > 0)
                        {
                            fs.Read(tmpBuf, 0, GalneRo.nBytesFloat);
                            tmpFloat = BitConverter.ToSingle(tmpBuf, 0);
                            eptr.ETHData.ETHRecs[timeIndex].wind.max_speed = tmpFloat;

                            fs.Read(tmpBuf, 0, GalneRo.nBytesFloat);
                            tmpFloat = BitConverter.ToSingle(tmpBuf, 0);
                            eptr.ETHData.ETHRecs[timeIndex].wind.direction = tmpFloat;
                        }
                    } // for ( time index )

                    //
                    // Merge Rt60 data
                    //
                    if (isRt60)
                    {
                        Rt60Record_t Rec = eptr.T2.Rt60;
                        Rt60CalcLines_t RegressionLines = eptr.T2.Rt60CalcLines;

                        DataLimitsEDT_t[] Result = new DataLimitsEDT_t[GalneRo.ThirdOctaveBins];
                        Rt60Data_t[] LocalRT = new Rt60Data_t[GalneRo.ThirdOctaveBins];

                        //
                        // 1/3 octave bands step by one, full octave bands by three, both counted from an offset of 2
                        //
                        int rt60_skipfactor = rec.MeasProperties.RT60_Bandwidth.data == 2 ? 1 : 3;
                        const int rt60_offset = 2;

                        // Band indices come from the stored lowest and highest frequency values
                        // less 2, divided by the skip factor. Example: low 5 and high 14 with full
                        // octaves gives bands 1 to 4; with third octaves it gives 3 to 12.
                        int startIndex = (rec.MeasProperties.LowestFrequency.data - rt60_offset) / rt60_skipfactor;
                        int stopIndex = (rec.MeasProperties.HighestFrequency.data - rt60_offset) / rt60_skipfactor;

                        for (int bandIndex = startIndex; bandIndex <= stopIndex; bandIndex++)
                        {
                            // The limits come from the event's RT60 sample record, which
                            // ProcessBlockRaRt60Record filled.
                            Rt60DataLimits_t Limits = Rec.stSpl.stLim[bandIndex];

                            int startPos = Limits.stopPoint;

                            // A Schroeder curve is built only when both limit points are positive
                            // and below the sample count.
                            if (startPos < eptr.ETHData.NumSamples)
                            {
                                if (startPos < eptr.ETHData.NumSamples &&
                                    Limits.startPoint < eptr.ETHData.NumSamples &&
                                    startPos > 0 && Limits.startPoint > 0)
                                {
                                    // Trigger method 0 integrates backwards from the stop point.
                                    // The running sum starts from the stop value and the loop adds
                                    // it again, then continues down to index 0, each step stored
                                    // in decibels. Example: samples 4, 2, 1 with stop 2 give sums
                                    // 2, 4 and 8 at indices 2, 1 and 0.
                                    if (0 == rec.Rt60TriggerMethod)
                                    {
                                        float tmpVal = Rt60ByTime.freq[bandIndex].sample[Limits.stopPoint];

                                        for (; startPos >= 0; startPos--)
                                        {
                                            tmpVal += Rt60ByTime.freq[bandIndex].sample[startPos];
                                            RegressionLines.schroederByFreq[bandIndex].sample[startPos] = SlmConvert.ToDecibels(tmpVal, false);
                                        }
                                    }
                                    else
                                    {
                                        // Other trigger methods store the samples before the stop
                                        // point converted to decibels, without integrating.
                                        startPos = 0;

                                        while (startPos < Limits.stopPoint)
                                        {
                                            RegressionLines.schroederByFreq[bandIndex].sample[startPos] = SlmConvert.ToDecibels(Rt60ByTime.freq[bandIndex].sample[startPos], false);
                                            ++startPos;
                                        }
                                    }
                                }
                            }

                            // Slopes are computed for every band in range, whether or not a curve
                            // was built above.
                            rec.rt60_calc_slopes(RegressionLines.schroederByFreq[bandIndex].sample, Limits, ref Result[bandIndex],
                                (int)rec.Rt60TriggerMethod, ref LocalRT[bandIndex]);
                            // Regression slots hold, in order, the T20 slope, the T20 intercept,
                            // the T30 slope and the T30 intercept.
                            RegressionLines.regressionLineByFreq[bandIndex].sample[0] = LocalRT[bandIndex].slopeT20;
                            RegressionLines.regressionLineByFreq[bandIndex].sample[1] = LocalRT[bandIndex].interceptT20;
                            RegressionLines.regressionLineByFreq[bandIndex].sample[2] = LocalRT[bandIndex].slopeT30;
                            RegressionLines.regressionLineByFreq[bandIndex].sample[3] = LocalRT[bandIndex].interceptT30;

                            //
                            // Convert the Linear Power back to Decibels for when we exit this loop and before we exit
                            //
                            for (int sIdx = 0; sIdx < eptr.ETHData.NumSamples; ++sIdx)
                            {
                                Rt60ByTime.freq[bandIndex].sample[sIdx] = SlmConvert.ToDecibels(Rt60ByTime.freq[bandIndex].sample[sIdx], false);
                            }

                        } // for ( band index )
                    }

                } // if ( epr.ExcTHindex == ethOffset )
            } // for ( eIdx )
        }

        //================================================================
        // ProcessBlockOverload
        //================================================================
        public void ProcessBlockOverload(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            Overload_t over = new Overload_t();

            int structSize = Marshal.SizeOf(over);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            // Same bounded read and skip as the other single-struct blocks; only the raw struct is
            // stored.
            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            over = LDConvert.ByteArrayToStruct<Overload_t>(buf, 0);
            rec.OverLoads = over;
        }


        //================================================================
        // ProcessBlockDailyNoise
        //================================================================
        public void ProcessBlockDailyNoise(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            DailyNoise_t NDB = new DailyNoise_t();

            int structSize = Marshal.SizeOf(NDB);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            // Same bounded read and skip; the daily noise struct is stored as read.
            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            NDB = LDConvert.ByteArrayToStruct<DailyNoise_t>(buf, 0);
            rec.DailyNoise = NDB;
        }

        //================================================================
        // ProcessBlockGPS
        //================================================================
        public void ProcessBlockGPS(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            Gps_t Gps = new Gps_t();

            int structSize = Marshal.SizeOf(Gps);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            // Same bounded read and skip; the position struct is stored as read.
            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            Gps = LDConvert.ByteArrayToStruct<Gps_t>(buf, 0);
            dataRec.GPSData = Gps;
        }


        //================================================================
        // ProcessBlockSpectralLn
        //================================================================
        public void ProcessBlockSpectralLn(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // A length that is not a multiple of four is skipped whole, as in ProcessBlockLnTable.
            if (0 != bi.dataLen % 4)
            {
                fs.Seek(bi.dataLen, SeekOrigin.Current);
                return;
            }

            // Since the LnStatConfig block is supposed to be stored BEFORE the LnStatTable block
            // we should be able to assume the LnStatConfig is defined, or being correctly defaulted here
            SlmRecord rec = dataRec;
            // A default config is created when none was read; unlike in the Ln table parser, it is
            // not stored back on the record.
            LnStatConfig Ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);

            // The spectra count is 0 unless spectral Ln and band width are both positive. Band
            // width 1 gives FullOctaveBins, and any other positive value gives ThirdOctaveBins.
            // The count is also copied into the config.
            rec.NumOBA = CalcNumSpectra(rec.MeasSpectralLn, (int)rec.ObaBandWidth);
            if (rec.NumOBA != Ln.NumSpectra)
            {
                Ln.NumSpectra = rec.NumOBA;
            }

            if (rec.NumOBA > 0)
            {
                // Each spectrum's share is dataLen / NumOBA bytes. The read per spectrum is capped
                // at the table size, which is one bin larger when LnInfo carries the new
                // calculation version. So LnInfo's version, set by the Ln table parsers, decides
                // how much is read.
                int objLen5 = bi.dataLen / rec.NumOBA;  // this should be the size of the LnTable_t structure
                int tabSize = (rec.LnInfo.version == SlmConstants.NewCalcLnVersion) ? SlmConstants.NumLnStatBins + 1 : SlmConstants.NumStatBins;
                int len = Math.Min(tabSize * 4, objLen5);
                byte[] buf = new byte[len];

                int allSpectraSize = len * rec.NumOBA;
                int allSpectraSize2 = allSpectraSize;

                // The stored bin count is one less than the entries read, as in
                // ProcessBlockLnTable.
                tabSize -= 1;

                LnStatTable_t[] stats = new LnStatTable_t[rec.NumOBA];

                // Spectra are read back to back, len bytes each, with no skip between them.
                for (int spectra = 0; spectra < rec.NumOBA; ++spectra)
                {
                    fs.Read(buf, 0, len);

                    // Legacy parse here
                    LnTable_t lnTab = LDConvert.ByteArrayToStruct<LnTable_t>(buf, 0);

                    stats[spectra].lnTable = lnTab;
                    stats[spectra].version = bi.ver;
                    stats[spectra].numBins = tabSize;
                }

                rec.ObaSpectraLn = stats;

                // Any remainder of the block is skipped once, after the last spectrum.
                if (bi.dataLen > allSpectraSize2)
                {
                    fs.Seek(bi.dataLen - allSpectraSize2, SeekOrigin.Current);
                }
            }
        }


        //================================================================
        // ProcessBlockLegacySpectralLn
        //================================================================
        public void ProcessBlockLegacySpectralLn(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // Uses the same spectra count rule as ProcessBlockSpectralLn.
            rec.NumOBA = CalcNumSpectra(rec.MeasSpectralLn, (int)rec.ObaBandWidth);

            if (rec.NumOBA > 0)
            {
                // The table size depends on LnInfo's version as in ProcessBlockSpectralLn, but all
                // entries, the first included, are stored as raw integers in one row per spectrum.
                int tabSize = (rec.LnInfo.version == SlmConstants.NewCalcLnVersion) ? SlmConstants.NumLnStatBins + 1 : SlmConstants.NumStatBins;
                int lenToken = 4 * tabSize;
                int len = Math.Min(lenToken, bi.dataLen);
                byte[] buf = new byte[len];

                // The skip below uses the full table size per spectrum, even when a read was
                // capped by the block length.
                int allSpectraSize = lenToken * rec.NumOBA;
                int allSpectraSize2 = allSpectraSize;

                rec.SpectralLns = new Int32[rec.NumOBA, tabSize];

                for (int spectra = 0; spectra < rec.NumOBA; ++spectra)
                {
                    fs.Read(buf, 0, len);

                    for (int dIdx = 0; dIdx < tabSize; ++dIdx)
                    {
                        rec.SpectralLns[spectra, dIdx] = BitConverter.ToInt32(buf, dIdx * 4);
                    }
                }

                if (bi.dataLen > allSpectraSize2)
                {
                    fs.Seek(bi.dataLen - allSpectraSize2, SeekOrigin.Current);
                }
            }
        }

        //================================================================
        // ProcessBlockWeather
        //================================================================
        public void ProcessBlockWeather(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            WeatherData_t Weath = new WeatherData_t();

            int structSize = Marshal.SizeOf(Weath);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            Weath = LDConvert.ByteArrayToStruct<WeatherData_t>(buf, 0);

            // Fix issue with Direction data from FW where the fillvalue, while correct assigned in the
            // FW display code and the FW log code, as put into the db uncorrected in the FW.
            if (Weath.WindSpeedMax <= -1e+12)
            {
                // When the stored max wind speed is at or below -1e12, the average is set to that
                // same value.
                Weath.WindSpeedAvg = Weath.WindSpeedMax;
            }

            rec.Weather = Weath;
        }


        //================================================================
        // ProcessBlockCalHistory
        //================================================================
        public void ProcessBlockCalHistory(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            CalHistory2_t CalHistory = new CalHistory2_t();

            int structSize = Marshal.SizeOf(CalHistory);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // Seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            CalHistory = LDConvert.ByteArrayToStruct<CalHistory2_t>(buf, 0);
            rec.CalHistory = CalHistory;
            // Called after the struct is stored, so it works from the history just read.
            rec.InitCalHistoryData();
        }

        //================================================================
        // ProcessBlockCalCheckHistory
        //================================================================
        public void ProcessBlockCalCheckHistory(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            CalCheckHistory_t chHistory = new CalCheckHistory_t();

            int tt = Marshal.SizeOf(chHistory);
            int len = Math.Min(tt, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // Seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            chHistory = LDConvert.ByteArrayToStruct<CalCheckHistory_t>(buf, 0);

            // After the struct read and skip, the standard levels are read again from an absolute
            // position. That position is the block's data start plus CalHists CalData2_t entries,
            // right after that array. The floats read there overwrite standardLevel, and the
            // stream then returns to the position after the skip.
            var dataStart = fs.Position;
            var adjust = bi.dataStart; // Start of the Block DATA
            var elementSize = Marshal.SizeOf(new CalData2_t());
            var allElementsSize = (elementSize * SlmConstants.CalHists);

            adjust += allElementsSize;
            fs.Seek(adjust, SeekOrigin.Begin);

            //
            // Read in the Std Levels from the CalCheckHistory
            //
            {
                float tmpFloat;
                byte[] buf2 = new byte[4];

                for (int entries = 0; entries < SlmConstants.CalHists; ++entries)
                {
                    fs.Read(buf2, 0, 4);
                    tmpFloat = BitConverter.ToSingle(buf2, 0);
                    chHistory.standardLevel[entries] = tmpFloat;
                }

                // The seek back restores the block-end position the caller expects after this
                // parser.
                if (dataStart != fs.Position)
                {
                    fs.Seek(dataStart, SeekOrigin.Begin);
                }
            }
            rec.CalCheckHistory = chHistory;
        }


        //================================================================
        // ProcessBlockEnvPreampInfo
        //================================================================
        public void ProcessBlockEnvPreampInfo(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            EnvPreampInfo_t ep = new EnvPreampInfo_t();

            int structSize = Marshal.SizeOf(ep);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // Seek past extra data
            if (bi.dataLen > len)
            {
                // Same bounded read and skip; the preamp info struct is stored as read.
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            ep = LDConvert.ByteArrayToStruct<EnvPreampInfo_t>(buf, 0);
            rec.EnvPreampInfo = ep;
        }


        //================================================================
        // ProcessBlockEnvPreampData
        //================================================================
        public void ProcessBlockEnvPreampData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            EnvPreampData_t epData = new EnvPreampData_t();

            int structSize = Marshal.SizeOf(epData);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // Seek past extra data
            if (bi.dataLen > len)
            {
                // Same bounded read and skip; the preamp data struct is stored as read.
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            epData = LDConvert.ByteArrayToStruct<EnvPreampData_t>(buf, 0);
            rec.EnvPreampData = epData;
        }


        //================================================================
        // ProcessBlockRaT2
        //================================================================
        public void ProcessBlockRaT2(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            Rt60_AverageT2_t Rt60 = new Rt60_AverageT2_t();

            int structSize = Marshal.SizeOf(Rt60);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            Rt60 = LDConvert.ByteArrayToStruct<Rt60_AverageT2_t>(buf, 0);

            // Common Timing
            rec.P1.Rx.T2.TotalCount = Rt60.com.totalCount;
            // Count and position fields go straight to the averaged T2 result on the record.
            rec.P1.Rx.T2.AverageCount = Rt60.com.averageCount;
            rec.P1.Rx.T2.Positions = Rt60.com.positions;

            // The band width is inferred from the band count: ThirdOctaveBins or FullOctaveBins,
            // and any other count gives Off. SetMaxBins follows so the bin counts match the
            // inferred width.
            Rt60Bandwidth rtbw = Rt60Bandwidth.Off;
            if (GalneRo.ThirdOctaveBins == Rt60.com.numFreqBands)
            {
                rtbw = Rt60Bandwidth.ThirdOctave;
            }
            else if (GalneRo.FullOctaveBins == Rt60.com.numFreqBands)
            {
                rtbw = Rt60Bandwidth.FullOctave;
            }

            rec.P1.Rx.T2.Bandwidth = (int)rtbw;
            rec.P1.Rx.T2.SetMaxBins();

            rec.P1.Rx.T2.IncludeInAvg = Rt60.T2.includedInAvg != 0;
            rec.P1.Rx.T2.Position = Rt60.T2.position;
            rec.P1.Rx.T2.SubType = MeasureSubType.Average;

            // convert to Rt60Record_t
            Rt60Record_t rec2 = rec.P1.Rx.T2.Rt60;

            rec2.recType = MeasureSubType.Average;

            // Each measured array goes into a fixed slot of the averaged sample data, with Cu
            // filling both slots 8 and 14. ProcessBlockRaRt60Record uses the same slot layout for
            // single samples.
            Array.Copy(Rt60.T2.Leq, rec2.stAvg.stSam.data[1].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.Lmax, rec2.stAvg.stSam.data[2].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.Lbk, rec2.stAvg.stSam.data[3].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.EDT, rec2.stAvg.stSam.data[16].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.T20, rec2.stAvg.stSam.data[4].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.T30, rec2.stAvg.stSam.data[10].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.Cu, rec2.stAvg.stSam.data[8].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.Cu, rec2.stAvg.stSam.data[14].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.NL_T20, rec2.stAvg.stSam.data[7].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.NL_T30, rec2.stAvg.stSam.data[13].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.SD_T20, rec2.stAvg.stSam.data[9].sample, GalneRo.ThirdOctaveBins);
            Array.Copy(Rt60.T2.SD_T30, rec2.stAvg.stSam.data[15].sample, GalneRo.ThirdOctaveBins);
            // The decays-per-position counts are copied separately, bounded by
            // MaxDecaysPerPosition.
            Array.Copy(Rt60.decaysPerPosition, rec2.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);

            // The record is assigned back after all copies, so the changes are kept even if the
            // property hands back a copy.
            rec.P1.Rx.T2.Rt60 = rec2;
        }


        //================================================================
        // ProcessBlockRaRt60Record
        //================================================================
        public void ProcessBlockRaRt60Record(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            Exceedance_t exceed = new Exceedance_t();

            int t32 = Marshal.SizeOf(exceed);
            int len12 = Math.Min(t32, bi.dataLen);
            byte[] buf12 = new byte[len12];

            Rt60_SampleT2WithLimits_t sample = new Rt60_SampleT2WithLimits_t();

            int t33 = Marshal.SizeOf(sample);
            // Each record is an Exceedance_t followed by an Rt60_SampleT2WithLimits_t. The count
            // is the data length over their combined size; example: 1000 bytes with 100- and
            // 150-byte structs gives 4 records. Any remainder is left unread.
            int fullSize = t32 + t33;
            int len = bi.dataLen / fullSize;

            EventInfo eventInfo = null;

            for (int nDx = 0; nDx < len; ++nDx)
            {
                eventInfo = new EventInfo();

                fs.Read(buf12, 0, len12);
                exceed = LDConvert.ByteArrayToStruct<Exceedance_t>(buf12, 0);

                eventInfo.Id = nDx;
                eventInfo.THIndex = exceed.THrecord;
                eventInfo.StartTime = exceed.timestamp;
                eventInfo.Duration = exceed.duration;
                eventInfo.Leq = SlmConvert.ToDecibels(exceed.level, false);
                eventInfo.MaxSPL = SlmConvert.ToDecibels(exceed.max, false);
                eventInfo.PeakMax = SlmConvert.ToDecibels(exceed.pkmax, false);
                eventInfo.MaxSPLTime = exceed.tmax;
                eventInfo.NumTHSamples = exceed.ExTHcount;
                eventInfo.NumPreTrigTHSamples = exceed.ExTHpretrigger;
                eventInfo.NumPostTrigTHSamples = exceed.ExTHposttrigger;
                eventInfo.TrigLevel = SlmConvert.ToDecibels(exceed.triglevel, false);
                eventInfo.ObaOverLoad = Convert.ToBoolean(exceed.flag & 0x00000800);
                eventInfo.OverLoad = Convert.ToBoolean(exceed.flag & 0x00000400);
                eventInfo.THOverLoad = Convert.ToBoolean(exceed.flag);
                eventInfo.ObaTHOverLoad = Convert.ToBoolean(exceed.flag);
                eventInfo.SRNumber = exceed.NumSR;
                eventInfo.ExcTHIndex = exceed.CurrExTHlocation;

                byte[] buf13 = new byte[t33];
                fs.Read(buf13, 0, t33);
                sample = LDConvert.ByteArrayToStruct<Rt60_SampleT2WithLimits_t>(buf13, 0);

                // The band width comes from the controls block's RT60 setting, not from the sample
                // data.
                eventInfo.T2.Bandwidth = (int)rec.Rt60Bandwidth;
                eventInfo.T2.SetMaxBins();

                eventInfo.T2.IncludeInAvg = sample.T2.includedInAvg != 0;
                eventInfo.T2.Position = sample.T2.position;
                eventInfo.T2.SubType = MeasureSubType.Sample;

                Rt60Record_t r2 = eventInfo.T2.Rt60;
                r2.recType = MeasureSubType.Sample;

                // Same slot layout as the averaged result in ProcessBlockRaT2, filling the sample
                // record instead.
                Array.Copy(sample.T2.Leq, r2.stSpl.stSam.data[1].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.Lmax, r2.stSpl.stSam.data[2].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.Lbk, r2.stSpl.stSam.data[3].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.EDT, r2.stSpl.stSam.data[16].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.T20, r2.stSpl.stSam.data[4].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.T30, r2.stSpl.stSam.data[10].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.Cu, r2.stSpl.stSam.data[8].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.Cu, r2.stSpl.stSam.data[14].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.NL_T20, r2.stSpl.stSam.data[7].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.NL_T30, r2.stSpl.stSam.data[13].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.SD_T20, r2.stSpl.stSam.data[9].sample, GalneRo.ThirdOctaveBins);
                Array.Copy(sample.T2.SD_T30, r2.stSpl.stSam.data[15].sample, GalneRo.ThirdOctaveBins);

                // Limits are copied for all ThirdOctaveBins bands. ProcessBlockEventTimeHistory
                // reads these limits later to build the Schroeder curves.
                for (int fDx = 0; fDx < GalneRo.ThirdOctaveBins; ++fDx)
                {
                    r2.stSpl.stLim[fDx].startPoint = sample.idxPts[fDx].startPoint;
                    r2.stSpl.stLim[fDx].twentydBPoint = sample.idxPts[fDx].twentydBPoint;
                    r2.stSpl.stLim[fDx].thirtydBPoint = sample.idxPts[fDx].thirtydBPoint;
                    r2.stSpl.stLim[fDx].stopPoint = sample.idxPts[fDx].stopPoint;
                }

                eventInfo.T2.Rt60 = r2;
                // These events join the same list as the event record block's, so they are also
                // matched by event time-history blocks.
                rec.Events.Add(eventInfo);
            }
        }


        //================================================================
        // ProcessBlockRaAbtsLevel
        //================================================================
        public void ProcessBlockRaAbtsLevel(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            ByTimeSpectraLevel_t abtsRec = new ByTimeSpectraLevel_t();

            int structSize = Marshal.SizeOf(abtsRec);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            abtsRec = LDConvert.ByteArrayToStruct<ByTimeSpectraLevel_t>(buf, 0);

            // Common Timing
            Rt60Bandwidth rtbw = Rt60Bandwidth.Off;
            if (GalneRo.ThirdOctaveBins == abtsRec.numFreqBands)
            {
                rtbw = Rt60Bandwidth.ThirdOctave;
            }
            else if (GalneRo.FullOctaveBins == abtsRec.numFreqBands)
            {
                rtbw = Rt60Bandwidth.FullOctave;
            }

            // The band width is again inferred from the band count, with Off for any count that
            // matches neither band table.
            rec.P1.Rx.T2.Bandwidth = (int)rtbw;
            rec.P1.Rx.T2.SetMaxBins();

            rec.P1.Rx.T2.SampleCount = abtsRec.sampleCount;
            // The sample count must be set before InitByTimeAverage. When the initialisation does
            // not report success, nothing further is copied.
            rec.P1.Rx.T2.InitByTimeAverage();

            if (rec.P1.Rx.T2.ByTimeAverageInitialized)
            {
                Rt60ByTime_t Rt60ByTime = rec.P1.Rx.T2.Rt60ByTime;
                Rt60CalcLines_t RegressionLines = rec.P1.Rx.T2.Rt60CalcLines;
                DataLimitsEDT_t[] Result = new DataLimitsEDT_t[GalneRo.ThirdOctaveBins];
                Rt60Data_t[] LocalRT = new Rt60Data_t[rec.P1.Rx.T2.MaxBins];

                for (int nDx = 0; nDx < rec.P1.Rx.T2.MaxBins; ++nDx)
                {
                    float peakVal = -10;
                    int sDx;

                    // Samples are copied up to the block's sample count, and never more than
                    // NumRt60TimeSamples.
                    for (sDx = 0; sDx < abtsRec.sampleCount && sDx < SlmConstants.NumRt60TimeSamples; ++sDx)
                    {
                        float tmpVal = abtsRec.freq[nDx].sample[sDx];
                        Rt60ByTime.freq[nDx].sample[sDx] = tmpVal;

                        if (tmpVal > peakVal)
                        {
                            peakVal = tmpVal;
                            continue;
                        }
                    }

                    // Copy over limits for this band
                    rec.P1.Rx.T2.Rt60ByTime.stLim[nDx].startPoint = abtsRec.idxPts[nDx].startPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[nDx].twentydBPoint = abtsRec.idxPts[nDx].twentydBPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[nDx].thirtydBPoint = abtsRec.idxPts[nDx].thirtydBPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[nDx].stopPoint = abtsRec.idxPts[nDx].stopPoint;

                    int sDx2 = rec.P1.Rx.T2.Rt60ByTime.stLim[nDx].stopPoint;
                    // A Schroeder curve is built only for a stop point from 1 to sampleCount - 1.
                    // It uses the same two methods as the event time-history RT60 path.
                    if ((sDx2 > 0) && (sDx2 < abtsRec.sampleCount))
                    {
                        int sDx3 = sDx2;

                        if (0 == rec.Rt60TriggerMethod)
                        {
                            float tmpVal = Rt60ByTime.freq[nDx].sample[sDx2];

                            for (; sDx3 >= 0 && sDx3 <= sDx2; sDx3--)
                            {
                                tmpVal += Rt60ByTime.freq[nDx].sample[sDx3];
                                RegressionLines.schroederByFreq[nDx].sample[sDx3] = SlmConvert.ToDecibels(tmpVal, false);
                            }
                        }
                        else
                        {
                            sDx3 = 0;

                            for (; sDx3 < sDx2; ++sDx3)
                            {
                                RegressionLines.schroederByFreq[nDx].sample[sDx3] = SlmConvert.ToDecibels(Rt60ByTime.freq[nDx].sample[sDx3], false);
                            }
                        }
                    }

                    // Slopes are computed for each band, with or without a curve; the four
                    // regression slots follow the same order as in the event path.
                    rec.rt60_calc_slopes(RegressionLines.schroederByFreq[nDx].sample, rec.P1.Rx.T2.Rt60ByTime.stLim[nDx], ref Result[nDx],
                        (int)rec.Rt60TriggerMethod, ref LocalRT[nDx]);
                    RegressionLines.regressionLineByFreq[nDx].sample[0] = LocalRT[nDx].slopeT20;
                    RegressionLines.regressionLineByFreq[nDx].sample[1] = LocalRT[nDx].interceptT20;
                    RegressionLines.regressionLineByFreq[nDx].sample[2] = LocalRT[nDx].slopeT30;
                    RegressionLines.regressionLineByFreq[nDx].sample[3] = LocalRT[nDx].interceptT30;
                }
            }
        }


        //================================================================
        // ProcessBlockFftOverallSpectraData
        //================================================================
        public void ProcessBlockFftOverallSpectraData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            FftRecord_t fftData = new FftRecord_t();

            // The block holds an FftInfo_t header, then arrSize average floats and arrSize maximum
            // floats. The header is stored on FftOverall before the arrays are set up.
            int structSize = Marshal.SizeOf(fftData.stInfo);
            int len = Math.Min(structSize, bi.dataLen);
            int bufSize = len;
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);
            fftData.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(buf, 0);
            rec.FftOverall.Fft = fftData;

            uint arraySize = fftData.stInfo.arrSize;

            // The arrays are read only when both fit in what is left of the block, tested in long
            // so it cannot overflow. Example: arrSize 400 needs 3200 bytes after the header.
            // Otherwise only the header is kept and the rest is skipped.
            if (arraySize > 0 && (long)arraySize * 2 * GalneRo.nBytesFloat <= (long)bi.dataLen - len)
            {
                rec.FftOverall.InitLevelArrays(arraySize);

                // fftData is fetched again after InitLevelArrays so that it holds the newly set-up
                // arrays. Writing their elements fills the arrays on FftOverall.
                fftData = rec.FftOverall.Fft;

                {
                    int avgSize = (int)(GalneRo.nBytesFloat * arraySize);
                    int maxSize = (int)(GalneRo.nBytesFloat * arraySize);
                    byte[] tmpBuf = new byte[avgSize];

                    // Read in the avg and max arrays
                    fs.Read(tmpBuf, 0, avgSize);
                    // bufSize counts every byte consumed so far, so the final skip ends at the
                    // block's end.
                    bufSize += avgSize;

                    for (int nDx = 0; nDx < arraySize; ++nDx)
                    {
                        fftData.stLevels.levelAvg[nDx] = BitConverter.ToSingle(tmpBuf, nDx * GalneRo.nBytesFloat);
                    }

                    fs.Read(tmpBuf, 0, maxSize);
                    bufSize += maxSize;

                    for (int nDx = 0; nDx < arraySize; ++nDx)
                    {
                        fftData.stLevels.levelMax[nDx] = BitConverter.ToSingle(tmpBuf, nDx * GalneRo.nBytesFloat);
                    }
                }
            }

            if (bi.dataLen > bufSize)
            {
                fs.Seek(bi.dataLen - (bufSize), SeekOrigin.Current);
            }

            // Span, lines and window come from the controls block, not from the FFT header.
            rec.FftOverall.FrequencySpan = rec.FftFreqSpan;
            rec.FftOverall.NumLines = rec.FftLines;
            rec.FftOverall.Window = rec.FftWindow;
        }


        //================================================================
        // ProcessBlockFftOverallTriggerData
        //================================================================
        public void ProcessBlockFftOverallTriggerData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            FftTriggerInfo_t trig = new FftTriggerInfo_t();

            int structSize = Marshal.SizeOf(trig);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // The trigger struct is stored on the overall FFT as read.
            trig = LDConvert.ByteArrayToStruct<FftTriggerInfo_t>(buf, 0);
            rec.FftOverall.TriggerInfo = trig;
        }

        //================================================================
        // ProcessBlockFftMeasurementHistoryData
        //================================================================
        public bool ProcessBlockFftMeasurementHistoryData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Returns false only when this block was refused at the 500-entry cap, which lets the
            // caller tell refused blocks from stored ones.
            bool retVal = true;
            SlmRecord rec = dataRec;

            //
            // Here we get the record from the FFT db block
            //
            FftRecord_t fftData = new FftRecord_t();

            int structSize = Marshal.SizeOf(fftData.stInfo);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];
            fs.Read(buf, 0, len);

            fftData.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(buf, 0);
            MeasureFft p = new MeasureFft
            {
                Fft = fftData
            };
            uint arraySize = fftData.stInfo.arrSize;
            int bufSize = len;

            //
            // If there are more recs
            //
            if (arraySize > 0 && (long)arraySize * 2 * GalneRo.nBytesFloat <= (long)bi.dataLen - len)
            {
                p.InitLevelArrays(arraySize);

                fftData = p.Fft;

                int avgSize = (int)(GalneRo.nBytesFloat * arraySize);
                int maxSize = (int)(GalneRo.nBytesFloat * arraySize);
                byte[] tmpBuf = new byte[avgSize];

                //
                // Read in the avg and max arrays
                //
                fs.Read(tmpBuf, 0, avgSize);
                bufSize += avgSize;

                // In a 32-bit process with the limit on and 500 or more entries, the floats are
                // still read from the stream to keep it aligned, but they are not decoded.
                if (System.Environment.Is64BitProcess || rec.FftHistory.Count < 500 || false == _limitFor32Bit)
                {
                    for (int nDx = 0; nDx < arraySize; ++nDx)
                    {
                        fftData.stLevels.levelAvg[nDx] = BitConverter.ToSingle(tmpBuf, nDx * GalneRo.nBytesFloat);
                    }
                }

                fs.Read(tmpBuf, 0, maxSize);
                bufSize += maxSize;

                if (System.Environment.Is64BitProcess || rec.FftHistory.Count < 500 || false == _limitFor32Bit)
                {
                    for (int nDx = 0; nDx < arraySize; ++nDx)
                    {
                        fftData.stLevels.levelMax[nDx] = BitConverter.ToSingle(tmpBuf, nDx * GalneRo.nBytesFloat);
                    }
                }
            }

            if (bi.dataLen > bufSize)
            {
                fs.Seek(bi.dataLen - (bufSize), SeekOrigin.Current);
            }

            // Span and lines come from the controls block, as for the overall FFT.
            p.FrequencySpan = rec.FftFreqSpan;
            p.NumLines = rec.FftLines;

            //
            // Protect against infinite FftHistory generation
            //
            if (System.Environment.Is64BitProcess || rec.FftHistory.Count < 500 || false == _limitFor32Bit)
            {
                // An accepted entry resets the refused count. At exactly 500 entries the block is
                // counted and false is returned. Above 500, which needs entries added while no
                // limit applied, nothing is added or counted and true is returned.
                _excessFftHistories = 0;
                rec.FftHistory.Add(p);
            }
            else if (rec.FftHistory.Count == 500)
            {
                ++_excessFftHistories;
                retVal = false;     // don't dec rec count
            }

            return retVal;
        }


        //================================================================
        // ProcessBlockSystemMetricsData
        //================================================================
        public void ProcessBlockSystemMetricsData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            SystemMetrics_t metrics = new SystemMetrics_t();

            int structSize = Marshal.SizeOf(metrics);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            // Same bounded read and skip; the metrics struct is stored as read.
            metrics = LDConvert.ByteArrayToStruct<SystemMetrics_t>(buf, 0);
            rec.SystemMetrics = metrics;
        }

        //================================================================
        // ProcessBlockEventTriggers
        //================================================================
        public void ProcessBlockEventTriggers(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            EventTriggerConfig_t config = new EventTriggerConfig_t();

            // An empty block, or one shorter than its record count, is skipped whole before any
            // division.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            int structSize = Marshal.SizeOf(config);
            // Each record occupies dataLen / numRecords bytes; up to the struct size is read and
            // the rest skipped. Example: 10 records in 640 bytes with a 48-byte struct skip 16
            // bytes after each.
            int len = bi.dataLen / bi.numRecords;
            int len60 = Math.Min(structSize, len);
            byte[] buf = new byte[len60];

            for (int nDx = 0; nDx < bi.numRecords; ++nDx)
            {
                fs.Read(buf, 0, len60);
                config = LDConvert.ByteArrayToStruct<EventTriggerConfig_t>(buf, 0);
                // Triggers are appended in file order, added to any already on the record.
                rec.EventTriggers.Add(config);

                if (len > len60)
                {
                    fs.Seek(len - len60, SeekOrigin.Current);
                }
            }
        }

        //================================================================
        // ProcessBlockPTBInfo
        //================================================================
        public void ProcessBlockPTBInfo(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            PTBInfo_t info = new PTBInfo_t();

            int structSize = Marshal.SizeOf(info);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            // Same bounded read and skip; the struct is stored as read.
            info = LDConvert.ByteArrayToStruct<PTBInfo_t>(buf, 0);
            rec.PTBInfo = info;
        }


        //================================================================
        // ProcessLnConfig (LnStatConfig)
        //================================================================
        public void ProcessBlockLnConfig(FileStream fs, SlmRecord rec, BlockInfo bi)
        {
            LnStatConfig_t config = new LnStatConfig_t();

            int structSize = Marshal.SizeOf(config);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            config = LDConvert.ByteArrayToStruct<LnStatConfig_t>(buf, 0);
            // Replaces any config on the record. The Ln table parsers read this config and fall
            // back to defaults when this block has not been parsed first.
            rec.LnStatConfig = new LnStatConfig(config);
        }


        //================================================================
        // ProcessBlockRoomsOba
        //================================================================
        public void ProcessBlockRoomsOba(FileStream fs, SlmRecord rec, BlockInfo bi, bool createUnitTestData = false)
        {
            RA_OBA_RESULT rcOba = new RA_OBA_RESULT();

            int structSize = Marshal.SizeOf(rcOba);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            rcOba = LDConvert.ByteArrayToStruct<RA_OBA_RESULT>(buf, 0);
            // A new room object replaces the old one. NC and RC results from earlier NC or RC
            // blocks are carried over, so those results are kept whichever order the three room
            // blocks arrive in.
            RoomAcoustics temp = new RoomAcoustics(rcOba);

            // Capture the NC/RC and copy it into the subsequent structure
            temp.Nc = rec.Rooms?.Nc ?? new NoiseCriteria();
            temp.Rc = rec.Rooms?.Rc ?? new RoomCriteria();

            rec.Rooms = temp;

            // For UnitTest Data
            if (createUnitTestData)
            {
                // When asked, the block header and the decoded struct are written as raw bytes to
                // a file in a subfolder of the temporary folder. The file name is built from the
                // firmware and block version, and an existing file of that name is replaced.
                byte[] blockBuf = LDConvert.StructToByteArray(bi, 0);
                byte[] roomBuf = LDConvert.StructToByteArray(rcOba, 0);

                string fileName = $"RoomsOba_{rec.FwVersion}_{bi.ver}.data";

                string fullFileName = Path.Combine(Path.GetTempPath(), $"M831cTestData"); // not on root of C:\

                Directory.CreateDirectory(fullFileName);

                fullFileName = Path.Combine(fullFileName, fileName);
                FileInfo fi = new FileInfo(fullFileName);
                using (BinaryWriter wr = new BinaryWriter(fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                {
                    wr.Write(blockBuf);
                    wr.Write(roomBuf);
                    wr.Flush();
                }
            }
        }


        //================================================================
        // ProcessBlockRoomsNc
        //================================================================
        public void ProcessBlockRoomsNc(FileStream fs, SlmRecord rec, BlockInfo bi, bool createUnitTestData = false)
        {
            RA_NC_RESULT rcNc = new RA_NC_RESULT();

            int structSize = Marshal.SizeOf(rcNc);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            rcNc = LDConvert.ByteArrayToStruct<RA_NC_RESULT>(buf, 0);
            // The existing room object is updated, or a new one created, so an earlier OBA or RC
            // result stays in place.
            IRoomAcoustics ra = rec.Rooms ?? new RoomAcoustics();

            ra.Nc = new NoiseCriteria(rcNc);
            rec.Rooms = ra;

            // For UnitTest Data
            if (createUnitTestData)
            {
                byte[] blockBuf = LDConvert.StructToByteArray(bi, 0);
                byte[] roomBuf = LDConvert.StructToByteArray(rcNc, 0);

                string fileName = $"RoomsNc_{rec.FwVersion}_{bi.ver}.data";
                string fullFileName = Path.Combine(Path.GetTempPath(), $"M831cTestData"); // not on root of C:\

                Directory.CreateDirectory(fullFileName);

                fullFileName = Path.Combine(fullFileName, fileName);
                FileInfo fi = new FileInfo(fullFileName);
                using (BinaryWriter wr = new BinaryWriter(fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                {
                    wr.Write(blockBuf);
                    wr.Write(roomBuf);
                    wr.Flush();
                }
            }
        }


        //================================================================
        // ProcessBlockRoomsRc
        //================================================================
        public void ProcessBlockRoomsRc(FileStream fs, SlmRecord rec, BlockInfo bi, bool createUnitTestData = false)
        {
            RA_RC_RESULT rcRc = new RA_RC_RESULT();

            int structSize = Marshal.SizeOf(rcRc);
            int len = Math.Min(structSize, bi.dataLen);
            byte[] buf = new byte[len];

            fs.Read(buf, 0, len);

            // seek past extra data
            if (bi.dataLen > len)
            {
                fs.Seek(bi.dataLen - len, SeekOrigin.Current);
            }

            rcRc = LDConvert.ByteArrayToStruct<RA_RC_RESULT>(buf, 0);
            // Same pattern as the NC block: only the RC part of the room object changes.
            IRoomAcoustics ra = rec.Rooms ?? new RoomAcoustics();

            ra.Rc = new RoomCriteria(rcRc);
            rec.Rooms = ra;

            // For UnitTest Data
            if (createUnitTestData)
            {
                byte[] blockBuf = LDConvert.StructToByteArray(bi, 0);
                byte[] roomBuf = LDConvert.StructToByteArray(rcRc, 0);

                string fileName = $"RoomsRc_{rec.FwVersion}_{bi.ver}.data";
                string fullFileName = Path.Combine(Path.GetTempPath(), $"M831cTestData"); // not on root of C:\

                Directory.CreateDirectory(fullFileName);

                fullFileName = Path.Combine(fullFileName, fileName);
                FileInfo fi = new FileInfo(fullFileName);
                using (BinaryWriter wr = new BinaryWriter(fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                {
                    wr.Write(blockBuf);
                    wr.Write(roomBuf);
                    wr.Flush();
                }
            }
        }


        //================================================================
        // Parse a metaBlock treating it as json
        //================================================================
        public void ProcessMetaBlock(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord metaData = dataRec;

            // Reads the whole block as one string, bounded by what is left in the stream and never
            // negative.
            int metaLen = (int)Math.Min(Math.Max(bi.dataLen, 0), Math.Max(fs.Length - fs.Position, 0));
            byte[] buf = new byte[metaLen];
            fs.Read(buf, 0, metaLen);

            string json = LDConvert.ByteArrayToString(buf);

            try
            {
                // Each tag fills its own part of MetaRec; other tags are read and then ignored.
                switch (bi.type)
                {
                    case BlockTag.GeneralInfo:
                        metaData.MetaRec.GeneralBlock = Newtonsoft.Json.JsonConvert.DeserializeObject<GeneralMetaBlock>(json);

                        // Assign these for "backward compatibility" with UI
                        metaData.User = metaData.MetaRec.GeneralBlock.GeneralInfo.User;
                        metaData.Location = metaData.MetaRec.GeneralBlock.GeneralInfo.Location;
                        metaData.JobDescription = metaData.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                        // The note from the file goes in front of any note already on the record,
                        // and the result is trimmed.
                        metaData.GenInfoNote = (metaData.MetaRec.GeneralBlock.GeneralInfo.Note + metaData.GenInfoNote).Trim();
                        break;
                    case BlockTag.EditBands:
                        EditBandMetaBlock tmp = Newtonsoft.Json.JsonConvert.DeserializeObject<EditBandMetaBlock>(json);
                        // Edit bands are renumbered and, for older manifests, their ends adjusted.
                        // This reads ManifestBlock, so the manifest must already be on the record.
                        metaData.MetaRec.EditBandBlock = FixKeysAndIDs(tmp, metaData.MetaRec.ManifestBlock);
                        break;
                    case BlockTag.Comments:
                        metaData.MetaRec.MarkersBlock = Newtonsoft.Json.JsonConvert.DeserializeObject<CommentMetaBlock>(json);
                        break;
                    case BlockTag.Rt60Decay:
                        metaData.MetaRec.Rt60DecayBlock = Newtonsoft.Json.JsonConvert.DeserializeObject<Rt60DecayMetaBlock>(json);
                        break;
                    case BlockTag.ChartInfo:
                        metaData.MetaRec.ChartBlock = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartMetaBlock>(json);
                        break;
                    case BlockTag.SoundRecords:
                        metaData.MetaRec.SoundRecordBlock = Newtonsoft.Json.JsonConvert.DeserializeObject<SoundRecordMetaBlock>(json);
                        break;
                    case BlockTag.Manifest:
                        fs.Position = fs.Length; //End parsing the stream, no need to read again.
                        break;
                }
            }
            catch (Exception exc)
            {
                // On any failure the affected part is replaced by an empty object, so it is never
                // left null by this block. Rt60 decay has no case here and keeps its previous
                // value.
                exc.ToFullExceptionString();

                //for now, some will be created as empty objects to ensure that we don't loose data at this point
                // later, we may or may not recover a partial json equivalent. We don't know yet what error would have caused the json to get corrupted
                switch (bi.type)
                {
                    case BlockTag.GeneralInfo:
                        metaData.MetaRec.GeneralBlock = new GeneralMetaBlock();

                        // Assign these for "backward compatibility" with UI
                        metaData.User = metaData.MetaRec.GeneralBlock.GeneralInfo.User;
                        metaData.Location = metaData.MetaRec.GeneralBlock.GeneralInfo.Location;
                        metaData.JobDescription = metaData.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                        metaData.GenInfoNote = (metaData.MetaRec.GeneralBlock.GeneralInfo.Note + metaData.GenInfoNote).Trim();
                        break;
                    case BlockTag.EditBands:
                        metaData.MetaRec.EditBandBlock = new EditBandMetaBlock();
                        break;
                    case BlockTag.Comments:
                        metaData.MetaRec.MarkersBlock = new CommentMetaBlock();
                        break;
                    case BlockTag.ChartInfo:
                        metaData.MetaRec.ChartBlock = new ChartMetaBlock();
                        break;
                    case BlockTag.SoundRecords:
                        metaData.MetaRec.SoundRecordBlock = new SoundRecordMetaBlock();
                        break;
                    case BlockTag.Manifest:
                        fs.Position = fs.Length; //End parsing the stream, no need to read again.
                        break;
                }
            }
        }


        //================================================================
        // Add Manifest MetaBlock
        //================================================================
        public void AddManifestMetaBlock(Stream fs, SlmRecord dataRec, BlockInfo bi, bool unique = true)
        {
            SlmRecord metaData = dataRec;

            MetaBlockInfo m = null;

            // With unique set, every entry already listed for this tag is removed, one per pass
            // until none is found, so the list ends with exactly one entry for the tag.
            if (unique)
            {
                // Will be remove if we create a dedicated file.
                var metaList = metaData.MetaRec.ManifestBlock.BlockList;
                do
                {
                    m = metaList.FirstOrDefault(x => x.BlockTag == bi.type);
                    if (m != null)
                        metaList.Remove(m);
                }
                while (m != null);
            }

            // The entry records the whole block's start and length, header included, not just its
            // data.
            m = new MetaBlockInfo
            {
                BlockTag = bi.type,
                Offset = bi.start,
                Length = bi.len
            };

            metaData.MetaRec.ManifestBlock.BlockList.Add(m);
        }


        //================================================================
        // CorrectControlsForModel
        //================================================================
        private void CorrectControlsForModel(SlmRecord dataRec, ref MeasControls_t controls)
        {
            SlmRecord record = dataRec;
            // For the listed model strings the spectral Ln mode is forced to 0; every other model
            // keeps the stored value.
            if (record.Model == "LxT1" || record.Model == "LxT2" ||
                record.Model == "LxT SE" ||   // possibly old versions of fw incorrectly sending this string.
                record.Model == LDConvert.GetModelFromMeterType(MeterType.LxT) ||
                record.Model == LDConvert.GetModelFromMeterType(MeterType.LxTse))
            {
                controls.SpectralLnMode.data = 0; 
            }
        }


        //================================================================
        // CorrectSystemSettingsForVersionNumber
        //================================================================
        private void CorrectSystemSettingsForVersionNumber(SlmRecord dataRec, ref SystemSettings_t settings)
        {
            //
            // this only works for those old legacy that have the older values (131072...)
            //
            if (dataRec.FwVersion.VersionGreaterOrEqualTo("4.9.5"))
            {
                // Firmware 4.9.5 and later is taken as stored.
                return;
            }

            // Only firmware from 4.6 up to before 4.9.5 is corrected; older firmware is also left
            // unchanged.
            if (dataRec.FwVersion.VersionGreaterOrEqualTo("4.6"))
            {
                // This will work for older firmware where the XducerUnits values do not
                // and did not match the updated values in moe files >= 4.0.3 and <= 4.9.4
                XducerUnitsList corrected = (XducerUnitsList)settings.XducerUnits.data;
                corrected = CorrectXducerUnits(corrected);
                settings.XducerUnits.data = (int)corrected;
            }
        }


        //================================================================
        // CorrectUserPreferencesForVersionNumber
        //================================================================
        private void CorrectUserPreferencesForVersionNumber(SlmRecord dataRec, ref UserPreferences_t preferences)
        {
            //
            // this only works for those old legacy that have the older values (131072...)
            //
            if (dataRec.FwVersion.VersionGreaterOrEqualTo("4.9.5"))
            {
                return;
            }

            if (dataRec.FwVersion.VersionGreaterOrEqualTo("4.6"))
            {
                // This will work for older firmware where the XducerUnits values do not
                // and did not match the updated values in moe files >= 4.0.3 and <= 4.9.4
                XducerUnitsList corrected = (XducerUnitsList)preferences.FftUserXducerUnits.data;
                corrected = CorrectXducerUnits(corrected);
                preferences.FftUserXducerUnits.data = (int)corrected;
            }
        }


        //================================================================
        // CorrectXducerUnits
        //================================================================
        private static XducerUnitsList CorrectXducerUnits(XducerUnitsList corrected)
        {
            // Maps seven listed stored values to their current enum members. Any other value comes
            // back unchanged.
            switch ((int)corrected)
            {
                case 131072:
                    corrected = XducerUnitsList.Velocity_ft_s;
                    break;
                case 131073:
                    corrected = XducerUnitsList.Velocity_in_s;
                    break;
                case 131074:
                    corrected = XducerUnitsList.Velocity_m_s;
                    break;
                case 131075:
                    corrected = XducerUnitsList.Velocity_cm_s;
                    break;
                case 131076:
                    corrected = XducerUnitsList.Velocity_mm_s;
                    break;
                case 196609:
                    corrected = XducerUnitsList.Displacement_in;
                    break;
                case 196610:
                    corrected = XducerUnitsList.Displacement_mm;
                    break;
            }
            return corrected;
        }


        //================================================================
        // ExpandSimple
        //================================================================
        private void ExpandSimple(SlmRecord dataRec, ref slm2 allData, SlmLevels_t lev, Level_t[] lev11, Level_t[] lev13)
        {
            SlmRecord rec = dataRec;

            // The band arrays are allocated when missing, so a default slm2 can be filled.
            if (allData.octave == null)
            {
                allData.octave = new Detector_t[GalneRo.FullOctaveBins];
            }

            if (allData.third == null)
            {
                allData.third = new Detector_t[GalneRo.ThirdOctaveBins];
            }

            // Flags and timing come straight from the simple levels.
            allData.flags = lev.flags;

            allData.runtime = lev.runtime;
            allData.pausetime = lev.pausetime;
            allData.count = lev.count;
            allData.starttime = lev.starttime;
            allData.endtime = lev.endtime;

            // The single peak set goes only into the weighting chosen for peak, A by default; the
            // other weightings keep default peak values.
            switch (rec.PeakWeighting)
            {
                case PeakWeightId.A:
                    allData.a.peak = lev.MHpeak;
                    break;
                case PeakWeightId.C:
                    allData.c.peak = lev.MHpeak;
                    break;
                case PeakWeightId.Z:
                    allData.z.peak = lev.MHpeak;
                    break;
                default:
                    allData.a.peak = lev.MHpeak;
                    break;
            }

            DetectorTs_t Dets = new DetectorTs_t();

            // The single level set likewise goes only into the RMS weighting. It is copied out,
            // filled by ExtractDetectorTs and assigned back.
            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    Dets = allData.a;
                    ExtractDetectorTs(dataRec, lev, ref Dets);
                    allData.a = Dets;
                    break;
                case RmsWeightId.C:
                    Dets = allData.c;
                    ExtractDetectorTs(dataRec, lev, ref Dets);
                    allData.c = Dets;
                    break;
                case RmsWeightId.Z:
                    Dets = allData.z;
                    ExtractDetectorTs(dataRec, lev, ref Dets);
                    allData.z = Dets;
                    break;
                default:
                    Dets = allData.a;
                    ExtractDetectorTs(dataRec, lev, ref Dets);
                    allData.a = Dets;
                    break;
            }

            Detector_t Det = new Detector_t();
            Level_t Level = new Level_t();

            // Band levels fill the octave or third-octave arrays only for active band widths;
            // inactive widths keep the entries already there.
            if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
            {
                for (int iDx = 0; iDx < GalneRo.FullOctaveBins; ++iDx)
                {
                    Level = lev11[iDx];
                    Det = allData.octave[iDx];

                    ExtractDetector(dataRec, Level, ref Det);
                    allData.octave[iDx] = Det;
                }
            }

            if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
            {
                for (int iDx = 0; iDx < GalneRo.ThirdOctaveBins; ++iDx)
                {
                    Level = lev13[iDx];
                    Det = allData.third[iDx];

                    ExtractDetector(dataRec, Level, ref Det);
                    allData.third[iDx] = Det;
                }
            }
        }


        //================================================================
        // ExtractDetectorTs
        //================================================================
        private void ExtractDetectorTs(SlmRecord dataRec, SlmLevels_t lev, ref DetectorTs_t Dets)
        {
            SlmRecord rec = dataRec;

            // With linear integration the whole level set becomes the linear entry, and the chosen
            // detector gets only max, min and their times. Otherwise the whole set becomes the
            // chosen detector, fast by default. ProcessBlockIntervals then reads Leq from the
            // linear or detector level to match.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        Dets.impulse.max = lev.MHslm.max;
                        Dets.impulse.min = lev.MHslm.min;
                        Dets.impulse.tmax = lev.MHslm.tmax;
                        Dets.impulse.tmin = lev.MHslm.tmin;
                        break;
                    case DetectorId.Fast:
                        Dets.fast.max = lev.MHslm.max;
                        Dets.fast.min = lev.MHslm.min;
                        Dets.fast.tmax = lev.MHslm.tmax;
                        Dets.fast.tmin = lev.MHslm.tmin;
                        break;
                    case DetectorId.Slow:
                        Dets.slow.max = lev.MHslm.max;
                        Dets.slow.min = lev.MHslm.min;
                        Dets.slow.tmax = lev.MHslm.tmax;
                        Dets.slow.tmin = lev.MHslm.tmin;
                        break;
                    default:
                        Dets.fast.max = lev.MHslm.max;
                        Dets.fast.min = lev.MHslm.min;
                        Dets.fast.tmax = lev.MHslm.tmax;
                        Dets.fast.tmin = lev.MHslm.tmin;
                        break;
                }

                Dets.linear = lev.MHslm;
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        Dets.impulse = lev.MHslm;
                        break;
                    case DetectorId.Fast:
                        Dets.fast = lev.MHslm;
                        break;
                    case DetectorId.Slow:
                        Dets.slow = lev.MHslm;
                        break;
                    default:
                        Dets.fast = lev.MHslm;
                        break;
                }
            }
        }


        //================================================================
        // ExtractDetector
        //================================================================
        private void ExtractDetector(SlmRecord dataRec, Level_t lev, ref Detector_t Det)
        {
            SlmRecord rec = dataRec;

            // Same split as ExtractDetectorTs for a single band, without times.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        Det.impulse.max = lev.max;
                        Det.impulse.min = lev.min;
                        break;
                    case DetectorId.Fast:
                        Det.fast.max = lev.max;
                        Det.fast.min = lev.min;
                        break;
                    case DetectorId.Slow:
                        Det.slow.max = lev.max;
                        Det.slow.min = lev.min;
                        break;
                    default:
                        Det.fast.max = lev.max;
                        Det.fast.min = lev.min;
                        break;
                }

                Det.linear = lev;
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        Det.impulse = lev;
                        break;
                    case DetectorId.Fast:
                        Det.fast = lev;
                        break;
                    case DetectorId.Slow:
                        Det.slow = lev;
                        break;
                    default:
                        Det.fast = lev;
                        break;
                }
            }
        }


        /// <summary>
        /// Writes the min, overall and max decibel values of one band into slot nDx. Min and max
        /// always come from the chosen detector, fast by default. The overall value comes from the
        /// linear level when integration is linear.
        /// </summary>
        private void LoadSpectraData(ref SpectraInfo_t Spectra, DetectorId detector, int nDx, Detector_t Det, IntegrationMethod integration)
        {
            Level_t Detect;

            switch (detector)
            {
                case DetectorId.Impulse:
                    Detect = Det.impulse;
                    break;
                case DetectorId.Fast:
                    Detect = Det.fast;
                    break;
                case DetectorId.Slow:
                    Detect = Det.slow;
                    break;
                default:
                    Detect = Det.fast;
                    break;
            }

            Level_t Level;

            if (integration == IntegrationMethod.Linear)
            {
                Level = Det.linear;
            }
            else
            {
                Level = Detect;
            }

            Spectra.minSpectra[nDx] = SlmConvert.ToDecibels(Detect.min, true);
            Spectra.overallSpectra[nDx] = SlmConvert.ToDecibels(Level.level, true);
            Spectra.maxSpectra[nDx] = SlmConvert.ToDecibels(Detect.max, true);
        }


        //================================================================
        // CalcNumSpectra
        //================================================================
        private int CalcNumSpectra(int spectra, int bandwidth)
        {
            int numSpectra = 0;

            // Example: spectra 1 with band width 1 gives FullOctaveBins, band width 2 or 3 gives
            // ThirdOctaveBins, and either argument at 0 or below gives 0.
            if ((spectra > 0) && (bandwidth > 0))
            {
                numSpectra = bandwidth == 1 ? GalneRo.FullOctaveBins : GalneRo.ThirdOctaveBins;
            }

            return numSpectra;
        }


        //================================================================
        // Method to correct the duplicated "end" field.
        // Only resave the fields that have addressed manifestBlock.version 
        // greater or equal to 0x04000800.
        //================================================================
        private IEditBandMetaBlock FixKeysAndIDs(IEditBandMetaBlock ebBlock, ManifestMetaBlock manifestBlock)
        {
            // The bands are rebuilt into a new block keyed 0, 1, 2 and so on, in the source
            // dictionary's enumeration order, and each band's Id is set to its new key.
            int editID = 0;
            var metaDataBlock = new EditBandMetaBlock();
            bool fixKeys = manifestBlock.Version != null && !manifestBlock.Version.VersionGreaterOrEqualTo(4, 0, 8, 0) && !ebBlock.EndAdjusted;

            foreach (KeyValuePair<int, EditBandInfo> val in ebBlock.EditBands)
            {
                val.Value.Id = editID;

               if (fixKeys)
                    val.Value.End = val.Value.End + 1;
                
               metaDataBlock.EditBands.Add(editID++, val.Value);
            }

            // The new block is marked as adjusted, so parsing its saved form again does not add
            // one a second time.
            if (fixKeys)
                metaDataBlock.EndAdjusted = true;

            return metaDataBlock;
        }
    }
}

/*
 * Exposes the single-number metrics and labels for a report's Metrics section from one SlmRecord.
 * The constructor keeps the record and picks two LevelTs_t structures once: an RMS one chosen by
 * the record's RMS weighting and detector, and a peak one chosen by its peak weighting. Most
 * properties read the record on every access. The LAS max and min values and their times come from
 * the RMS structure fixed at construction. Labels are built by SlmLegacy from the weighting and
 * detector indexes.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    /// <summary>
    /// Container class that defines a Metrics section formatted for display on a report.
    /// </summary>
    public class MetricsDefinition {
        public MetricsDefinition(SlmRecord record) {
            model = record;
            rms = GetRMSLevel(record);
            peak = GetPeakLevel(record);
        }

        private LevelTs_t rms;
        private LevelTs_t peak;
        private SlmRecord model;

        public double Leq { get { return model.Leq; } }

        public double LAeq { get { return model.LAeq; } }

        public double LCeq { get { return model.LCeq; } }

        /// <summary>
        /// Derived from the A-weighted impulse linear level rather than read as a stored dB value.
        /// </summary>
        public double LAIeq { get { return SlmConvert.ToDecibels(model.AnyData.a.impulse.level, true); } }

        public double LAE { get { return model.GetSEL(); } }

        public double SEA { get { return model.SEA; } }

        public double EA { get { return model.GetSE(0); } }

        public double EA8 { get { return model.GetSE(8); } }

        public double EA40 { get { return model.GetSE(40); } }

        public double LAFTM5 { get { return model.LTm5; } }

        public double Lpeak { get { return model.Peak; } }

        public double LpeakmaxTime { get { return model.PeakMaxTime; } }

        /// <summary>
        /// Reads whichever RMS structure the constructor chose, so with C weighting and the fast
        /// detector this is the C-weighted fast max, converted to dB.
        /// </summary>
        public double LASmax { get { return SlmConvert.ToDecibels(rms.max, true); } }

        /// <summary>
        /// Times are the stored unsigned values cast to double.
        /// </summary>
        public double LASmaxTime { get { return (double)rms.tmax; } }

        public double LASmin { get { return SlmConvert.ToDecibels(rms.min, true); } }

        public double LASminTime { get { return (double)rms.tmin; } }

        /// <summary>
        /// Gets the appropriately formatted Leq label.
        /// </summary>
        public string LeqLbl {
            get {
                // Passes -1 in place of a detector index, whereas SPLLbl passes the record's
                // detector.
                return SlmLegacy.MakeLWeightDetectorString((int)model.RmsWeightIndex, -1, "");
            }
        }

        /// <summary>
        /// Gets the appropriately formatted SPL label.
        /// </summary>
        public string SPLLbl {
            get {
                return SlmLegacy.MakeLWeightDetectorString((int)model.RmsWeightIndex, (int)model.DetectorIndex, "");
            }
        }

        /// <summary>
        /// Gets the appropriately formatted Peak label.
        /// </summary>
        public string PeakLbl {
            get {
                // The detector index is passed only when Integration is non-zero; otherwise -1 is
                // passed, as in LeqLbl.
                return SlmLegacy.MakeLWeightDetectorString((int)model.PeakWeightIndex, model.Integration != 0 ? (int)model.DetectorIndex : -1, "");
            }
        }

        /// <summary>
        /// Gets if this report should show the LAFTM5 values.
        /// </summary>
        public bool ShowLAFTM5 { get { return model.TaktMetricEnable > 0 && SlmLegacy.IsValid(model.LTm5); } }

        public bool HasDose {
            get {
                // Dose is flagged by the bit with value 64 in PurOptions; for example, 0x41 gives
                // true and 0x01 gives false.
                bool hasDose = (model.PurOptions & 64u) != 0;
                return hasDose;
            }
        }
        #region Internal Helpers

        /// <summary>
        /// Gets the correct RMS LevelTs_t structure based on the SLM Record's RMS Weighting
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public LevelTs_t GetRMSLevel(SlmRecord record) {
            // Returned unchanged when the weighting is not A, C or Z, or when the detector is not
            // fast, slow or impulse.
            LevelTs_t lvl = new LevelTs_t();
            switch (record.RmsWeightIndex) {
                // Although written first, the default label runs only when no other case matches.
                default:
                    break;
                case WeightingNdx.A:
                    switch (record.DetectorIndex) {
                        case DetectorNdx.Fast:
                            lvl = record.AnyData.a.fast;
                            break;
                        case DetectorNdx.Slow:
                            lvl = record.AnyData.a.slow;
                            break;
                        case DetectorNdx.Impulse:
                            lvl = record.AnyData.a.impulse;
                            break;
                    }
                    break;
                case WeightingNdx.C:
                    switch (record.DetectorIndex) {
                        case DetectorNdx.Fast:
                            lvl = record.AnyData.c.fast;
                            break;
                        case DetectorNdx.Slow:
                            lvl = record.AnyData.c.slow;
                            break;
                        case DetectorNdx.Impulse:
                            lvl = record.AnyData.c.impulse;
                            break;
                    }
                    break;
                case WeightingNdx.Z:
                    switch (record.DetectorIndex) {
                        case DetectorNdx.Fast:
                            lvl = record.AnyData.z.fast;
                            break;
                        case DetectorNdx.Slow:
                            lvl = record.AnyData.z.slow;
                            break;
                        case DetectorNdx.Impulse:
                            lvl = record.AnyData.z.impulse;
                            break;
                    }
                    break;
            }
            return lvl;
        }
        /// <summary>
        /// Gets the correct Peak LevelTs_t structure based on the SLM Record's Peak Weighting
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public LevelTs_t GetPeakLevel(SlmRecord record) {
            switch (record.PeakWeightIndex) {
                default:
                    // An unknown peak weighting gives a newly constructed LevelTs_t.
                    return new LevelTs_t();
                case WeightingNdx.A:
                    return record.AnyData.a.peak;
                case WeightingNdx.C:
                    return record.AnyData.c.peak;
                case WeightingNdx.Z:
                    return record.AnyData.z.peak;
            }
        }

        #endregion Internal Helpers
    }
}

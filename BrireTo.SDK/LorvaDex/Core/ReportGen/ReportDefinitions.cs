/*
 * Wraps an SlmRecord in three read-only views for reports: community noise levels, trigger and
 * peak exceedances, and overload statistics. Each class stores the record given to its constructor
 * and queries it again on every property get, so nothing is cached here. The exceedance view turns
 * every numeric value into a double, and its two label properties build text through
 * SlmLegacy.MakeLWeightDetectorString.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    #region Report Definition Classes

    public class CommunityNoiseDefinition
    {
        /// <summary>
        /// Not checked for null; a null record makes every getter below throw
        /// NullReferenceException.
        /// </summary>
        SlmRecord model;
        public CommunityNoiseDefinition(SlmRecord record)
        {
            model = record;
        }
        /// <summary>
        /// Each property forwards to the matching Get method on the record and does no arithmetic
        /// of its own.
        /// </summary>
        public double LDN
        {
            get { return model.GetLdn(); }
        }

        public double LDNDay
        {
            get { return model.GetLdnDay(); }
        }

        public double LDNNight
        {
            get { return model.GetLdnNight(); }
        }
        public double LDEN
        {
            get { return model.GetLden(); }
        }
        public double LDENDay
        {
            get { return model.GetLdenDay(); }
        }

        public double LDENEve
        {
            get { return model.GetLdenEve(); }
        }
        public double LDENNight
        {
            get { return model.GetLdenNight(); }
        }

    }

    public class ExceedancesDefinition
    {
        SlmRecord model;
        public ExceedancesDefinition(SlmRecord record)
        {
            model = record;
        }

        /// <summary>
        /// Each count, duration and level is cast to double, so all fifteen numeric properties of
        /// this class share one type.
        /// </summary>
        public double SPLTrig1Lvl
        {
            get { return (double)model.SplTrig1; }
        }

        public double SPLTrig1Count
        {
            get { return (double)model.Trig1Count; }
        }
        public double SPLTrig1Duration
        {
            get { return (double)model.Trig1Duration; }
        }

        public double SPLTrig2Lvl
        {
            get { return (double)model.SplTrig2; }
        }

        public double SPLTrig2Count
        {
            get { return (double)model.Trig2Count; }
        }

        public double SPLTrig2Duration
        {
            get { return (double)model.Trig2Duration; }
        }

        public double Peak1Lvl
        {
            get { return (double)model.PeakTrig1; }
        }
        public double Peak1Count
        {
            get { return (double)model.Peak1Count; }
        }
        public double Peak1Duration
        {
            get { return (double)model.Peak1Duration; }
        }

        public double Peak2Lvl
        {
            get { return (double)model.PeakTrig2; }
        }
        public double Peak2Count
        {
            get { return (double)model.Peak2Count; }
        }
        public double Peak2Duration
        {
            get { return (double)model.Peak2Duration; }
        }

        public double Peak3Lvl
        {
            get { return (double)model.PeakTrig3; }
        }
        public double Peak3Count
        {
            get { return (double)model.Peak3Count; }
        }
        public double Peak3Duration
        {
            get { return (double)model.Peak3Duration; }
        }

        public string SPLLbl
        {
            get
            {
                // Both indices are cast to int for the legacy helper, and the suffix is empty here
                // but "pk" in PeakLbl. Both labels end with " > ".
                return SlmLegacy.MakeLWeightDetectorString((int)model.RmsWeightIndex, (int)model.DetectorIndex, "") + " > ";
            }
        }

        public string PeakLbl
        {
            get
            {
                WeightingNdx wtgNdx = model.PeakWeightIndex;
                int dctNdx;
                // A zero Integration value sends -1 in place of the detector index. For example,
                // Integration 0 with DetectorIndex 2 sends -1, while any nonzero Integration sends
                // 2.
                dctNdx = (int)model.Integration != 0 ? (int)model.DetectorIndex : -1;
                return SlmLegacy.MakeLWeightDetectorString((int)wtgNdx, dctNdx, "pk") + " > ";
            }
        }
    }

    public class OverloadsDefinition
    {
        SlmRecord model;

        public OverloadsDefinition(SlmRecord record)
        {
            model = record;
        }

        /// <summary>
        /// All four values come from the record's OverLoads member and are read again on each
        /// access.
        /// </summary>
        public int Count { get => model.OverLoads.count; }
        public double Duration { get => model.OverLoads.duration; }
        public int OBACount { get => model.OverLoads.OBAcount; }
        public double OBADuration { get => model.OverLoads.OBAduration; }
        public bool HasOBA
        {
            get
            {
                // Bit 1 of PurOptions goes with full-octave spectra and bit 0 with third-octave
                // spectra. Either pair with a positive bandWidth makes this true. Example:
                // PurOptions 1 with third-octave bandWidth 0 and full-octave bandWidth 5 gives
                // false, because bit 1 is clear.
                return ((model.PurOptions & 2u) > 0 && model.FullOctaveSpectra.bandWidth > 0) ||
                       ((model.PurOptions & 1u) > 0 && model.ThirdOctaveSpectra.bandWidth > 0);

            }
        }
    }
}
#endregion

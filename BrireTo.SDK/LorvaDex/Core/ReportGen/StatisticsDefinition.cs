using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    public class StatisticsDefinition {
        private SlmRecord model;

        public StatisticsDefinition(SlmRecord record) {
            model = record;
            Labels = new List<string>();
            Values = new List<double>();
            // Always exactly six Ln entries; LnValues must hold at least six items or GetLnLabel
            // throws.
            for (int i = 0; i < 6; i++) {
                Labels.Add(GetLnLabel(i));
                Values.Add(GetLn(i));
            }
        }

        public List<string> Labels { get; set; }

        public List<double> Values { get; set; }

        public string LNLbl {
            get {
                // In French NF30 mode the label is the fixed text LNF instead of weighting and
                // detector.
                if (!model.IsFrenchNf30Active()) {
                    return SlmLegacy.MakeLWeightDetectorString((int)model.RmsWeightIndex, (int)model.DetectorIndex, "");
                }
                else {
                    return "LNF";
                }
            }
        }

        /// <summary>
        /// Retrieves the specified Ln value in dB.
        /// </summary>
        /// <param name="index">Index of the Ln to be retrieved.</param>
        public double GetLn(int index) {
            // Tables at or below the legacy version are read by the older method.
            return model.GetLn(index, (model.LnInfo.version <= SlmConstants.LegacyLnTableVersion), false);
        }

        /// <summary>
        /// Gets the appropriately labels for the specified index.
        /// </summary>
        /// <param name="index">Index of the Ln to be retrieved.</param>
        /// <returns></returns>
        public string GetLnLabel(int index) {
            // The Ln value is shown with one decimal, so 10 gives a label ending in 10.0.
            return $"{LNLbl} {model.LnValues[index]:N1}";
        }
    }
}

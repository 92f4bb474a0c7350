namespace BrireTo.SDK.LorvaDex.Core.ReportGen {

    /// <summary>
    /// Container class that defines a row of Any Data metric.
    /// There are three columns of data in which this data may appear. A weighting is one column of data, C is the second column of data, and Z is the third column of data.
    ///
    /// Each data column has a level and a time associated with that column.
    /// </summary>
    public class AnyDataRow {

        public AnyDataRow(double aLvl, uint aTm, double cLvl, uint cTm, double zLvl, uint zTm) {
            ALevel = aLvl;
            ATime = aTm;
            CLevel = cLvl;
            CTime = cTm;
            ZLevel = zLvl;
            ZTime = zTm;
            // A row is hidden when all three levels are at or below -99 dB, taken as no data; one
            // valid column makes the whole row visible.
            Visible = aLvl > -99 || cLvl > -99 || zLvl > -99;
        }

        public bool Visible { get; private set; }

        /// <summary>
        /// Value associated with the metric below the first column heading (A Weighting)
        /// </summary>
        public double ALevel { get; private set; }

        /// <summary>
        /// Time associated with the metric below the first column heading (A Weighting)
        /// </summary>
        public uint ATime { get; private set; }

        /// <summary>
        /// Value associated with the metric below the second column heading (C Weighting)
        /// </summary>
        public double CLevel { get; private set; }

        /// <summary>
        /// Time associated with the metric below the second column heading (C Weighting)
        /// </summary>
        public uint CTime { get; private set; }

        /// <summary>
        /// Value associated with the metric below the third column heading (Z Weighting)
        /// </summary>
        public double ZLevel { get; private set; }

        /// <summary>
        /// Time associated with the metric below the third column heading (Z Weighting)
        /// </summary>
        public uint ZTime { get; private set; }
    }
}

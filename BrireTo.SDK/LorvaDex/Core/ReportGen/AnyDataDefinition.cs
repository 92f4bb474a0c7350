/*
 * Builds the Any Data table of a report from an SlmRecord as eight rows. Each row holds the A, C
 * and Z weighted values of one measure, converted to decibels, with the time stored beside each
 * value. The rows cover the linear level, the slow, fast and impulse maxima and minima, and the
 * peak maximum. Everything is computed once in the constructor, and the properties only expose the
 * results. A row is marked visible when any of its three decibel values is above -99.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    /// <summary>
    /// Container class that defines an Any Data table section formatted for display on a report.
    /// </summary>
    public class AnyDataDefinition {
        public AnyDataDefinition(SlmRecord record) {
            // The linear level carries no time, so all three time slots are zero.
            Leq = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.linear.level, true), 0,        //ALevel
                SlmConvert.ToDecibels(record.AnyData.c.linear.level, true), 0,        //CLevel
                SlmConvert.ToDecibels(record.AnyData.z.linear.level, true), 0);       //ZLevel

            // Maximum rows pair each max with its tmax.
            LSmax = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.slow.max, true), record.AnyData.a.slow.tmax,
                SlmConvert.ToDecibels(record.AnyData.c.slow.max, true), record.AnyData.c.slow.tmax,
                SlmConvert.ToDecibels(record.AnyData.z.slow.max, true), record.AnyData.z.slow.tmax);

            LFmax = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.fast.max, true), record.AnyData.a.fast.tmax,
                SlmConvert.ToDecibels(record.AnyData.c.fast.max, true), record.AnyData.c.fast.tmax,
                SlmConvert.ToDecibels(record.AnyData.z.fast.max, true), record.AnyData.z.fast.tmax);

            LImax = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.impulse.max, true), record.AnyData.a.impulse.tmax,
                SlmConvert.ToDecibels(record.AnyData.c.impulse.max, true), record.AnyData.c.impulse.tmax,
                SlmConvert.ToDecibels(record.AnyData.z.impulse.max, true), record.AnyData.z.impulse.tmax);

            // Minimum rows pair each min with tmin instead of tmax.
            LSmin = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.slow.min, true), record.AnyData.a.slow.tmin,
                SlmConvert.ToDecibels(record.AnyData.c.slow.min, true), record.AnyData.c.slow.tmin,
                SlmConvert.ToDecibels(record.AnyData.z.slow.min, true), record.AnyData.z.slow.tmin);

            LFmin = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.fast.min, true), record.AnyData.a.fast.tmin,
                SlmConvert.ToDecibels(record.AnyData.c.fast.min, true), record.AnyData.c.fast.tmin,
                SlmConvert.ToDecibels(record.AnyData.z.fast.min, true), record.AnyData.z.fast.tmin);

            LImin = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.impulse.min, true), record.AnyData.a.impulse.tmin,
                SlmConvert.ToDecibels(record.AnyData.c.impulse.min, true), record.AnyData.c.impulse.tmin,
                SlmConvert.ToDecibels(record.AnyData.z.impulse.min, true), record.AnyData.z.impulse.tmin);

            // The peak row uses the peak detector's max and tmax; the table has no peak minimum
            // row.
            Lpeak = new AnyDataRow(
                SlmConvert.ToDecibels(record.AnyData.a.peak.max, true), record.AnyData.a.peak.tmax,
                SlmConvert.ToDecibels(record.AnyData.c.peak.max, true), record.AnyData.c.peak.tmax,
                SlmConvert.ToDecibels(record.AnyData.z.peak.max, true), record.AnyData.z.peak.tmax);
        }

        /// <summary>
        /// All rows are assigned only in the constructor, and the private setters keep callers from
        /// replacing them.
        /// </summary>
        public AnyDataRow Leq { get; private set; }

        public AnyDataRow LSmax { get; private set; }

        public AnyDataRow LFmax { get; private set; }

        public AnyDataRow LImax { get; private set; }

        public AnyDataRow LSmin { get; private set; }

        public AnyDataRow LFmin { get; private set; }

        public AnyDataRow LImin { get; private set; }

        public AnyDataRow Lpeak { get; private set; }
    }
}

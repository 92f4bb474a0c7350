using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Level conversions of the SLM records, which store levels as power ratios.
    /// </summary>
    public class SlmConvert : LDConvert
    {
        public static float ToDecibels(double value, bool limit = true)
        {
            return ((float)value).ToDecibels(limit);
        }

        public static float ToLinearSquared(float db)
        {
            return db.ToLinearSquared();
        }
    }
}

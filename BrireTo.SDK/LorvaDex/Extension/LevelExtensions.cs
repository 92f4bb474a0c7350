using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class LevelExtensions
    {
        /// <summary>
        /// 10·log10 of a power ratio. With limit, a ratio that gives no level, or one below
        /// GalneRo.InvalidVal, gives GalneRo.InvalidVal.
        /// </summary>
        public static float ToDecibels(this float value, bool limit = true)
        {
            float db = (float)(10.0 * Math.Log10(value));
            return limit && !(db > GalneRo.InvalidVal) ? GalneRo.InvalidVal : db;
        }

        /// <summary>
        /// The power ratio of a level in dB.
        /// </summary>
        public static float ToLinearSquared(this float db)
        {
            return (float)Math.Pow(10.0, db / 10.0);
        }
    }
}

/*
 * Exposes three LDConvert conversions between model strings and MeterType as extension methods;
 * each passes its argument through unchanged and returns LDConvert's result.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public static class MeterModelExtensions
    {
        public static MeterType GetMeterTypeFromModel(this string model)
        {
            return LDConvert.GetMeterTypeFromModel(model);
        }

        public static string GetModelFromMeterType(this MeterType type)
        {
            return LDConvert.GetModelFromMeterType(type);
        }

        public static string GetFullModelString(this MeterType type)
        {
            return LDConvert.GetFullModelString(type);
        }
    }
}

/*
 * Static conversions used by the translators, with no state beyond one read-only table. Struct and
 * byte conversions pass through a block of unmanaged memory that a finally block frees, so each
 * struct's field order and marshalling attributes decide the byte layout. ModelNames serves both
 * directions: type to name by direct lookup, and text to type by longest prefix match. Date and
 * time strings count seconds from GalneRo.Epoch, and curve indexes subtract the GalneRo minimums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Conversions shared by the translators: marshalled structs to and from bytes, meter model
    /// names, time formats and room criteria curve indexes.
    /// </summary>
    public class LDConvert
    {
        /// <summary>
        /// GetMeterTypeFromModel matches these names as prefixes, so names that begin another name,
        /// such as 721 and 721SE or LxT and LxT se, depend on its longest-match rule.
        /// </summary>
        private static readonly Dictionary<MeterType, string> ModelNames = new Dictionary<MeterType, string>
        {
            { MeterType.HVM100, "HVM100" },
            { MeterType.HVM200, "HVM200" },
            { MeterType.LxT, "LxT" },
            { MeterType.LxTse, "LxT se" },
            { MeterType.M721, "721" },
            { MeterType.M721SE, "721SE" },
            { MeterType.M730, GalneRo.ModelName730 },
            { MeterType.M730IS, "730IS" },
            { MeterType.MWD730, "WD730" },
            { MeterType.M821, "821" },
            { MeterType.M821SE, "821SE" },
            { MeterType.M831, "831" },
            { MeterType.M831C, "831C" },
            { MeterType.MCAL1150, "CAL1150" },
            { MeterType.MCAL1200, "CAL1200" },
            { MeterType.MCAL1250, "CAL1250" },
            { MeterType.Pro616, "Pro616" },
            { MeterType.PDR300, "PDR300" },
            { MeterType.PDR400, "PDR400" },
            { MeterType.PDR500, "PDR500" },
            { MeterType.PDRFDP, "PDR-FDP" },
            { MeterType.PDRHT, "PDR-HT" },
        };

        #region Structs and bytes

        /// <summary>
        /// The struct's marshalled bytes, placed at offset in a new array.
        /// </summary>
        public static byte[] StructToByteArray(object obj, int offset = 0)
        {
            int size = Marshal.SizeOf(obj);
            // The first offset bytes stay zero: offset 4 and a 12-byte struct give a 16-byte array
            // with the struct in bytes 4 to 15.
            byte[] bytes = new byte[offset + size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // Passes false because the freshly allocated block holds no earlier structure that
                // must be freed first.
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, bytes, offset, size);
            }
            finally
            {
                // Runs even when marshalling throws, so the block is always released.
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        public static byte[] StructToByteArray<T>(T obj) where T : struct
        {
            return StructToByteArray((object)obj);
        }

        /// <summary>
        /// The struct read from the bytes at offset. Bytes missing at the end of the array read as
        /// zeros.
        /// </summary>
        public static T ByteArrayToStruct<T>(byte[] bytes, int offset = 0) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                byte[] buffer = new byte[size];
                // The copy count is clamped. With size 12, a 10-byte array and offset 4, six bytes
                // are copied and the last six stay zero. An offset equal to the array length
                // copies nothing and gives an all-zero struct.
                Array.Copy(bytes, offset, buffer, 0, Math.Max(0, Math.Min(size, bytes.Length - offset)));
                Marshal.Copy(buffer, 0, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// ASCII text up to the first NUL.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            // IndexOf gives -1 when there is no NUL, and then the whole array is decoded; a NUL at
            // index 2 decodes only bytes 0 and 1.
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }

        #endregion

        #region Meter models

        public static string GetModelFromMeterType(MeterType type)
        {
            return ModelNames.TryGetValue(type, out string model) ? model : string.Empty;
        }

        public static string GetFullModelString(MeterType type)
        {
            string model = GetModelFromMeterType(type);
            // An empty name falls back to the enum member name; M831 gives "Model 831".
            return string.IsNullOrEmpty(model) ? type.ToString() : "Model " + model;
        }

        /// <summary>
        /// The meter type whose model name the text is, or else starts with (the longest such
        /// name wins); Unknown when none fits.
        /// </summary>
        public static MeterType GetMeterTypeFromModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return MeterType.Unknown;
            }

            model = model.Trim();
            // Only an uppercase M followed by a digit is dropped, so "M831C" is looked up as
            // "831C".
            if (model.StartsWith("M") && model.Length > 1 && char.IsDigit(model[1]))
            {
                model = model.Substring(1);
            }

            // The match ignores case and the longest name wins: "LxT se" gives LxTse rather than
            // LxT. With no match the result is Unknown.
            return ModelNames
                .Where(m => model.StartsWith(m.Value, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Value.Length)
                .Select(m => m.Key)
                .DefaultIfEmpty(MeterType.Unknown)
                .First();
        }

        #endregion

        #region Time

        public static string GetFormattedDate(uint seconds)
        {
            // The four formatters here count seconds from GalneRo.Epoch.
            return GalneRo.Epoch.AddSeconds(seconds).ToString("yyyy-MM-dd");
        }

        public static string GetFormattedDateTime(uint seconds)
        {
            return GalneRo.Epoch.AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string GetFormattedTime(uint seconds)
        {
            return GalneRo.Epoch.AddSeconds(seconds).ToString("HH:mm:ss");
        }

        public static string GetFormattedTimeMs(double seconds)
        {
            // Takes a double, so fractions of a second appear as the fff milliseconds.
            return GalneRo.Epoch.AddSeconds(seconds).ToString("HH:mm:ss.fff");
        }

        /// <summary>
        /// A duration as hours:minutes:seconds; the hours run past 24.
        /// </summary>
        public static string GetFormattedDuration(uint seconds)
        {
            // A whole number of seconds, so no tenths are shown.
            return GetFormattedDuration((double)seconds, false);
        }

        /// <summary>
        /// A duration as hours:minutes:seconds, with tenths of a second when includeDecimalPart.
        /// </summary>
        public static string GetFormattedDuration(double seconds, bool includeDecimalPart)
        {
            if (!includeDecimalPart)
            {
                // Flooring first means a fraction can never raise the seconds shown.
                seconds = Math.Floor(seconds);
            }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // TotalHours is cast, so the hours run past 24 instead of wrapping into days: 90061
            // seconds give 25:01:01.
            string text = $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
            // Tenths are truncated from the milliseconds, so 3725.68 seconds give 01:02:05.6.
            return includeDecimalPart ? text + $".{span.Milliseconds / 100}" : text;
        }

        public static double ConvertHoursToSeconds(double hours)
        {
            return hours * GalneRo.SecondsPerHour;
        }

        public static ulong ConvertMicroToMilliSeconds(ulong microSeconds)
        {
            // Integer division truncates: 1999 microseconds give 1.
            return microSeconds / 1000;
        }

        #endregion

        #region Room criteria

        public static int GetNcCurveIndex(int nc)
        {
            // GalneRo.MinNc maps to index 0. There is no range check, so a lower value gives a
            // negative index; the RC and NR methods below follow the same rule.
            return nc - GalneRo.MinNc;
        }

        public static int GetRcCurveIndex(int rc)
        {
            return rc - GalneRo.MinRc;
        }

        public static int GetNrCurveIndex(int nr)
        {
            return nr - GalneRo.MinNr;
        }

        #endregion
    }
}

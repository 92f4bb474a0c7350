/*
 * Sorts MeterType values into model families and builds capability answers on top of them: offline
 * view, general support and whether TCP may be used. Because those answers reuse the family checks
 * and IsSupported, editing one family list changes every answer built on it. The rest decides
 * automatic download from a trigger plus a default, and tests enum flags on raw integers.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Extension.MeterTypes
{
    /// <summary>
    /// The earlier copy of the meter type checks in EnumExtensions, kept in its own namespace so
    /// that calls through BrireTo.SDK.LorvaDex.Extension bind to EnumExtensions alone.
    /// </summary>
    public static class MeterTypeExtensions
    {
        public static bool Is730(this MeterType type)
        {
            return MeterType.M730IS == type || MeterType.M730 == type || MeterType.MWD730 == type;
        }

        /// <summary>
        /// Union of the two X21 groups below, so it matches the same four types as IsSpartanX21 or
        /// IsSoundExpertX21.
        /// </summary>
        public static bool IsSpartanLxT(this MeterType type)
        {
            return MeterType.M821 == type || MeterType.M721 == type || MeterType.M821SE == type || MeterType.M721SE == type;
        }

        public static bool IsSpartanX21(this MeterType type)
        {
            return MeterType.M821 == type || MeterType.M721 == type;
        }

        public static bool IsSoundExpertX21(this MeterType type)
        {
            return MeterType.M821SE == type || MeterType.M721SE == type;
        }

        public static bool IsLegacyLxT(this MeterType type)
        {
            return MeterType.LxT == type || MeterType.LxTse == type;
        }

        public static bool IsFullSlm(this MeterType type)
        {
            return MeterType.M831 == type || MeterType.M831C == type;
        }

        /// <summary>
        /// True for seven types: the three 730 variants plus the four from IsSpartanLxT.
        /// </summary>
        public static bool SupportsOfflineView(this MeterType type)
        {
            return type.Is730() || type.IsSpartanLxT();
        }

        public static bool IsSupported(this MeterType type)
        {
            bool supported = false;

            // Only HVM100 yields false; the listed cases fall through to default, so every other
            // value, including any not named here, counts as supported.
            switch (type)
            {
                case MeterType.HVM100:
                    break;
                case MeterType.LxT:
                case MeterType.LxTse:
                case MeterType.M831:
                case MeterType.HVM200:
                case MeterType.M831C:
                case MeterType.M730:
                case MeterType.M730IS:
                case MeterType.MWD730:
                case MeterType.M821:
                case MeterType.M721:
                case MeterType.M821SE:
                case MeterType.M721SE:
                default:
                    supported = true;
                    break;
            }
            return supported;
        }

        public static bool MaySupportTCP(this MeterType meterType)
        {
            bool canSupport = false;

            // There is no default branch, so a value not listed here, such as M730IS or MWD730,
            // leaves canSupport false, while Unknown gives true.
            switch (meterType)
            {
                case MeterType.Unknown:
                    canSupport = true;
                    break;
                case MeterType.LxT:
                case MeterType.LxTse:
                case MeterType.HVM100:
                case MeterType.M730:
                    canSupport = false;
                    break;
                case MeterType.M831:
                case MeterType.HVM200:
                case MeterType.M831C:
                case MeterType.M821:
                case MeterType.M721:
                case MeterType.M821SE:
                case MeterType.M721SE:
                    // IsSupported rejects only HVM100, so this is true for every type in this
                    // group.
                    canSupport = meterType.IsSupported();
                    break;
            }
            return canSupport;
        }

        public static bool IsInSameCategory(this MeterType meterType, MeterType other)
        {
            // Two types match when GetMeterCategory returns equal results for both.
            return meterType.GetMeterCategory() == other.GetMeterCategory();
        }

        //General------------------------------------------------------------------

        public static bool IsAutoDownloadOn(this DownloadEvent trigger, IPersistenceManager options)
        {
            // Automatic is always on; OnMeterConnect is on only when the stored
            // Options/AutoDownloadDefault value is Automatic, with ManualOnly passed as the
            // default argument; any other trigger is off. Example: OnMeterConnect with a stored
            // ManualOnly gives false.
            return trigger == DownloadEvent.Automatic
                   || (trigger == DownloadEvent.OnMeterConnect
                       && options.Get("Options",
                                      "AutoDownloadDefault",
                                      DownloadEvent.ManualOnly)
                       == DownloadEvent.Automatic);
        }

        /// <summary>
        /// Same rule as the overload above, with the default passed in rather than read from
        /// options.
        /// </summary>
        public static bool IsAutoDownloadOn(this DownloadEvent trigger, DownloadEvent globalDefault)
        {
            return trigger == DownloadEvent.Automatic
                   || (trigger == DownloadEvent.OnMeterConnect && globalDefault == DownloadEvent.Automatic);
        }

        public static bool HasFlag<T>(this uint value, T mask) 
            where T : struct, Enum
        {
            // Enum.ToObject turns the number into T, then Enum.HasFlag checks that every bit of
            // mask is set; the call binds to Enum.HasFlag, not back to this extension, because its
            // receiver is T. Example: 6 with a mask worth 2 gives true, with a mask worth 1 gives
            // false.
            return ((T)Enum.ToObject(typeof(T), value)).HasFlag(mask);
        }

        public static bool HasFlag<T>(this int value, T mask) 
            where T : struct, Enum
        {
            // Same as the uint overload, for signed values.
            return ((T)Enum.ToObject(typeof(T), value)).HasFlag(mask);
        }

        /// <summary>
        /// Typed wrapper over Enum.HasFlag for a value that is already of the enum type.
        /// </summary>
        public static bool IsFlagged<T>(this T value, T mask) 
            where T : struct, Enum
            => value.HasFlag(mask);
    }
}

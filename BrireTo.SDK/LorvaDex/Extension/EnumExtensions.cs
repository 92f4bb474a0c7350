/*
 * Sorts MeterType values into families and capabilities, and decides from a DownloadEvent and a
 * stored or given default whether downloads run automatically. It also adds flag and
 * declared-value tests for any enum. SupportsOfflineView and MaySupportTCP build on the family
 * checks and on IsSupported. IsDefined looks values up in a set built once per enum type.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Extension
{
	public static class EnumExtensions
	{
		public static bool Is730(this MeterType type)
		{
			return MeterType.M730IS == type || MeterType.M730 == type || MeterType.MWD730 == type; // M730 or M730IS or MWD730;
		}
		public static bool IsSpartanLxT(this MeterType type)
		{
			return MeterType.M821 == type || MeterType.M721 == type || MeterType.M821SE == type || MeterType.M721SE == type || MeterType.Pro616 == type; // M721 or M821 or M821SE or M721SE or Pro616
		}
		public static bool IsSpartanX21(this MeterType type)
		{
			return MeterType.M821 == type || MeterType.M721 == type; // M721 or M821
		}
		public static bool IsSoundExpertX21(this MeterType type)
		{
			return (MeterType.M821SE == type || MeterType.M721SE == type || MeterType.Pro616 == type); // M721SE or M821SE or Pro616
		}
		public static bool IsLegacyLxT(this MeterType type)
		{
			return (MeterType.LxT == type || MeterType.LxTse == type);
		}
		public static bool IsFullSlm(this MeterType type)
		{
			return (MeterType.M831 == type || MeterType.M831C == type);
		}
		public static bool SupportsOfflineView(this MeterType type)
		{
			return (type.Is730() || type.IsSpartanLxT());
		}

		public static bool IsSupported(this MeterType type)
		{
			// Only HVM100 leaves result false, since the listed cases and default all fall through
			// to true, so any value not named here counts as supported.
			bool result = false;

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
				case MeterType.MCAL1150:
				case MeterType.MCAL1200:
				case MeterType.MCAL1250:
				case MeterType.Pro616:
				default:
					result = true;
					break;
			}

			return result;
		}
		public static bool MaySupportTCP(this MeterType meterType)
		{
			// Types not named in the switch, such as M730IS, MWD730 or the MCAL models, keep this
			// false, while Unknown alone returns true outright.
			var result = false;

			switch (meterType)
			{
				case MeterType.Unknown:
					result = true;
					break;
				case MeterType.M831:
				case MeterType.HVM200:
				case MeterType.M831C:
				case MeterType.M821:
				case MeterType.M721:
				case MeterType.M821SE:
				case MeterType.M721SE:
				case MeterType.Pro616:
					// None of these cases is HVM100, so IsSupported returns true for each of them.
					result = meterType.IsSupported(); // Restrict to things we know how to handle
					break;
				case MeterType.LxT:
				case MeterType.LxTse:
				case MeterType.HVM100:
				case MeterType.M730:					// Because the M730 doesn't support the new TCP/IP protocol
					result = false;
					break;
			}

			return result;
		}
		public static bool IsInSameCategory(this MeterType meterType, MeterType other)
		{
			return meterType.GetMeterCategory() == other.GetMeterCategory();
		}
		public static bool IsAutoDownloadOn(this DownloadEvent trigger, IPersistenceManager options)
		{
			// Automatic is always on. Default defers to the stored AutoDownloadDefault option,
			// which is read with ManualOnly passed as its default argument. Any other trigger is
			// off.
			return trigger == DownloadEvent.Automatic || (trigger == DownloadEvent.Default && options.Get("Options", "AutoDownloadDefault", DownloadEvent.ManualOnly) == DownloadEvent.Automatic);
		}

		public static bool IsAutoDownloadOn(this DownloadEvent trigger, DownloadEvent globalDefault)
		{
			return trigger == DownloadEvent.Automatic || (trigger == DownloadEvent.Default && globalDefault == DownloadEvent.Automatic);
		}

		public static bool HasFlag<T>(this UInt32 value, T mask) where T : struct, Enum
		{
			// Enum.HasFlag is true when every bit of mask is also set: value 6 has mask 2 but not
			// mask 1, and a zero mask always matches.
			var enumVal = (T)Enum.ToObject(typeof(T), value);

			bool result = enumVal.HasFlag(mask);

			return result;
		}

		public static bool HasFlag<T>(this int value, T mask) where T : struct, Enum
		{
			var enumVal = (T)Enum.ToObject(typeof(T), value);

			bool result = enumVal.HasFlag(mask);

			return result;
		}

		public static bool IsFlagged<T>(this T value, T mask) where T : struct, Enum
		{
			var enumVal = (T)Enum.ToObject(typeof(T), value);

			bool result = enumVal.HasFlag(mask);

			return result;
		}

		public static bool IsDefined<T>(this T enumValue) where T : Enum
		{
			// Only exact declared values count: with members 1 and 2, the flags combination 3 is
			// not defined.
			return EnumValueCache<T>.DefinedValues.Contains(enumValue);
		}

		// Static cache for enum values
		private static class EnumValueCache<T> where T : Enum
		{
			/// <summary>
			/// Each T gets its own static class, so its set of declared values is built once and
			/// reused on every later call.
			/// </summary>
			public static readonly HashSet<T> DefinedValues = new HashSet<T>((T[])Enum.GetValues(typeof(T)));
		}
	}
}

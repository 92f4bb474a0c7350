/*
 * Builds text keys that identify meters and their connections from model, serial and connection
 * type.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class MeterKeyProvider
	{
		public static string GetMeterKey(MeterType meterType, string serial)
		{
			return GetMeterKey(meterType.GetModelFromMeterType(), serial);
		}

		/// <summary>
		/// One leading "M" is stripped, the model is trimmed and an empty serial becomes "0", so
		/// "MX1" with no serial gives "X1 0". GetConnectionKey appends the connection type's
		/// integer.
		/// </summary>
		public static string GetMeterKey(string model, string serial)
		{
			if (model.StartsWith("M"))
			{
				model = model.Substring(1);
			}
			if (string.IsNullOrEmpty(serial))
			{
				serial = "0";
			}
			return model.Trim() + " " + serial;
		}

		public static string GetConnectionKey(MeterType meterType, string serialNumber, ConnectionType connType)
		{
			return $"{GetMeterKey(meterType, serialNumber)} {(int)connType}";
		}
	}
}

/*
 * Newtonsoft.Json converters for SDK values. UnitSerializingConverter writes a value as an object
 * with "value" and "units" properties whenever its units callback returns text, and can hand the
 * value itself to an inner converter. The other converters write a float as invariant-culture raw
 * text, turn a count of seconds into TimeSpan text and back, and turn seconds since GalneRo.Epoch
 * into a date and back.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class UnitSerializingConverter<T> : JsonConverter<T>
	{
		private readonly JsonConverter _innerConverter;

		private readonly Func<string> _getUnits;

		public UnitSerializingConverter(JsonConverter innerConverter, Func<string> getUnits)
		{
			_innerConverter = innerConverter;
			_getUnits = getUnits;
		}

		public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			T val = existingValue;
			// Properties may come in either order, and names are compared case-insensitively. For
			// {"units":"dB","value":5}, ConsumeUnits reads past the units and lands on the value
			// property, then returns true. For {"value":5,"units":"dB"} it returns false, so it
			// runs again after the value. Either way the reader ends on EndObject, and the units
			// text is dropped.
			if (reader.TokenType == JsonToken.StartObject && reader.Read())
			{
				bool flag = ConsumeUnits(reader);
				if ((reader.Value as string).ToLower() == "value" && reader.Read())
				{
					if (_innerConverter != null)
					{
						object innerValue = _innerConverter.ReadJson(reader, objectType, existingValue, serializer);
						if (innerValue is T typedValue)
						{
							val = typedValue;
						}
					}
					else
					{
						reader.Value.Convert(out val);
					}
					reader.Read();
				}
				if (!flag)
				{
					ConsumeUnits(reader);
				}
			}
			else
			{
				reader.Value.Convert(out val);
			}
			return val;
		}

		private bool ConsumeUnits(JsonReader reader)
		{
			bool result = false;
			// After a match the reader sits on the next token past the units value.
			if (reader.Value.ToString().ToLower() == "units" && reader.Read())
			{
				result = true;
				reader.Read();
			}
			return result;
		}

		public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
		{
			string arg = _getUnits?.Invoke();
			if (!string.IsNullOrEmpty(arg))
			{
				writer.WriteStartObject();
				writer.WritePropertyName("value");
				if (_innerConverter != null)
				{
					_innerConverter.WriteJson(writer, value, serializer);
				}
				else
				{
					writer.WriteValue(value);
				}
				writer.WritePropertyName("units");
				writer.WriteValue(arg);
				writer.WriteEndObject();
			}
			else if (_innerConverter != null)
			{
				_innerConverter.WriteJson(writer, value, serializer);
			}
			else
			{
				writer.WriteValue(value);
			}
		}
	}

	public class FloatJsonConverter : JsonConverter<float>
	{
		public override float ReadJson(JsonReader reader, Type objectType, float existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			// Parses with the current culture; text that does not parse gives 0.
			float.TryParse(reader.Value.ToString(), out var result);
			return result;
		}

		public override void WriteJson(JsonWriter writer, float value, JsonSerializer serializer)
		{
			// Written as raw invariant text, so 1.5 comes out as 1.5 and never as 1,5.
			writer.WriteRawValue(value.ToString(CultureInfo.InvariantCulture));
		}
	}

	public class IntToHHMMSSJsonConverter : JsonConverter<int>
	{
		public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			int result = 0;
			string s = reader.Value.ToString();
			// For example "01:02:03" gives 3723. Text without a colon is read as an integer, and
			// failure gives 0. Fractions of a second are cut off by the cast.
			if (s.Contains(":") && TimeSpan.TryParse(s, out var result2))
			{
				result = (int)result2.TotalSeconds;
			}
			else
			{
				int.TryParse(s, out result);
			}
			return result;
		}

		public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
		{
			TimeSpan timeSpan = TimeSpan.FromSeconds(value);
			// The constant format shows days once the value passes 24 hours: 90000 becomes
			// "1.01:00:00".
			writer.WriteValue(timeSpan.ToString("c"));
		}
	}

	/// <summary>
	/// Stores seconds since GalneRo.Epoch and writes only the date, so reading back drops the
	/// time of day.
	/// </summary>
	public class IntToYYYMMDDJsonConverter : JsonConverter<uint>
	{
		public override uint ReadJson(JsonReader reader, Type objectType, uint existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			uint result = 0u;
			string s = reader.Value.ToString();
			if (DateTime.TryParse(s, out var result2))
			{
				// Text that is not a date falls back to an unsigned integer of seconds, and
				// failure gives 0.
				result = (uint)(result2 - GalneRo.Epoch).TotalSeconds;
			}
			else
			{
				uint.TryParse(s, out result);
			}
			return result;
		}

		public override void WriteJson(JsonWriter writer, uint value, JsonSerializer serializer)
		{
			DateTime epoch = GalneRo.Epoch;
			DateTime dateTime = epoch.AddSeconds(value);
			writer.WriteValue(dateTime.ToString("yyyy-MM-dd"));
		}
	}
}

/*
 * Converts a value to a requested type and reports success as a bool instead of throwing. Convert
 * returns the input unchanged when it already has the target type. It hands JObject and JArray
 * targets to two helpers and sends every other target through a JSON token. The helpers match a
 * few dictionary and list element types, then fall back to parsing a string or the input's
 * ToString text. Any exception they raise is caught by Convert, which then returns false with
 * output left at its default.
 */
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Extension
{
	public static class ConversionExtension
	{
		/// <summary>
		/// Converts the input to TOut: as it is when it already is one, to a JObject or JArray by
		/// the rules below, and otherwise through its JSON value. False when it cannot.
		/// </summary>
		public static bool Convert<T1, TOut>(this T1 input, out TOut output)
		{
			// Set first so that every false return, including one after a caught exception, leaves
			// output at default.
			output = default(TOut);
			try
			{
				if (input == null)
				{
					return false;
				}
				if (input is TOut same)
				{
					output = same;
					return true;
				}
				if (typeof(TOut) == typeof(JObject))
				{
					return ConvertToJObject(input, ref output);
				}
				if (typeof(TOut) == typeof(JArray))
				{
					return ConvertToJArray(input, ref output);
				}
				// A JToken input is used directly rather than serialized again, and ToObject
				// throws when the token cannot map to TOut, which the catch turns into false.
				JToken token = input as JToken ?? JToken.FromObject(input);
				output = token.ToObject<TOut>();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool ConvertToJObject<T1, TOut>(T1 input, ref TOut output)
		{
			var result = false;

			if (input is IDictionary<string, int> inputInt32Obj)
			{
				output = (TOut)(dynamic)JObject.FromObject(inputInt32Obj);
				result = true;
			}
			else if (input is IDictionary<string, double> inputDoubleObj)
			{
				output = (TOut)(dynamic)JObject.FromObject(inputDoubleObj);
				result = true;
			}
			else if (input is IDictionary<string, bool> inputBoolObj)
			{
				output = (TOut)(dynamic)JObject.FromObject(inputBoolObj);
				result = true;
			}
			else if (input is IDictionary<string, string> inputStringObj)
			{
				output = (TOut)(dynamic)JObject.FromObject(inputStringObj);
				result = true;
			}
			else if (input is string str1)
			{
				output = (TOut)(dynamic)JObject.Parse(str1);
				result = true;
			}
			else
			{
				// Dictionaries with other value types land here too: a Dictionary<string, object>
				// prints its type name, so Parse throws and Convert returns false.
				var strTest = input.ToString();

				output = (TOut)(dynamic)JObject.Parse(strTest);
				result = true;
			}
			return result;
		}

		private static bool ConvertToJArray<T1, TOut>(T1 input, ref TOut output)
		{
			var result = false;

			if(input is IList<int> inputIntArr)
			{
				output = (TOut)(dynamic)JArray.FromObject(inputIntArr);
				result = true;
			}
			else if (input is IList<double> inputDoubleArr)
			{
				output = (TOut)(dynamic)JArray.FromObject(inputDoubleArr);
				result = true;
			}
			else if (input is IList<float> inputFloatArr)
			{
				output = (TOut)(dynamic)JArray.FromObject(inputFloatArr);
				result = true;
			}
			else if (input is IList<bool> inputBoolArr)
			{
				output = (TOut)(dynamic)JArray.FromObject(inputBoolArr);
				result = true;
			}
			else if (input is IList<string> inputStringArr)
			{
				output = (TOut)(dynamic)JArray.FromObject(inputStringArr);
				result = true;
			}
			else if (input is string str1)
			{
				output = (TOut)(dynamic)JArray.Parse(str1);
				result = true;
			}
			else
			{
				// The same holds for lists of other element types, such as List<long>, whose
				// ToString text is not a JSON array.
				var strTest = input.ToString();

				output = (TOut)(dynamic)JArray.Parse(strTest);
				result = true;
			}
			return result;
		}

	}
}

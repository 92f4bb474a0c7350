/*
 * Finds positions in a sequence by predicate or by default equality, and writes a sequence to a
 * data store as one JSON array text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension
{
	public static class EnumerableExtensions
	{
		public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			var result = -1;
			try
			{
				// First throws when nothing matches, and the catch maps that, a throwing predicate
				// or a null sequence to -1.
				result = items.Select((val, ndx) => new { val, ndx }).Where(x => predicate(x.val)).Select(x => x.ndx).First();
			}
			catch (Exception)
			{
				result = -1;
			}
			return result;
		}

		public static int IndexOf<T>(this IEnumerable<T> items, T item)
		{
			return items.FindIndex(i => EqualityComparer<T>.Default.Equals(item, i));
		}

		public static void WriteAsJson<T>(this IEnumerable<T> items, IDataStore dataStore)
		{
			// First create a JSON array from enumerable
			var json = JArray.FromObject(items).ToString();

			if (!string.IsNullOrEmpty(json))
			{
				dataStore.Write(json);
			}


		}

	}
}

using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	/// <summary>
	/// Provides a method for performing a deep copy of an object.
	/// A JSON round trip is used to perform the copy, since a memberwise clone method does not copy "complex",
	/// non-primitive members.
	/// </summary>
	public static class ObjectCopier
	{
		/// <summary>
		/// Perform a deep Copy of the object.
		/// </summary>
		/// <typeparam name="T">The type of object being copied.</typeparam>
		/// <param name="source">The object instance to copy.</param>
		/// <returns>The copied object.</returns>
		public static T Clone<T>(T source)
		{
			// A null source yields default(T) without serializing anything.
			T result = default(T);
			if (source != null)
			{
				// BinaryFormatter is gone from .NET, so every type takes the JSON round trip, which
				// copies only what Newtonsoft.Json serializes.
				string temp = JsonConvert.SerializeObject(source);
				result = JsonConvert.DeserializeObject<T>(temp);
			}

			return result;
		}
	}
}

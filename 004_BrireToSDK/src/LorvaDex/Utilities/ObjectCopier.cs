using Newtonsoft.Json;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	/// <summary>
	/// Provides a method for performing a deep copy of an object.
	/// Binary Serialization is used to perform the copy, since a memberwise clone method does not copy "complex",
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
				// Types marked serializable go through the binary formatter; all others fall back
				// to a JSON round trip, which copies only what Newtonsoft.Json serializes.
				if (typeof(T).IsSerializable)
				{
					using (Stream stream = new MemoryStream())
					{
						var formatter = new BinaryFormatter();
						formatter.Serialize(stream, source);
						// The stream must be rewound after writing or deserialization reads from
						// the end.
						stream.Seek(0, SeekOrigin.Begin);
						result = (T)formatter.Deserialize(stream);
					}
				}
				else
				{
					string temp = JsonConvert.SerializeObject(source);
					result = JsonConvert.DeserializeObject<T>(temp);
				}
			}

			return result;
		}
	}
}

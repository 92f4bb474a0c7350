/*
 * Extension forms of LDConvert's struct, byte array and string conversions, each passing its
 * arguments straight through, so bytes.ByteArrayToStruct<T>(4) equals
 * LDConvert.ByteArrayToStruct<T>(bytes, 4).
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public static class StructExtensions
    {
        public static byte[] StructToByteArray<T>(this T value) where T : struct
        {
            return LDConvert.StructToByteArray(value);
        }

        public static T ByteArrayToStruct<T>(this byte[] bytes, int offset = 0) where T : struct
        {
            return LDConvert.ByteArrayToStruct<T>(bytes, offset);
        }

        public static string ByteArrayToString(this byte[] bytes)
        {
            return LDConvert.ByteArrayToString(bytes);
        }
    }
}

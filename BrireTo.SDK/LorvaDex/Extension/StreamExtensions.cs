using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the struct's size in bytes from the stream's position.
        /// </summary>
        public static T ReadStruct<T>(this Stream stream) where T : struct
        {
            return ReadStructWithSizes<T>(stream).value;
        }

        /// <summary>
        /// Reads the struct's size in bytes from the stream's position, and tells that size and
        /// how many bytes the stream had; bytes it lacked read as zeros.
        /// </summary>
        public static (int size, int bytesRead, T value) ReadStructWithSizes<T>(this Stream stream) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            int bytesRead = stream.Read(bytes, 0, bytes.Length);
            return (bytes.Length, bytesRead, LDConvert.ByteArrayToStruct<T>(bytes));
        }

        /// <summary>
        /// Copies up to count bytes from the stream's position to the destination, and tells how
        /// many it copied: fewer when the stream ends first.
        /// </summary>
        public static int CopyBytesTo(this Stream source, Stream destination, int count)
        {
            byte[] buffer = new byte[81920];
            int copied = 0;
            while (copied < count)
            {
                int read = source.Read(buffer, 0, System.Math.Min(buffer.Length, count - copied));
                if (read <= 0)
                {
                    break;
                }
                destination.Write(buffer, 0, read);
                copied += read;
            }
            return copied;
        }

        /// <summary>
        /// Reads up to count bytes from the stream's position: fewer when the stream ends first.
        /// </summary>
        public static byte[] ReadBytes(this Stream stream, int count)
        {
            var ms = new MemoryStream();
            stream.CopyBytesTo(ms, count);
            return ms.ToArray();
        }
    }
}

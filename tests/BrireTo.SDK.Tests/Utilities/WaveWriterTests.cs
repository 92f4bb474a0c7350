/*
 * Checks that WaveWriter writes a 44-byte PCM wave header and fills in the RIFF and data sizes so
 * they match the bytes written once the writer is disposed.
 */
using System;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class WaveWriterTests
    {
        [Fact]
        public void WritesPcmHeaderAndPatchesSizesAfterEachWrite()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            try
            {
                // Two channels, 48000 Hz, 16 bits; the header fields below are checked against
                // these values.
                using (var writer = new WaveWriter(2, 48000, 16, path))
                {
                    writer.WriteData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
                    // Offset 2 and count 2 write only bytes 11 and 12, so 10 data bytes in all.
                    writer.WriteData(new byte[] { 9, 10, 11, 12 }, 2, 2);
                }

                byte[] file = File.ReadAllBytes(path);
                Assert.Equal(44 + 10, file.Length);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(file, 0, 4));
                // The RIFF size is the file length minus 8: 36 header bytes plus 10 data bytes.
                Assert.Equal(36 + 10, BitConverter.ToInt32(file, 4));
                Assert.Equal("WAVE", Encoding.ASCII.GetString(file, 8, 4));
                Assert.Equal(2, BitConverter.ToInt16(file, 22));
                Assert.Equal(48000, BitConverter.ToInt32(file, 24));
                // Byte rate = 48000 samples/s × 2 channels × 2 bytes = 192000.
                Assert.Equal(48000 * 2 * 2, BitConverter.ToInt32(file, 28));
                // Block align = 2 channels × 2 bytes = 4.
                Assert.Equal(4, BitConverter.ToInt16(file, 32));
                Assert.Equal(16, BitConverter.ToInt16(file, 34));
                // The data chunk size at offset 40 counts only the 10 audio bytes.
                Assert.Equal(10, BitConverter.ToInt32(file, 40));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 11, 12 }, file[44..]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

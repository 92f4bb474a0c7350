using System;
using System.IO;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Reads and writes the header of a PCM WAV clip: the 44-byte canonical form is written, and
    /// on reading any chunks between "fmt " and "data" are skipped.
    /// </summary>
    public static class WaveAudio
    {
        public const int HeaderSize = 44;

        /// <summary>
        /// Writes the 44-byte header of a PCM clip with dataSize bytes of samples.
        /// </summary>
        public static void WriteHeader(BinaryWriter writer, int sampleRate, int channels, int bitsPerSample, int dataSize)
        {
            var blockAlign = channels * bitsPerSample / 8;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(HeaderSize - 8 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)bitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
        }

        /// <summary>
        /// The 44-byte header as a stream positioned at its start.
        /// </summary>
        public static Stream CreateHeader(int sampleRate, int channels, int bitsPerSample, int dataSize)
        {
            var ms = new MemoryStream(HeaderSize);
            using (var writer = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                WriteHeader(writer, sampleRate, channels, bitsPerSample, dataSize);
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Reads a header from its "RIFF" tag up to the start of the samples.
        /// </summary>
        public static void ReadHeader(BinaryReader reader, out int sampleRate, out int channels, out int bitsPerSample, out int dataSize)
        {
            var riff = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (riff != "RIFF")
                throw new InvalidDataException("Not a RIFF header.");
            ReadRemainingHeader(reader, out sampleRate, out channels, out bitsPerSample, out dataSize);
        }

        /// <summary>
        /// Reads the rest of a header whose "RIFF" tag was already read, leaving the reader at the
        /// first sample.
        /// </summary>
        public static void ReadRemainingHeader(BinaryReader reader, out int sampleRate, out int channels, out int bitsPerSample, out int dataSize)
        {
            sampleRate = 0;
            channels = 0;
            bitsPerSample = 0;
            reader.ReadInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                throw new InvalidDataException("Not a WAVE header.");
            while (true)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadInt32();
                if (id == "data")
                {
                    dataSize = size;
                    return;
                }
                if (id.Length < 4 || size < 0)
                    throw new InvalidDataException("WAVE header has no data chunk.");
                var skip = size + (size & 1);
                if (id == "fmt ")
                {
                    reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bitsPerSample = reader.ReadInt16();
                    skip -= 16;
                }
                reader.ReadBytes(skip);
            }
        }

        /// <summary>
        /// Copies the numSamples samples that follow a header from the reader to the writer. The
        /// writer's stream is sized by the caller for header plus samples, so the copy fills the
        /// room left in it (or runs to the reader's end when it has no fixed size), and stops
        /// early when the reader ends.
        /// </summary>
        public static void PipeData(BinaryReader reader, BinaryWriter writer, int numSamples)
        {
            if (numSamples <= 0)
                return;
            writer.Flush();
            var output = writer.BaseStream;
            var room = output.CanSeek ? output.Length - output.Position : long.MaxValue;
            var buffer = new byte[81920];
            while (room > 0)
            {
                var read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, room));
                if (read <= 0)
                    break;
                writer.Write(buffer, 0, read);
                room -= read;
            }
            writer.Flush();
        }
    }
}

/*
 * Loads a sound record from an MFC archive and rebuilds it in memory as a WAVE stream; storing is
 * rejected. After four bytes are read, a RIFF header or a fixed block of integer fields fills the
 * format properties. The data size is then bounded by the bytes left in the stream. A header and
 * the audio bytes are written into a new buffer, which becomes DataStream, and the Data property
 * copies it out.
 */
using System;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class SoundRecord : IArchive
    {
        #region Properties
        public int NumSamples { get; set; }
        public int Type { get; set; }
        public int SampleRate { get; set; }
        public int NumBitsPerSample { get; set; }
        public int Channels { get; set; }
        public int DataSize { get; set; }
        public int Id { get; set; }
        public AudioFormat Format { get; set; }
        public Stream DataStream { get; set; }
        /// <summary>
        /// Copies the whole stream from its start and puts Position back, so readers of DataStream
        /// are not disturbed; a null stream gives an empty array.
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (DataStream == null) return new byte[0];
                var pos = DataStream.Position;
                DataStream.Position = 0;
                var b = DataStream.ReadBytes((int)DataStream.Length);
                DataStream.Position = pos;
                return b;
            }
        }
        public long DataOffset { get; set; }
        public int PreRecord { get; set; }
        public float Gain { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// These defaults stand until Serialize replaces them with the values read.
        /// </summary>
        public SoundRecord()
        {
            Format = AudioFormat.Unknown;
            NumBitsPerSample = 16;
            SampleRate = 10240;
            Channels = 1;
        }

        #endregion

        #region Member Functions
        public void Serialize(IArchive ar)
        {
            // Archives of any other type leave the record unchanged.
            var a = ar as MfcArchive;
            if (a != null) Serialize(a);
        }

        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotSupportedException("Storing sound records is not supported.");
            }
            else
            {
                var r = ar.Reader;
                var fileSize = r.ReadBytes(4);
                var fileCode = BitConverter.ToInt32(fileSize, 0);
                // The four bytes were already consumed, so both branches continue from the next
                // field.
                if (Encoding.ASCII.GetString(fileSize) == "RIFF")
                {
                    int rate, chan, bits, dataSize;
                    WaveAudio.ReadRemainingHeader(r, out rate, out chan, out bits, out dataSize);  // reads the remaining fields
                    // The long cast avoids overflow in the multiply; for example, 2048 data bytes
                    // at 16 bits give 2048*8/16 = 1024 samples.
                    NumSamples = bits > 0 ? (int)((long)dataSize * 8 / bits) : 0;
                    Type = 11;
                    SampleRate = rate;
                    NumBitsPerSample = bits;
                    Channels = chan;
                    DataSize = dataSize;
                    Id = 0;
                    Gain = 1;
                }
                else
                {
                    // Seven int32 fields are read in this fixed order.
                    NumSamples = r.ReadInt32();
                    Type = r.ReadInt32();
                    SampleRate = r.ReadInt32();
                    NumBitsPerSample = r.ReadInt32();
                    Channels = r.ReadInt32();
                    DataSize = r.ReadInt32();
                    Id = r.ReadInt32();
                    Gain = 1;
                }
                // A negative size becomes zero, and on a seekable stream the size is cut to the
                // bytes remaining.
                DataSize = DataSize < 0 ? 0 : DataSize;
                var baseStream = r.BaseStream;
                if (baseStream != null && baseStream.CanSeek)
                {
                    var remaining = Math.Max(0L, baseStream.Length - baseStream.Position);
                    if (DataSize > remaining) DataSize = (int)remaining;
                }
                // This keeps DataSize + 44 from overflowing int.
                if (DataSize > int.MaxValue - 44)
                    throw new InvalidDataException("Sound record data size is too large.");
                var l = DataSize + 44;
                // The buffer is fixed in length, so writing past DataSize + 44 bytes throws.
                var memoryStream = new MemoryStream(new byte[l], 0, l, true, true);
                var writer = new BinaryWriter(memoryStream);
                WaveAudio.WriteHeader(writer, SampleRate, Channels, NumBitsPerSample, DataSize);
                WaveAudio.PipeData(r, writer, NumSamples);

                // Rewinding makes readers start at the header.
                memoryStream.Position = 0;
                DataStream = memoryStream;
                Format = AudioFormat.Wave;
            }
        }

        #endregion
    }
}

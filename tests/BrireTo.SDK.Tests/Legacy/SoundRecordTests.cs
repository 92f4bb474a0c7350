/*
 * Loads SoundRecord from MFC-style archives holding either a RIFF wave file or a legacy header
 * followed by raw samples. Both must come back as wave audio with the same samples, while storing
 * is rejected.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Legacy
{
    public class SoundRecordTests
    {
        /// <summary>
        /// Eight bytes, which make four 16-bit mono samples.
        /// </summary>
        private static readonly byte[] Samples = { 1, 0, 2, 0, 0xFF, 0x7F, 0, 0x80 };

        private static SoundRecord Load(Stream archived)
        {
            var sr = new SoundRecord();
            using (var ar = new MfcArchive(archived))
            {
                // The archive reads from the given stream, so Serialize loads the record.
                sr.Serialize((IArchive)ar);
            }
            return sr;
        }

        private static void AssertWave(SoundRecord sr, int rate, byte[] samples)
        {
            Assert.Equal(AudioFormat.Wave, sr.Format);
            using (var r = new BinaryReader(sr.DataStream))
            {
                WaveAudio.ReadHeader(r, out int readRate, out int channels, out int bits, out int dataSize);
                Assert.Equal((rate, 1, 16, samples.Length), (readRate, channels, bits, dataSize));
                // Asking for 100 bytes returns only what remains, so equality also proves nothing
                // follows the samples.
                Assert.Equal(samples, r.ReadBytes(100));
            }
        }

        [Fact]
        public void RiffClipComesBackAsWaveWithSameSamples()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            try
            {
                using (var w = new WaveWriter(1, 8000, 16, path))
                {
                    w.WriteData(Samples, 0, Samples.Length);
                }
                using (var fs = File.OpenRead(path))
                {
                    var sr = Load(fs);
                    // 8 bytes of 16-bit mono audio make 4 samples.
                    Assert.Equal(4, sr.NumSamples);
                    AssertWave(sr, 8000, Samples);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LegacyHeaderClipComesBackAsWaveAndShortDataIsCapped()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // A leading code, then NumSamples, Type, SampleRate, bits, channels, DataSize (claiming
            // more than is left) and Id.
            foreach (var v in new[] { 0, 4, 3, 10240, 16, 1, 1000, 7 })
            {
                w.Write(v);
            }
            w.Write(Samples);
            ms.Position = 0;

            var sr = Load(ms);
            // DataSize is capped at the 8 bytes that actually follow, not the claimed 1000.
            Assert.Equal((4, 3, 7, Samples.Length), (sr.NumSamples, sr.Type, sr.Id, sr.DataSize));
            AssertWave(sr, 10240, Samples);
        }

        [Fact]
        public void StoringThrows()
        {
            // The archive built with true is taken here as one being stored to, and Serialize is
            // expected to throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new SoundRecord().Serialize(new MfcArchive(new MemoryStream(), true)));
        }
    }
}

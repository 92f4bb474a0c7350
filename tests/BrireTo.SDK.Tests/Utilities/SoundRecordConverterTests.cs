/*
 * Checks that SoundRecordConverter and SpartanSoundRecordConverter write each sound record's audio
 * to a file in a "<base>_SR" folder beside the JSON file during serialization, and put the file's
 * relative path in the JSON. A proxy forwards the converters' store calls to real files in a
 * per-test temp folder, which Dispose deletes. The Spartan test also reads the files back on
 * deserialization and checks that names come from the session log's sound-record times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder, and Dispose removes
    /// it afterwards.
    /// </summary>
    public class SoundRecordConverterTests : IDisposable
    {
        /// <summary>The file calls the converters make on their data store provider.</summary>
        public class FileProvider : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case nameof(IDataStoreProvider.GetStream): return File.Open((string)args[0], (FileMode)args[1]);
                    case nameof(IDataStoreProvider.Exists): return File.Exists((string)args[0]);
                    default: throw new NotSupportedException(method.Name);
                }
            }
        }

        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly IDataStoreProvider _provider = DispatchProxy.Create<IDataStoreProvider, FileProvider>();
        /// <summary>
        /// Six bytes, so three 16-bit mono samples in the format the header below describes.
        /// </summary>
        private static readonly byte[] Samples = { 1, 0, 2, 0, 3, 0 };

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        private static Stream Wave(byte[] samples)
        {
            // Puts a header for 8000 Hz, one channel and 16 bits in front of the samples, as one
            // stream.
            return new ConcatenatedStream { WaveAudio.CreateHeader(8000, 1, 16, samples.Length), new MemoryStream(samples) };
        }

        private byte[] Read(string relative) => File.ReadAllBytes(Path.Combine(_dir, relative));

        [Fact]
        public void SoundRecordsAreWrittenAsAudioFilesAndJsonHoldsTheirPaths()
        {
            // Record 0 already has a header, record 1 has only raw data plus rate and size, and
            // record -1 is Ogg data.
            var records = new List<SoundRecord>
            {
                new SoundRecord { Id = 0, Format = AudioFormat.Wave, DataStream = Wave(Samples) },
                // Headerless wave data gets a header from the record's fields.
                new SoundRecord { Id = 1, Format = AudioFormat.Wave, SampleRate = 8000, DataSize = Samples.Length, DataStream = new MemoryStream(Samples) },
                new SoundRecord { Id = -1, Format = AudioFormat.Ogg, DataStream = new MemoryStream(new byte[] { 0x4F, 0x67, 0x67, 0x53 }) },
            };
            // The expected paths match Id 0 to ("T1","A",5) as r_A_T1-5 and Id 1 to ("T2","B",6)
            // as r_B_T2-6. Id -1 takes ("V",7) as r_V_voice-7. The "r" comes from r.json, which
            // also names the r_SR folder.
            var converter = new SoundRecordConverter(_provider, Path.Combine(_dir, "r.json"), true,
                new[] { ("T1", "A", 5), ("T2", "B", 6) }, new[] { ("V", 7) });

            // The audio files are written as a side effect of serialization; the JSON holds only a
            // DataStream path per record.
            string json = JsonConvert.SerializeObject(records, converter);

            var paths = new[] { Path.Combine("r_SR", "r_A_T1-5.wav"), Path.Combine("r_SR", "r_B_T2-6.wav"), Path.Combine("r_SR", "r_V_voice-7.ogg") };
            Assert.Equal(JsonConvert.SerializeObject(paths.Select(p => new { DataStream = p })), json);
            var wave = Read(paths[0]);
            // Record 1 gets a header built from its own fields, so its file matches record 0's
            // byte for byte.
            Assert.Equal(wave, Read(paths[1]));
            using (var r = new BinaryReader(new MemoryStream(wave)))
            {
                WaveAudio.ReadHeader(r, out int rate, out int channels, out int bits, out int size);
                Assert.Equal((8000, 1, 16, Samples.Length), (rate, channels, bits, size));
                // Asking for 100 bytes returns only the six samples, which shows the file ends
                // right after the data.
                Assert.Equal(Samples, r.ReadBytes(100));
            }
            // Ogg data is written unchanged, with the .ogg extension.
            Assert.Equal(new byte[] { 0x4F, 0x67, 0x67, 0x53 }, Read(paths[2]));
        }

        [Fact]
        public void SpartanSoundRecordsAreNumberedByLogTimeAndReadBack()
        {
            var rec = new SpartanRecord();
            // One Run entry and two SoundRec entries. Each entry is eight bytes: the time as a
            // uint and then the type as a uint.
            foreach (var (time, type) in new[] { (0u, SpartanSLogType.Run), (3661u, SpartanSLogType.SoundRec), (3725u, SpartanSLogType.SoundRec) })
            {
                rec.SessionLog.Add(new SessionLogEntry_t(BitConverter.GetBytes(time).Concat(BitConverter.GetBytes((uint)type)).ToArray()));
            }
            rec.SoundRecords.Add(new SpartanSoundRecord(Wave(Samples)));
            rec.SoundRecords.Add(new SpartanSoundRecord(Wave(new byte[] { 9, 0 })));
            string baseName = Path.Combine(_dir, "s.json");
            // Only SoundRec times give stamps. 3661 s is 1 h 1 min 1 s, hence "01.01.01", and 3725
            // s is 1 h 2 min 5 s, hence "01.02.05". The records are numbered 1 and 2 in order.
            var stamps = SpartanSoundRecordConverter.CreateAudioRecordTimeStampsArray(rec);

            string json = JsonConvert.SerializeObject(rec.SoundRecords, new SpartanSoundRecordConverter(_provider, baseName, true, stamps));

            var paths = new[] { Path.Combine("s_SR", "s_01.01.01_SOUND.1.wav"), Path.Combine("s_SR", "s_01.02.05_SOUND.2.wav") };
            Assert.Equal(JsonConvert.SerializeObject(paths), json);
            // The 44-byte header plus the two data bytes.
            Assert.Equal(44 + 2, Read(paths[1]).Length);
            // Deserializing with the same converter reads each file back into a stream that
            // includes its header.
            var back = JsonConvert.DeserializeObject<List<SpartanSoundRecord>>(json, new SpartanSoundRecordConverter(_provider, baseName, true, stamps));
            Assert.Equal(new long[] { 44 + Samples.Length, 44 + 2 }, back.Select(b => b.DataStream.Length));
            // The read-back streams are closed before Dispose deletes the folder.
            back.ForEach(b => b.DataStream.Dispose());
        }
    }
}

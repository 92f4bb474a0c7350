/*
 * Tests SlmTranslator and SlmBlockParser on archives that SlmArchive writes into a temp folder
 * unique to each test instance. Levels are stored as linear values and read back in decibels, so
 * 1e9 becomes 90 dB. Run times are a tenth of the stored count, so 600 gives 60 seconds. The tests
 * cover one record with time history, splitting a two-record archive, the agency option, bad and
 * obsolete files, metadata from a .meta file, interval history, audio and RT60 averaging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.SDK.Tests.Slm
{
    public class SlmTranslatorTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test instance in its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "slm_" + Guid.NewGuid().ToString("N"));

        public SlmTranslatorTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TranslatesSettingsOverallAndTimeHistoryIntoDecibels()
        {
            // The TimeHistory pairs give two records: 70 and 80 dB, then 60 and 50 dB.
            string path = SlmArchive.Write(_dir, "one.slmdl", SlmArchive.Record("1234567", SlmArchive.Settings(), SlmArchive.Overall(), TimeHistory(1e7f, 1e8f, 1e6f, 1e5f)));

            var (reply, info) = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.Success, reply.Response);
            var rec = Assert.IsType<SlmRecord>(Assert.Single(info.RecordList).Record);
            Assert.Equal("1234567", rec.SerialNumber);
            Assert.Equal(MeterType.LxT, rec.MeterType);
            Assert.Equal(IntegrationMethod.Linear, rec.Integration);
            Assert.Equal(DetectorId.Fast, rec.Detector);
            // The overall block's linear level of 1e9 is 10·log10(1e9) = 90 dB, and its fast max
            // of 1e10 is 100 dB.
            Assert.Equal(90f, rec.Leq, 3);
            Assert.Equal(90f, rec.LAeq, 3);
            Assert.Equal(100f, rec.Max, 3);
            Assert.Equal(60f, rec.RunTime, 3);
            Assert.Equal(2, rec.THMngr.NumTHRecords);
            // Values are rounded to three places so small float differences don't fail the
            // comparison.
            Assert.Equal(new[] { 70f, 80f }, rec.THMngr.THRecs[0].THFloatVals.Select(v => (float)Math.Round(v, 3)));
            Assert.Equal(new[] { 60f, 50f }, rec.THMngr.THRecs[1].THFloatVals.Select(v => (float)Math.Round(v, 3)));
        }

        [Fact]
        public void SplitsAnArchiveOfTwoRecordsIntoFilesBesideIt()
        {
            // This record's overall level of 1e6 is expected to read as 60 dB.
            byte[] second = SlmArchive.Record("2222222", SlmArchive.Settings(s => { s.SlmDetector.data = (int)DetectorNdx.Impulse; return s; }),
                SlmArchive.Overall(o => { o.a.linear.level = 1e6f; return o; }));
            string path = SlmArchive.Write(_dir, "two.ldbin", SlmArchive.Record("1111111", SlmArchive.Settings(), SlmArchive.Overall()), second);

            // Called with false, the translator reports MultiRecord and writes each record to its
            // own file: the archive's name with _1 or _2 added.
            var (reply, info) = new SlmTranslator().TranslateFileComplete(path, false);

            Assert.Equal(ServiceResponse.MultiRecord, reply.Response);
            Assert.True(File.Exists(Path.Combine(_dir, "two_1.ldbin")));
            Assert.True(File.Exists(Path.Combine(_dir, "two_2.ldbin")));
            var recs = info.RecordList.Select(r => (SlmRecord)r.Record).ToList();
            Assert.Equal(new[] { "1111111", "2222222" }, recs.Select(r => r.SerialNumber));
            // Each record takes its own settings and overall blocks.
            Assert.Equal(new[] { DetectorId.Fast, DetectorId.Impulse }, recs.Select(r => r.Detector));
            Assert.Equal(new[] { 90f, 60f }, recs.Select(r => (float)Math.Round(r.LAeq, 3)));
        }

        [Fact]
        public void TranslatesARecordWithTheAgencyOption()
        {
            byte[] record = SlmArchive.Record("1234567", SlmArchive.Settings(), SlmArchive.Overall());
            // Bit 27 is set alongside DataLogging at the options field's offset, which
            // Marshal.OffsetOf finds so the write follows the struct layout. The test expects this
            // to turn on HasAgencyApprovalOption.
            BitConverter.GetBytes((uint)PurchasedOption.DataLogging | 1u << 27).CopyTo(record, (int)Marshal.OffsetOf<DataFileHeader_t>("options"));

            var (reply, info) = new SlmTranslator().TranslateFileComplete(SlmArchive.Write(_dir, "agency.slmdl", record));

            Assert.Equal(ServiceResponse.Success, reply.Response);
            var agency = ((SlmRecord)Assert.Single(info.RecordList).Record).AgencyInfo;
            Assert.True(agency.HasAgencyApprovalOption);
            Assert.Equal(string.Empty, agency.MicrophoneInfo);
            Assert.Equal("Invalid", agency.SealValidString);
        }

        [Fact]
        public void RejectsAFileWithoutTheArchiveHeader()
        {
            string path = Path.Combine(_dir, "bad.slmdl");
            // 64 zero bytes lack the archive's leading values, so the file is refused and no
            // records are listed.
            File.WriteAllBytes(path, new byte[64]);

            var (reply, info) = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.BadFileFormat, reply.Response);
            Assert.Contains("is not a valid ldbin file", reply.Message);
            Assert.Empty(info.RecordList);
        }

        [Fact]
        public void RejectsFirmwareOlderThan22()
        {
            // Write stamps 2.1.0 over the record's own 2.2.0, and the translator rejects that as
            // obsolete firmware.
            string path = SlmArchive.Write(_dir, "old.slmdl", SlmArchive.Record("1234567", SlmArchive.Settings()), version: "2.1.0");

            var (reply, _) = new SlmTranslator().TranslateFileExtractProperties(path);

            Assert.Equal(ServiceResponse.ObsoleteFirmware, reply.Response);
        }

        [Fact]
        public void AppendsMetadataWithManifestThatIsReadBackAndCleared()
        {
            string path = SlmArchive.Write(_dir, "meta.slmdl", SlmArchive.Record("1234567", SlmArchive.Settings(), SlmArchive.Overall()));
            long meterDataLength = new FileInfo(path).Length;
            // The .meta file shares the archive's base name.
            File.WriteAllText(Path.ChangeExtension(path, ".meta"), "{\"User\":\"Ann\",\"Location\":\"Hall\"}");

            // The first translation takes in the .meta values: it deletes the .meta file and makes
            // the archive longer.
            var (first, _) = new SlmTranslator().TranslateFileComplete(path);
            Assert.Equal(ServiceResponse.Success, first.Response);
            Assert.False(File.Exists(Path.ChangeExtension(path, ".meta")));
            Assert.True(new FileInfo(path).Length > meterDataLength);

            // A new translator reads the values back from the appended data, including a manifest
            // that lists the Overall block.
            var (second, info) = new SlmTranslator().TranslateFileComplete(path);
            Assert.Equal(ServiceResponse.Success, second.Response);
            var rec = (SlmRecord)info.RecordList[0].Record;
            Assert.Equal("Ann", rec.User);
            Assert.Equal("Hall", rec.Location);
            Assert.Contains(rec.MetaRec.ManifestBlock.BlockList, b => b.BlockTag == BlockTag.Overall);

            Assert.True(new SlmTranslator().ClearExistingMetadata(path));
            // Clearing cuts the file back to the length of the meter data alone.
            Assert.Equal(meterDataLength, new FileInfo(path).Length);
        }

        [Fact]
        public void DecodesFullAndSimpleMeasurementHistoryRecords()
        {
            var parser = new SlmBlockParser(false);
            var rec = new SlmRecord { ObaBandWidth = ObaBandwidth.FullOctave, Integration = IntegrationMethod.Linear };

            slm2 full = SlmArchive.NewSlm2();
            full.a.linear.level = 1e6f;
            full.count = 50;
            byte[] fullBytes = LDConvert.StructToByteArray(full);
            // Two full slm2 records are fed back to back, with dataLen and numRecords matching
            // them.
            parser.ProcessBlockIntervals(new MemoryStream(fullBytes.Concat(fullBytes).ToArray()), rec,
                new BlockInfo { type = BlockTag.Interval, dataLen = 2 * fullBytes.Length, numRecords = 2 });

            var simple = new SlmLevels_t { count = 20 };
            simple.MHslm.level = 1e4f;
            // Each full-octave band follows the simple levels as a Level_t at 1e3.
            var bands = Enumerable.Range(0, GalneRo.FullOctaveBins).SelectMany(i => LDConvert.StructToByteArray(new Level_t { level = 1e3f }));
            byte[] simpleBytes = LDConvert.StructToByteArray(simple).Concat(bands).ToArray();
            parser.ProcessBlockIntervals(new MemoryStream(simpleBytes), rec,
                new BlockInfo { type = BlockTag.MHSimple, dataLen = simpleBytes.Length, numRecords = 1 });

            // 1e6 gives 60 dB for both full records and 1e4 gives 40 dB for the simple one. Counts
            // of 50 and 20 give run times of 5 and 2.
            Assert.Equal(new[] { 60f, 60f, 40f }, rec.Intervals.Select(i => (float)Math.Round(i.Leq, 3)));
            Assert.Equal(new[] { 5f, 5f, 2f }, rec.Intervals.Select(i => i.RunTime));
            // A band level of 1e3 reads as 30 dB.
            Assert.Equal(30f, SlmConvert.ToDecibels(rec.Intervals[2].AnyData.octave[0].linear.level), 3);
        }

        [Fact]
        public void InsertsWaveAudioIntoTheSessionLog()
        {
            var wav = new MemoryStream();
            // A header for 8000 Hz mono 16-bit audio with 200 data bytes, followed by those bytes.
            WaveAudio.CreateHeader(8000, 1, 16, 200).CopyTo(wav);
            wav.Write(Enumerable.Range(1, 200).Select(b => (byte)b).ToArray(), 0, 200);
            var rec = new SlmRecord();

            new SlmTranslator().InsertAudioIntoSlmRecord(rec, wav.ToArray());

            SoundRecord sound = Assert.Single(rec.SessionLog.AudioData);
            Assert.Equal(AudioFormat.Wave, sound.Format);
            Assert.Equal(8000, sound.SampleRate);
            // 200 bytes of 16-bit mono audio make 100 samples, and Data keeps the whole file,
            // header included.
            Assert.Equal(100, sound.NumSamples);
            Assert.Equal(wav.ToArray(), sound.Data);
        }

        [Fact]
        public void AveragesRt60OverTheDecaysTheMetadataLeavesIncluded()
        {
            var rec = new SlmRecord { Rt60SaveAll = 1 };
            // Three decays, each with its T20 at sample 5 and marked for averaging.
            foreach (float t20 in new[] { 1f, 2f, 4f })
            {
                var decay = new EventInfo { Id = rec.Events.Count };
                decay.T2.SubType = MeasureSubType.Sample;
                decay.T2.IncludeInAvg = true;
                decay.T2.Rt60.stSpl.stSam.data[Rt60Metrics_t.T20Row].sample[5] = t20;
                rec.Events.Add(decay);
            }
            // The test expects this metadata entry for decay 2 to make Rt60CalcData leave that
            // decay out of the average.
            rec.MetaRec.Rt60DecayBlock.Decays.Add(new Rt60DecayInfo(2, true));

            new SlmTranslator().Rt60CalcData(rec, -1);

            Assert.False(rec.Events[2].T2.IncludeInAvg);
            // Only the values 1 and 2 remain, so the average is 1.5 over a count of 2.
            Assert.Equal(1.5f, rec.P1.Rx.T2.Rt60.stAvg.stSam.data[Rt60Metrics_t.T20Row].sample[5]);
            Assert.Equal(2, rec.P1.Rx.T2.AverageCount);
        }

        private static byte[] TimeHistory(params float[] values)
        {
            var payload = new List<byte>();
            // Values are read in pairs. The first of each pair becomes a TimeHistory_t level with
            // timestamp 1000 plus its index, and the second follows as a raw float.
            for (int i = 0; i < values.Length; i += 2)
            {
                payload.AddRange(LDConvert.StructToByteArray(new TimeHistory_t { timestamp = (uint)(1000 + i), level = values[i] }));
                payload.AddRange(BitConverter.GetBytes(values[i + 1]));
            }
            // The block's record count is the number of pairs.
            return SlmArchive.Block(BlockTag.TimeHist, payload.ToArray(), (uint)(values.Length / 2));
        }
    }
}

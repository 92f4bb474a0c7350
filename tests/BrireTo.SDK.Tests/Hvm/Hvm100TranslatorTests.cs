/*
 * Builds synthetic HVM100 files byte by byte and checks what
 * Hvm100Translator.TranslateFileComplete makes of them. Record lays out one record: a Setup_t at
 * the front, per-slot samples from offset 56 and a Summary_t at offset 1976 with a BCD date and
 * time. Write joins records and appends a "Version:" tag followed by a float. The tests translate
 * with merging off, on or both, and check split and merge, time stamps, unit and dB conversion,
 * exposure figures and the .meta side file, all against the level scaling described on Record.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.SDK.Tests.Hvm
{
    public class Hvm100TranslatorTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own new folder, which Dispose deletes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("hvm").FullName;
        private static readonly DateTime Start = new DateTime(2024, 1, 15, 10, 0, 0);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The tens digit goes in the high nibble and the units in the low one, e.g. 24 gives
        /// 2*16+4 = 36, i.e. 0x24.
        /// </summary>
        private static byte Bcd(int v) => (byte)(v / 10 * 16 + v % 10);

        /// <summary>
        /// One 2560-byte record with 60 s slots. A raw level v decodes to 2^(v/512) m/s²: the summary
        /// holds Aeq X = aeq, Y = aeq - 512 (half), Z = aeq + 512 (double), peaks aeq + 512.
        /// </summary>
        private static byte[] Record(DateTime start, short runSeconds, byte register, short aeq,
            OperatingMode mode = OperatingMode.HandArm, HvmUnits units = HvmUnits.M_PerSecSq,
            ReferenceLevel dbRef = ReferenceLevel.R10e_5, IntMethod integration = IntMethod.None)
        {
            var rec = new byte[2560];
            // EachRecordTakesItsOwnMarkerShiftAndStartTime overwrites this marker byte with 53 for
            // a record whose data is shifted one byte.
            var setup = new Setup_t
            {
                startOfRecord = 52, mode = (byte)mode, averaging = (byte)IntervalTimeEnum.Min1,
                integration = (byte)integration, selectedUnits = (byte)units, dbReference = (byte)dbRef,
                sumX = 140, sumY = 140, sumZ = 100, storepeak = (byte)StorePeakEn.Off,
                sensitivityMantX = 1000, sensitivityMantY = 1000, sensitivityMantZ = 1000,
            };
            LDConvert.StructToByteArray(setup).CopyTo(rec, 0);
            // One slot per full 60 s, so 120 s gives two slots; each slot takes 8 bytes of four
            // shorts, e.g. slot 1, axis 2 sits at 56 + 8 + 4 = 68.
            for (int slot = 0; slot < runSeconds / 60; slot++)
            {
                for (int axis = 0; axis < 4; axis++)
                {
                    BitConverter.GetBytes(aeq).CopyTo(rec, 56 + slot * 8 + axis * 2);
                }
            }
            // For aeq 1536 (8 m/s²), half is 1024 (4 m/s²) and dbl is 2048 (16 m/s²).
            short half = (short)(aeq - 512), dbl = (short)(aeq + 512);
            // RunSeconds keeps only the remainder, e.g. 120 s is stored as 2 minutes and 0
            // seconds.
            var summary = new Summary_t
            {
                Year = Bcd(start.Year % 100), Month = Bcd(start.Month), Day = Bcd(start.Day),
                Hour = Bcd(start.Hour), Minute = Bcd(start.Minute), Second = Bcd(start.Second),
                AeqXaxis = aeq, AeqYaxis = half, AeqZaxis = dbl, AeqSum = aeq,
                AmpXaxis = dbl, AmpYaxis = dbl, AmpZaxis = dbl, AmpSum = dbl,
                AminXaxis = half, AmaxXaxis = dbl, AvdvX = aeq, AvdvY = aeq, AvdvZ = aeq, AvdvSum = aeq,
                RunSeconds = (short)(runSeconds % 60), RunMinutes = (short)(runSeconds / 60), FileID = register,
            };
            LDConvert.StructToByteArray(summary).CopyTo(rec, 1976);
            return rec;
        }

        private string Write(params byte[][] records)
        {
            string path = Path.Combine(_dir, "run.hvm1");
            // The float after the tag becomes the record's FwVersion when no .meta file gives one.
            var trailer = Encoding.ASCII.GetBytes("Version:").Concat(BitConverter.GetBytes(1.5f));
            File.WriteAllBytes(path, records.SelectMany(r => r).Concat(trailer).ToArray());
            return path;
        }

        [Fact]
        public void TwoRecordsBackToBackTranslateToTwoRecordsOrOneMerged()
        {
            // The second whole-body record starts exactly where the first ends: 120 s at X 8, then
            // 60 s at X 4.
            string path = Write(Record(Start, 120, 1, 1536, OperatingMode.WholeBody),
                Record(Start.AddSeconds(120), 60, 2, 1024, OperatingMode.WholeBody));

            var (reply, file) = new Hvm100Translator().TranslateFileComplete(path, false);
            Assert.Equal(ServiceResponse.Success, reply.Response);
            var recs = file.RecordList.Select(r => (HvmRecord)r.Record).ToList();
            Assert.Equal(new[] { 2, 1 }, recs.Select(r => r.HVMSampleData.Count));
            HvmRecord first = recs[0];
            // With no .meta file, the serial part between the underscores is empty; compare
            // HVM1_01234_R3 in the side-car test.
            Assert.Equal("HVM1__R1", first.FileName);
            Assert.Equal(1.5f.ToString(), first.FwVersion);
            Assert.Equal(Start, first.MeasStartTime);
            Assert.Equal(120, first.RunTimeSeconds);
            // Samples are stamped at the end of their 60 s slot, so the second one falls 120 s in.
            Assert.Equal(Start.AddSeconds(120), first.HVMSampleData[1].TimeStamp);
            Assert.Equal(8f, first.HVMSampleData[0].RmsX, 4);
            Assert.Equal(8f, first.OvAeqX, 4);
            // The X figure is 1.4 × 8 = 11.2.
            Assert.Equal(11.2f, first.AeqkX, 4);
            Assert.Equal(6.0206f, first.OvCFmpX, 3);                       // 20 log10(16 / 8)
            Assert.Equal(8 * Math.Sqrt(120 / 28800.0), first.A8X, 4);     // hand-arm A(8)
            Assert.Equal(16 * Math.Sqrt(120 / 28800.0), first.WholeBodyA8, 4); // Z (k 1.0) beats 1.4 * X

            (reply, file) = new Hvm100Translator().TranslateFileComplete(path, true);
            Assert.Equal(ServiceResponse.Success, reply.Response);
            var merged = (HvmRecord)Assert.Single(file.RecordList).Record;
            Assert.Equal("1 to 2", merged.FileRegNum);
            Assert.Equal(180, merged.RunTimeSeconds);
            Assert.Equal(3, merged.NumberOfTimeSlots);
            Assert.Equal(Start.AddSeconds(180), merged.HVMSampleData[2].TimeStamp);
            // Energy-weighted over time: (60·16 + 120·64) / 180 = 48, and its root is about 6.93.
            Assert.Equal(Math.Sqrt((60 * 16 + 120 * 64) / 180.0), merged.OvAeqX, 4);
            // Z runs at 16 and then 8, so (60·64 + 120·256) / 180 = 192, root about 13.86, times
            // √(1/160) gives about 1.10.
            Assert.Equal(Math.Sqrt((60 * 64 + 120 * 256) / 180.0) * Math.Sqrt(180 / 28800.0), merged.WholeBodyA8, 4); // merged Z
            Assert.EndsWith("MergeResult: " + string.Format(Resources.GIDS_successfullyMergedRecords, 2), reply.Message);
        }

        [Fact]
        public void RecordsWithAGapAreNotMerged()
        {
            // The second record starts at 121 s, one second after the first ends, which rules out
            // merging.
            string path = Write(Record(Start, 120, 1, 1536), Record(Start.AddSeconds(121), 60, 2, 1536));

            var (reply, file) = new Hvm100Translator().TranslateFileComplete(path, true);

            Assert.Equal(2, file.RecordList.Count);
            Assert.Equal(new[] { "1", "2" }, file.RecordList.Select(r => ((HvmRecord)r.Record).FileRegNum));
            Assert.Contains(Resources.GIDS_recordsCannotBeMerged + Environment.NewLine + Environment.NewLine
                + Resources.GIDS_noRecordsMerged, reply.Message);
        }

        [Theory]
        [InlineData(HvmUnits.M_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None, 8.0)]
        [InlineData(HvmUnits.Cm_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None, 800.0)]
        [InlineData(HvmUnits.Ft_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None, 26.24672)]
        [InlineData(HvmUnits.Inch_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None, 314.9608)]
        [InlineData(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None, 0.8157729)]
        [InlineData(HvmUnits.dB, ReferenceLevel.R10e_6, IntMethod.None, 138.0618)]   // 20 log10(8 / 1e-6)
        [InlineData(HvmUnits.dB, ReferenceLevel.R10e_5, IntMethod.Single, 158.0618)] // 20 log10(0.8 / 1e-8)
        public void LevelsAreGivenInTheRecordsUnits(HvmUnits units, ReferenceLevel dbRef, IntMethod integration, double expected)
        {
            // One slot at level 8 m/s², so the expected values are 8 converted into each unit,
            // e.g. 8 / 0.3048 ≈ 26.247 ft/s² and 8 / 9.80665 ≈ 0.8158 g.
            string path = Write(Record(Start, 60, 1, 1536, units: units, dbRef: dbRef, integration: integration));

            var (reply, file) = new Hvm100Translator().TranslateFileComplete(path, false);

            Assert.Equal(ServiceResponse.Success, reply.Response);
            var rec = (HvmRecord)Assert.Single(file.RecordList).Record;
            // The tolerance scales with the value, one part in 100 000.
            Assert.Equal(expected, rec.HVMSampleData[0].RmsX, expected * 1e-5);
            Assert.Equal(expected, rec.OvAeqX, expected * 1e-5);
        }

        /// <summary>
        /// dB level of an m/s² value against a 1e-5 reference unless another is given.
        /// </summary>
        private static double Db(double v, double aref = 1e-5) => 20 * Math.Log10(v / aref);

        [Fact]
        public void EachRecordTakesItsOwnMarkerShiftAndStartTime()
        {
            byte[] first = Record(Start, 120, 1, 1536);
            // A zero byte goes in at offset 56, which pushes the samples and summary one byte
            // later and drops the record's last byte, and the marker then says so.
            first = first.Take(56).Append((byte)0).Concat(first.Skip(56)).Take(2560).ToArray(); // marker 53: shifted a byte
            first[0] = 53;
            string path = Write(first, Record(Start.AddSeconds(300), 60, 2, 1024));

            var recs = new Hvm100Translator().TranslateFileComplete(path, false).Item2.RecordList.Select(r => (HvmRecord)r.Record).ToList();

            Assert.Equal(new[] { Start, Start.AddSeconds(300) }, recs.Select(r => r.MeasStartTime));
            Assert.Equal(new[] { 120, 60 }, recs.Select(r => r.RunTimeSeconds));
            // Levels 1536 and 1024 decode to 8 and 4 m/s², so the shifted first record was read at
            // the right offsets.
            Assert.Equal(new[] { 8f, 4f }, recs.Select(r => r.OvAeqX));
            Assert.Equal(new[] { 1705312800u, 1705313100u }, recs.Select(r => r.StartTimeSeconds)); // seconds from 1970-01-01
        }

        [Fact]
        public void DbWholeBodyFiguresAreWorkedOutInMpss()
        {
            // The records are in dB, but the expected figures are worked out in m/s² and converted
            // only at the end.
            string path = Write(Record(Start, 120, 1, 1536, OperatingMode.WholeBody, HvmUnits.dB),
                Record(Start.AddSeconds(120), 60, 2, 1024, OperatingMode.WholeBody, HvmUnits.dB));

            var rec = (HvmRecord)new Hvm100Translator().TranslateFileComplete(path, false).Item2.RecordList[0].Record;
            Assert.Equal(Db(1.4 * 8), rec.AeqkX, 1e-3);
            Assert.Equal(Db(16 * Math.Sqrt(120 / 28800.0)), rec.WholeBodyA8, 1e-3);

            rec = (HvmRecord)new Hvm100Translator().TranslateFileComplete(path, true).Item2.RecordList[0].Record;
            double x = Math.Sqrt((120 * 64 + 60 * 16) / 180.0), z = Math.Sqrt((120 * 256 + 60 * 64) / 180.0);
            Assert.Equal(Db(x), rec.OvAeqX, 1e-3);
            Assert.Equal(Db(1.4 * x), rec.AeqkX, 1e-3);
            // The merged VDV combines each record's summary VDV (8 and 4) as the fourth root of
            // their summed fourth powers.
            Assert.Equal(Db(Math.Pow(8 * 8 * 8 * 8 + 4 * 4 * 4 * 4, 0.25)), rec.OvVdvX, 1e-3);
            Assert.Equal(Db(z * Math.Sqrt(180 / 28800.0)), rec.WholeBodyA8, 1e-3);
        }

        [Fact]
        public void MergedIntegratedDbHandArmRecordGetsItsA8Again()
        {
            // Integrated dB hand-arm records; levels 1536 and 2048 become 0.8 and 1.6 after
            // integration.
            string path = Write(Record(Start, 120, 1, 1536, units: HvmUnits.dB, integration: IntMethod.Single),
                Record(Start.AddSeconds(120), 60, 2, 2048, units: HvmUnits.dB, integration: IntMethod.Single));

            var rec = (HvmRecord)new Hvm100Translator().TranslateFileComplete(path, true).Item2.RecordList[0].Record;

            // x = √((76.8 + 153.6) / 180) = √1.28 ≈ 1.131, and a8 ≈ 1.131 × 0.0791 ≈ 0.0894.
            double x = Math.Sqrt((120 * 0.8 * 0.8 + 60 * 1.6 * 1.6) / 180.0), a8 = x * Math.Sqrt(180 / 28800.0); // levels / 10
            // Integrated dB figures use the 1e-8 reference.
            Assert.Equal(Db(a8, 1e-8), rec.A8X, 1e-3);
            // Worked from a8 in m/s², not from its dB figure: 100 × (0.0894 / 2.5)² ≈ 0.128.
            Assert.Equal(100 * Math.Pow(a8 / 2.5, 2), rec.PE_Sum, 1e-4);
            // 8 × (2.5 / 1.131)² ≈ 39.1.
            Assert.Equal(8 * Math.Pow(2.5 / x, 2), rec.A8ExpX, 1e-3);
        }

        [Fact]
        public void MetaSideCarSetsTheRecordAndKeepsDefaultsForMissingKeys()
        {
            string path = Write(Record(Start, 60, 3, 1536));
            string meta = Path.ChangeExtension(path, ".meta");
            // The side file shares the data file's name with a .meta extension.
            File.WriteAllText(meta, "{\"Model\":\"HVM100\",\"SerialNumber\":\"01234\",\"FirmwareVersion\":\"2.1\","
                + "\"User\":\"Ann\",\"DisplayLimitLine\":true,\"LimitLineValue\":2.5}");

            var (reply, file) = new Hvm100Translator().TranslateFileComplete(path, false);

            var rec = (HvmRecord)Assert.Single(file.RecordList).Record;
            // The file name is built from the .meta serial number and the register byte 3.
            Assert.Equal((MeterType.HVM100, "2.1", "Ann", "HVM1_01234_R3"), (rec.MeterType, rec.FwVersion, rec.User, rec.FileName));
            Assert.True(rec.DisplayLimitLine);
            Assert.Equal(2.5, rec.LimitLineValue);

            // LimitLineValue is absent here, so it stays at its default of 0.
            File.WriteAllText(meta, "{\"Model\":\"HVM100\",\"DisplayLimitLine\":true}");
            (reply, file) = new Hvm100Translator().TranslateFileComplete(path, false);
            Assert.Equal(ServiceResponse.Success, reply.Response);
            rec = (HvmRecord)Assert.Single(file.RecordList).Record;
            Assert.True(rec.DisplayLimitLine);
            Assert.Equal(0, rec.LimitLineValue);
            // A path with no file behind it gives BadFileName.
            Assert.Equal(ServiceResponse.BadFileName, new Hvm100Translator().TranslateFileComplete(path + "x", false).Item1.Response);
        }
    }
}

/*
 * Builds the measurement as nested byte layers. Block wraps a payload in a start-tag header and a
 * CRC footer, Section puts a file-info header before its blocks, and Write stores one section per
 * file. Overall lays down fixed defaults, then lets the caller's callbacks rewrite the settings
 * and overall structs before they are serialised. WriteFile writes the folder under a src
 * subfolder and packs it beside it. The public constants are the values the translator tests
 * expect back, so changing one changes what those tests check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.Tests.Spartan
{
    /// <summary>
    /// Writes the section files of one Spartan measurement (an unpacked .ld7 folder) with the
    /// project's structs and CRC: an overall section of the block-walk layout, a session log,
    /// notes, a time history and one sound recording. A test may change the settings and overall
    /// blocks before they are written, and give the daily community noise block.
    /// </summary>
    internal static class SpartanTestFolder
    {
        /// <summary>
        /// Start time in seconds; the time history records are expected back at Start × 1000 ms
        /// plus one second per record.
        /// </summary>
        public const uint Start = 1700000000;
        public const uint RunTime = 60;
        /// <summary>
        /// These are written into the overall detectors as power times RunTime and are expected
        /// back as dB.
        /// </summary>
        public const float LAeq = 80f;
        public const float LCeq = 83f;
        public const float LApk = 110f;
        /// <summary>
        /// Stored in the time history as hundredths of a dB in a short, so 79.5 becomes 7950.
        /// </summary>
        public static readonly float[] ThLAeq = { 79.5f, 80.25f, 81f };
        /// <summary>
        /// Four 16-bit samples at two bytes each, so the recording's data is eight bytes.
        /// </summary>
        public static readonly short[] Samples = { 0, 1200, -1200, 32000 };

        /// <summary>
        /// Used only to look up the start and end tags of each block type.
        /// </summary>
        private static readonly SpartanRecordParser Tags = new SpartanRecordParser();

        /// <summary>
        /// The folder of one measurement starting at start (seconds), with one note block per note
        /// ("first note", "second note" unless given), the measurement settings, overall data and
        /// daily noise block passed through settings, overall and daily when given, and its time
        /// history in section version thVersion (4 or 5).
        /// </summary>
        public static string Write(string parent, string name, TimeHistoryMetricFlags thFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LApk, uint start = Start, string[] notes = null,
            Func<MeasSettingsSpartan_t, MeasSettingsSpartan_t> settings = null, int thVersion = 5, Func<OverallDataSpartan_t, OverallDataSpartan_t> overall = null, DailyNoise_t daily = default)
        {
            string dir = Path.Combine(parent, name);
            Directory.CreateDirectory(dir);
            // The overall section takes the folder's name, not the name OVERALL.BIN.
            File.WriteAllBytes(Path.Combine(dir, "OVERALL.BIN"), Overall(name, thFlags, start, settings, overall, daily));
            // One session-log block holds two eight-byte entries: a run at start and a stop by
            // timer RunTime seconds later.
            File.WriteAllBytes(Path.Combine(dir, "SLOG"), Section("SLOG", BlockTagSpartan.SessionLog, 1,
                Block(BlockTagSpartan.SessionLog, 1, Entry(start, SpartanSLogType.Run, SpartanSLogCause.Local), Entry(start + RunTime, SpartanSLogType.Stop, SpartanSLogCause.Timer))));
            // Each note gets its own block, holding only its UTF-8 bytes with no terminator or
            // length.
            File.WriteAllBytes(Path.Combine(dir, "NOTE"), Section("NOTE", BlockTagSpartan.Notes, 1,
                (notes ?? new[] { "first note", "second note" }).Select(n => Block(BlockTagSpartan.Notes, 1, Encoding.UTF8.GetBytes(n))).ToArray()));
            File.WriteAllBytes(Path.Combine(dir, "TIMEHIST"), TimeHistory(thFlags, start, thVersion));
            // The recording file is the plain WAV bytes followed by a footer with CRC 0 and no
            // block header.
            File.WriteAllBytes(Path.Combine(dir, "SREC1.wav"), Wave(parent).Concat(Footer(BlockTagSpartan.SoundRecords, 0)).ToArray());
            return dir;
        }

        /// <summary>
        /// The folder packed into one file by the project's own packer.
        /// </summary>
        public static string WriteFile(string parent, string name, TimeHistoryMetricFlags thFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LApk, uint start = Start, string[] notes = null,
            Func<MeasSettingsSpartan_t, MeasSettingsSpartan_t> settings = null, int thVersion = 5, Func<OverallDataSpartan_t, OverallDataSpartan_t> overall = null, DailyNoise_t daily = default)
        {
            // The folder goes under parent/src so that the packed file can take the path
            // parent/name.
            string dir = Write(Path.Combine(parent, "src"), name, thFlags, start, notes, settings, thVersion, overall, daily);
            string file = Path.Combine(parent, name);
            SpartanDirectoryToFile.TranslateDirectory(dir, file);
            return file;
        }

        public static byte[] Wave(string dir)
        {
            // Goes through a temporary file because WaveWriter writes to a path, and the file is
            // deleted once read. Tests call this again to get the expected bytes, so equal samples
            // must give equal output.
            string path = Path.Combine(dir, Guid.NewGuid() + ".wav");
            using (var writer = new WaveWriter(1, 8000, 16, path))
            {
                // Each short becomes two bytes, so the four samples give eight bytes.
                byte[] data = Samples.SelectMany(BitConverter.GetBytes).ToArray();
                writer.WriteData(data, 0, data.Length);
            }
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        private static byte[] Overall(string name, TimeHistoryMetricFlags thFlags, uint start, Func<MeasSettingsSpartan_t, MeasSettingsSpartan_t> edit,
            Func<OverallDataSpartan_t, OverallDataSpartan_t> changeOverall, DailyNoise_t daily)
        {
            // Model 821 and serial 12345 are what the translator tests and the meter storage path
            // expect.
            var device = new DeviceInfoSpartan_t { Model = "821", SerialNumber = "12345", FWVersion = "2.3.0", HWVersion = "B", Manufacturer = "Test", Options = new uint[8] };
            var settings = new MeasSettingsSpartan_t
            {
                Dos1Enable = PropOnOff_t.PROP_ON,
                Dos1Title = "ISO",
                // Stored as the original id (0 for 3 dB), which the parser shifts to the dB value.
                Dos1ExchangeRate = 0,
                Dos1CriterionLevel = 85f,
                Dos1CriterionTime = 8,
                Dos1ShiftTime = 8f,
                TimeHistoryEnable = PropOnOff_t.PROP_ON,
                TimeHistoryPeriod = 1,
                LNEnable = PropOnOff_t.PROP_ON,
                LNPerc1 = 10f,
                LNPerc2 = 50f,
                LNPerc3 = 90f,
                TimeHistFlags1 = thFlags,
            };
            // Three detectors, each with its linear level seeded at 0, and four empty TWA entries.
            var overall = new OverallDataSpartan_t
            {
                detectors = Enumerable.Range(0, 3).Select(_ => Detectors(0)).ToArray(),
                twa = new Twa_t[4],
                startTime = start,
                stopTime = start + RunTime,
                overallCount = RunTime,
            };
            // 80 dB is 10^8 in power, so the stored level is 6 × 10^9; 83 dB gives about 1.2 ×
            // 10^10.
            overall.detectors[0].linear.level = Power(LAeq) * RunTime;
            overall.detectors[1].linear.level = Power(LCeq) * RunTime;
            // The peak holds the plain power rather than a sum over the run time, and its time is
            // 30 s into the run.
            overall.detectors[0].peak.max = Power(LApk);
            overall.detectors[0].peak.tmax = start + 30;
            // 48 bands, with band i seeded at linear level i so that the bands differ.
            var oba = new ObaData48Bins_t { oba = Enumerable.Range(0, 48).Select(i => Detectors(i)).ToArray() };
            var excd = new ExcdDataSpartan_t { excd = new ExceedanceDataRecordSpartan_t[5] };
            // Only the first of the five exceedance records holds data.
            excd.excd[0] = new ExceedanceDataRecordSpartan_t { count = 2, duration = 7 };
            // The first Ln value, 85.5, is checked by the translator tests.
            var ln = new LnDataSpartan_t { lnData = new[] { 85.5f, 80f, 75f, 0f, 0f, 0f } };
            var preCal = new PrePostCalSpartan_v2_t { date = start - 100, cal_level = 114f, sensitivity = -26f };
            // With no callback the null-conditional gives null and the defaults stand; a callback
            // sees the detector levels already set.
            overall = changeOverall?.Invoke(overall) ?? overall;

            // The block order and versions here set the layout the parser walks, and the settings
            // callback is applied at this point. The daily block is written even when none is
            // given, as a default struct, and the profile and range blocks are zero-filled at four
            // bytes per point.
            return Section(name, BlockTagSpartan.Overall, (int)SpartanFileBlockVersion.Overall8,
                Block(BlockTagSpartan.DeviceInfo, 1, LDConvert.StructToByteArray(device)),
                Block(BlockTagSpartan.SystemSettings, 3, LDConvert.StructToByteArray(new SysSettingsSpartan_t())),
                Block(BlockTagSpartan.MeasSettings, 3, LDConvert.StructToByteArray(edit == null ? settings : edit(settings))),
                Block(BlockTagSpartan.Overall, 2, LDConvert.StructToByteArray(overall)),
                Block(BlockTagSpartan.OBA, 2, LDConvert.StructToByteArray(oba)),
                Block(BlockTagSpartan.Excd, 1, LDConvert.StructToByteArray(excd)),
                Block(BlockTagSpartan.LnConfig, 1, LDConvert.StructToByteArray(new LnStatConfig_t { binsPerdB = 10, lowerdB = 20f, upperdB = 150f })),
                Block(BlockTagSpartan.Ln, 1, LDConvert.StructToByteArray(ln)),
                Block(BlockTagSpartan.Daily, 1, LDConvert.StructToByteArray(daily)),
                Block(BlockTagSpartan.ProfileData, 1, new byte[4 * SpartanConstants.ProfileGraphPoints]),
                Block(BlockTagSpartan.RangeData, 1, new byte[4 * SpartanConstants.RangeDataSize]),
                Block(BlockTagSpartan.PreCal, 2, LDConvert.StructToByteArray(preCal)));
        }

        private static byte[] TimeHistory(TimeHistoryMetricFlags thFlags, uint start, int version)
        {
            // Any version other than 4 gets the version 5 overhead; both carry three records at a
            // period of one second.
            byte[] overhead = version == 4
                ? LDConvert.StructToByteArray(new TimeHistoryBlockOverheadV4_t { blockTimeStamp = start, period = 1f, metricEnabledFlags = thFlags, numRecords = (uint)ThLAeq.Length })
                : LDConvert.StructToByteArray(new TimeHistoryBlockOverheadV5_t { blockTimeStamp = start, period = 1f, metricEnabledFlags = thFlags, numRecords = (uint)ThLAeq.Length });
            // A record starts with its flags: 2 bytes in version 4, 4 bytes in version 5.
            byte[] records = ThLAeq.SelectMany(l => (version == 4 ? BitConverter.GetBytes((ushort)0) : BitConverter.GetBytes(0u))
                    .Concat(BitConverter.GetBytes((short)(l * 100)))
                    .Concat(thFlags.HasFlag(TimeHistoryMetricFlags.LApk) ? BitConverter.GetBytes((short)((l + 20) * 100)) : new byte[0]))
                .ToArray();
            // Each record holds its flags, then LAeq in hundredths, then LApk as the level plus 20
            // dB in hundredths when that flag is set, so 79.5 gives 7950 and 9950. The section and
            // its one block share the version.
            return Section("TIMEHIST", BlockTagSpartan.TimeHist, version,
                Block(BlockTagSpartan.TimeHist, version, overhead.Concat(records).ToArray()));
        }

        private static DetectorTs_t Detectors(int seed)
        {
            // The seed goes only into the linear level, and the other time weightings stay zero.
            return new DetectorTs_t { linear = new LevelTs_t { level = seed }, peak = new LevelTs_t(), slow = new LevelTs_t(), fast = new LevelTs_t(), impulse = new LevelTs_t() };
        }

        private static float Power(float db)
        {
            // dB to power: 80 dB gives 10^8.
            return (float)Math.Pow(10, db / 10);
        }

        private static byte[] Entry(uint time, SpartanSLogType type, SpartanSLogCause cause)
        {
            // Eight bytes per entry: four for the time and two each for the type and the cause.
            return BitConverter.GetBytes(time).Concat(BitConverter.GetBytes((ushort)type)).Concat(BitConverter.GetBytes((ushort)cause)).ToArray();
        }

        private static byte[] Section(string name, BlockTagSpartan tag, int ver, params byte[][] blocks)
        {
            byte[] body = blocks.SelectMany(b => b).ToArray();
            // size counts only the body, not this header.
            var header = new FileInfoHeaderSpartan_t { name = name, tag = Tags.GetBlockStartTag(tag), ver = ver, size = body.Length };
            return LDConvert.StructToByteArray(header).Concat(body).ToArray();
        }

        private static byte[] Block(BlockTagSpartan tag, int ver, params byte[][] parts)
        {
            byte[] payload = parts.SelectMany(p => p).ToArray();
            var header = new BlockHeaderSpartan_t { starttag = Tags.GetBlockStartTag(tag), ver = ver, length = payload.Length };
            // The CRC starts from 0 and covers only the payload, not the header.
            return LDConvert.StructToByteArray(header).Concat(payload).Concat(Footer(tag, Crc.Crc16(0, payload))).ToArray();
        }

        private static byte[] Footer(BlockTagSpartan tag, int crc)
        {
            return LDConvert.StructToByteArray(new BlockFooterSpartan_t { crc = crc, endtag = Tags.GetBlockEndTag(tag) });
        }
    }
}

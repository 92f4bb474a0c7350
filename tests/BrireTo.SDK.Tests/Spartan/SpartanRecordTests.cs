/*
 * Exercises SpartanRecord end to end. Each test writes a fixture file into its own temporary
 * folder through SpartanTestFolder, runs SpartanTranslator over it, and checks the record's JSON
 * views, edit-band recalculation, saved edits, audio metadata, and noise and dose arithmetic
 * against values worked by hand. The Db helper turns a power ratio into decibels, so expected
 * strings are built from the same formulas the comments describe. Recording streams are disposed
 * right after translation, before the folder is removed.
 */
using System;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Spartan
{
    public class SpartanRecordTests : IDisposable
    {
        /// <summary>
        /// A GUID-suffixed folder per instance; xUnit builds a new instance for each test, so no
        /// two tests share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "spartan-rec-" + Guid.NewGuid());

        public SpartanRecordTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive, so every fixture file the test wrote goes with the folder.
            Directory.Delete(_dir, true);
        }

        private static SpartanRecord Translate(string file)
        {
            // Fails the test unless translation reports Success, and Single then requires exactly
            // one record in the list.
            var result = new SpartanTranslator().TranslateFileComplete(file);
            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            var rec = (SpartanRecord)result.Item2.RecordList.Single().Record;
            // Releases each recording's data stream, since callers use only the record's fields
            // and JSON.
            rec.SoundRecords.ToList().ForEach(s => s.DataStream.Dispose());
            return rec;
        }

        private static float Db(double power)
        {
            // Converts a power ratio to decibels: Db(0.5) is about -3.01 and Db(60) is about
            // 17.78.
            return (float)(10 * Math.Log10(power));
        }

        [Fact]
        public void OverallJsonCarriesTheLevelsAndDoseTheFileHolds()
        {
            // Channel 1 (85 dB, 8 h, 3 dB exchange) measured 88 dB over 4 h.
            string file = SpartanTestFolder.WriteFile(_dir, "23111401.ld7", overall: o =>
            {
                // Level is stored as linear power, 10^8.8 for 88 dB, over 14400 seconds.
                o.twa[0] = new Twa_t { level = (float)Math.Pow(10, 8.8), time = 4 * 3600 };
                return o;
            });
            SpartanRecord rec = Translate(file);

            var root = rec.GetOverallDataJson()["OverallFile"];
            var overall = root["overallData"];
            Assert.Equal("80.0", (string)overall["LAeq"]);
            Assert.Equal("83.0", (string)overall["LCeq"]);
            // The same LAeq formatted for the German locale takes a decimal comma.
            Assert.Equal("80,0", rec.FormatValueLocalized(rec.LAeq, locale: "de-DE"));
            Assert.Equal("110.0 dB", (string)overall["LApk"]);
            // SEL adds 10 log 60 s to the 80 dB level, giving "97.8 dB", which matches the
            // one-minute RunTime below.
            Assert.Equal($"{80 + Db(60):F1} dB", (string)overall["SEL"]);
            Assert.Equal(2, (int)overall["SPL1Count"]);
            Assert.Equal("00:01:00", (string)root["summary"]["RunTime"]);
            Assert.Equal("114.00 dB", (string)root["summary"]["Pre-CalibrationLevel"]);
            Assert.Contains("85.5 dB", (string)root["Statistics"]["LN1"]);
            Assert.Equal("10.0", (string)root["settings"]["meas"]["LN1"]);
            Assert.Equal("ISO", (string)root["settings"]["MeasProps"]["TAG_DOS1_TITLE"]);
            // TWA = 88 + 10 log(4/8) dB, dose = 100 % * 4/8 * 10^(3/10).
            Assert.Equal("88.0 dB", (string)root["dose"]["Dose1Lavg"]);
            // 88 - 3.01 gives "85.0 dB".
            Assert.Equal($"{88 + Db(0.5):F1} dB", (string)root["dose"]["Dose1TWA"]);
            // 50 × 1.995 gives "99.8%"; GetDose returns the same figure unformatted, checked to
            // one decimal.
            Assert.Equal($"{50 * Math.Pow(10, 0.3):F1}%", (string)root["dose"]["Dose1DOSE"]);
            Assert.Equal(50 * Math.Pow(10, 0.3), rec.GetDose(), 1);
            // Session log entries appear in order, Run then Stop.
            Assert.Equal(new[] { "Run", "Stop" }, rec.GetSessionLogRecords()["SessionLog"].Select(e => (string)e["Type"]));
        }

        [Fact]
        public void TimeHistoryWindowGivesItsRowsWithTheMetricColumns()
        {
            SpartanRecord rec = Translate(SpartanTestFolder.WriteFile(_dir, "23111402.ld7"));

            // Window that starts at row 1 with stop index 3.
            JObject window = rec.GetTimeHistoryRecords(1, 3);

            Assert.Equal(new[] { "timestamp", "flags", "LAeq", "LApk" }, window["Metrics"].Select(m => (string)m));
            Assert.Equal("dB", (string)window["Units"]["LAeq"]);
            var rows = window["Data"].Select(r => r.Select(v => (double)v).ToArray()).ToArray();
            // Timestamps are epoch milliseconds one second apart, and every cell is read back as a
            // double.
            Assert.Equal(new[] { 1700000001000, 0, 80.25, 100.25 }, rows[0]);
            Assert.Equal(new[] { 1700000002000, 0, 81.0, 101.0 }, rows[1]);
            // Without a stop the window runs to the last row.
            Assert.Equal(window["Data"].ToString(), rec.GetTimeHistoryRecords(1)["Data"].ToString());

            // A row read without a metric mapping, in a record that has none, keeps its time and
            // flags; the headers come from the record's flag word.
            var bare = new SpartanRecord { TimeHistoryMetricFlags = TimeHistoryMetricFlags.LAeq };
            // Decodes a four-byte row with a null metric mapping under the LAeq flag.
            bare.TimeHistory.Add(TimeHistoryEntry_t.Deserialize_v3(SpartanTestFolder.Start, new MemoryStream(new byte[] { 0, 0, 0x1A, 0x1F }), null, TimeHistoryMetricFlags.LAeq, 4));
            JObject bareWindow = bare.GetTimeHistoryRecords();
            Assert.Equal(new[] { "timestamp", "flags", "LAeq" }, bareWindow["Metrics"].Select(m => (string)m));
            // Only the timestamp, SpartanTestFolder.Start in ms, and zero flags come out, although
            // the header still lists LAeq.
            Assert.Equal(new[] { 1700000000000, 0.0 }, bareWindow["Data"].Single().Select(v => (double)v));
        }

        [Fact]
        public void EditBandAddedAndRemovedChangesTheModifiedFiguresAndBack()
        {
            SpartanRecord rec = Translate(SpartanTestFolder.WriteFile(_dir, "23111403.ld7"));
            // Times of the first and third rows bound every recalculation below.
            long first = (long)rec.TimeHistory[0].TimestampMs, last = (long)rec.TimeHistory[2].TimestampMs;
            rec.RecalculateModifiedSection();
            // Baseline taken before any edit; after the band is removed the JSON must match this
            // string exactly.
            string before = rec.GetModifiedDataJson().ToString();
            float[] th = SpartanTestFolder.ThLAeq;
            // With no edits the modified LAeq is the energy mean of the fixture's three row
            // levels.
            Assert.Equal($"{Db(th.Average(l => Math.Pow(10, l / 10))):F1} dB", (string)rec.GetModifiedDataJson()["OverallFile"]["overallData"]["LAeq"]);

            // A 10 dB offset on the second row.
            rec.MetaRec.EditBandBlock.EditBands.Add(1, new EditBandInfo(1, EditBandAction.Offset, 2, first + 1000, 2, first + 1000, 10f));
            // Rows are given as 2 to 2, matching the band; the expected LAeq below shows the
            // offset lands on th[1].
            rec.ModEditBandInRecord(2, 2, 10f);
            rec.RecalculateModifiedSectionFromTimes(first, last);
            var changed = rec.GetModifiedDataJson()["OverallFile"]["overallData"];
            // The second level's power is multiplied by 10 (+1 in the exponent, i.e. +10 dB)
            // before the three are averaged.
            Assert.Equal($"{Db((Math.Pow(10, th[0] / 10) + Math.Pow(10, th[1] / 10 + 1) + Math.Pow(10, th[2] / 10)) / 3):F1} dB", (string)changed["LAeq"]);
            Assert.Equal(10f, (float)rec.GetEditBands().Single()["Offset"]);

            rec.MetaRec.EditBandBlock.EditBands.Remove(1);
            // Called without an offset after the band leaves the block, which returns the figures
            // to the baseline.
            rec.ModEditBandInRecord(2, 2);
            rec.RecalculateModifiedSectionFromTimes(first, last);
            Assert.Equal(before, rec.GetModifiedDataJson().ToString());
            Assert.Empty(rec.GetEditBands());
        }

        [Fact]
        public void EditsAreWrittenToTheFileAndSeenByTheNextTranslation()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111404.ld7");
            SpartanRecord rec = Translate(file);
            // The band is only added in memory. The second translation finding it shows it is
            // written out along with the update calls below.
            rec.MetaRec.EditBandBlock.EditBands.Add(1, new EditBandInfo(1, EditBandAction.Remove, 2, 0, 3, 0, 0f));

            rec.UpdateChartInfo(new JObject { ["zoom"] = 2 });
            rec.UpdateUserFields("Dana", "Survey", "Roof", "windy");

            // A fresh translation of the same path, so every value checked must come from the
            // file.
            SpartanRecord again = Translate(file);
            Assert.Equal(new JObject { ["User"] = "Dana", ["JobDescription"] = "Survey", ["Location"] = "Roof", ["Notes"] = "windy" }, again.GetUserFields());
            Assert.Equal(2, (int)again.GetChartInfo()["zoom"]);
            Assert.Equal(3, (int)again.GetEditBands().Single()["End"]);
        }

        [Fact]
        public void AudioDataAndSettingsGiveTheRecordingsLengthDepthAndRate()
        {
            // Skips the Translate helper so GetAudioData runs while the recording stream is still
            // open; the stream is disposed right after.
            var rec = (SpartanRecord)new SpartanTranslator().TranslateFileComplete(SpartanTestFolder.WriteFile(_dir, "23111406.ld7")).Item2.RecordList.Single().Record;
            JObject audio = rec.GetAudioData();
            rec.SoundRecords.Single().DataStream.Dispose();

            // The one recording, 16-bit at 8000 Hz: its WAV stream at 16000 bytes a second.
            Assert.Equal(new JObject { ["0"] = new JObject { ["length"] = SpartanTestFolder.Wave(_dir).Length * 1000 / 16000 } }.ToString(), audio.ToString());
            JObject meas = rec.GetMeasSettingsAsJson();
            Assert.Equal("16-bit", (string)meas["SoundRecFormat"]);
            Assert.Equal("8000 Hz", (string)meas["SoundRecSampleRate"]);
        }

        [Fact]
        public void CommunityNoiseFromKnownHourlyLevelsMatchesTheHandValues()
        {
            // Day 07-19 (Ldn day to 22), evening 19-22, night 22-07. Measured: day hours at 60
            // and 70 dB, one evening hour at 55 dB and one night hour at 50 dB.
            var daily = new DailyNoise_t
            {
                Ldn_Day = 3600 * 1.1e7f, T_Ldn_Day = 7200, Ldn_Night = 3600 * 1e5f, T_Ldn_Night = 3600,
                Lden_Day = 3600 * 1.1e7f, T_Lden_Day = 7200, Lden_Eve = 3600 * (float)Math.Pow(10, 5.5), T_Lden_Eve = 3600,
                Lden_Night = 3600 * 1e5f, T_Lden_Night = 3600,
            };
            // Accumulators hold seconds × linear power. 1.1e7 × 3600 over 7200 s averages 5.5e6,
            // the 60/70 dB day mean of about 67.4 dB. 1e5 is 50 dB, and 10^5.5 is 55 dB.
            string file = SpartanTestFolder.WriteFile(_dir, "23111405.ld7", daily: daily, settings: s =>
            {
                // Period starts are seconds since midnight: 07:00, 19:00 and 22:00.
                s.DayTime = 7 * 3600;
                s.EveningTime = 19 * 3600;
                s.NightTime = 22 * 3600;
                s.EveningPenalty = 5f;
                s.NightPenalty = 10f;
                return s;
            });
            SpartanRecord rec = Translate(file);

            Assert.Equal(Db(5.5e6), rec.GetLdnDay(), 2);
            Assert.Equal(50f, rec.GetLdnNight(), 2);
            // Ldn: 15 day hours at the day mean, 9 night hours 10 dB up.
            Assert.Equal(Db((15 * 5.5e6 + 9 * 1e6) / 24), rec.GetLdn(), 2);
            // Lden: 12 day hours, 3 evening hours 5 dB up, 9 night hours 10 dB up.
            Assert.Equal(Db((12 * 5.5e6 + 3 * 1e6 + 9 * 1e6) / 24), rec.GetLden(), 2);
            Assert.Equal(55f, rec.GetLdenEve(), 2);
        }

        [Fact]
        public void DoseCalculationsMatchTheHandValues()
        {
            var rec = new SpartanRecord();
            Assert.Equal(88 + Db(0.5), rec.CalculateTwa(88f, 4 * 3600, 8 * 3600, 10f), 3);
            Assert.Equal(50 * Math.Pow(10, 0.3), rec.CalculateDose(88f, 4 * 3600, 8 * 3600, 10f, 85f), 2);
            // Projected over the full 8 h the dose doubles, to about 199.5 %.
            Assert.Equal(100 * Math.Pow(10, 0.3), rec.CalculateProjectedDose(88f, 8 * 3600, 8 * 3600, 10f, 85f), 2);
            // For 88 dB over 4 of 8 hours, LEP,d matches the TWA figure.
            Assert.Equal(88 + Db(0.5), rec.CalculateLepd(88f, 4 * 3600, 8 * 3600), 3);
            Assert.Equal(301, rec.GetLnBinFromLevel(50f));
            // A 50 dB level maps to bin 301, and a negative level falls to bin 0.
            Assert.Equal(0, rec.GetLnBinFromLevel(-5f));

            // An hour of 100 dB seconds sums past 32 bits of dose and still averages to 100 dB.
            var accum = new Twa_t();
            for (int i = 0; i < 3600; i++)
            {
                rec.addTwaSampleAccum(100f, ref accum, 0f, 3);
            }
            // ToDecibels turns the accumulated linear level back into dB.
            Assert.Equal(100f, accum.level.ToDecibels(), 2);

            var twa = new Twa_t();
            rec.addTwaSample(90f, ref twa, 0f, 3);
            Assert.Equal(90f, twa.level.ToDecibels(), 2);
            rec.addTwaSample(80f, ref twa, 0f, 3);
            // Mean of the two samples' powers, 1e9 and 1e8, which is about 87.4 dB.
            Assert.Equal(Db((1e9 + 1e8) / 2), twa.level.ToDecibels(), 2);
            rec.removeTwaSample(80f, ref twa, 0f, 3);
            // Taking the 80 dB sample back out restores the single-sample level.
            Assert.Equal(90f, twa.level.ToDecibels(), 2);
        }
    }
}

/*
 * Checks that three recording mergers, SpartanFileMerger, M730FileMerge and Mx21FileMerge, combine
 * two Spartan recordings into one file in time order, or refuse them with each merger's own
 * message. Source recordings are written into a per-test temporary directory by SpartanTestFolder,
 * through Recording, which adjusts the settings to suit each merger. Merge gives the synchronous
 * Spartan merger and the two asynchronous ones a single awaitable call. The merged file is then
 * translated with SpartanTranslator to check its session log, notes and time history. Further
 * cases cover missing sections, mismatched settings, overlapping run times, missing inputs and an
 * existing output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Spartan
{
    public class SpartanFileMergeTests : IDisposable
    {
        private const uint Start = SpartanTestFolder.Start;
        /// <summary>
        /// The late recording starts 40 s after the early one ends, so the two never overlap.
        /// </summary>
        private const uint Later = Start + SpartanTestFolder.RunTime + 40;

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "spartan-merge-" + Guid.NewGuid());

        public SpartanFileMergeTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The Spartan merger returns its result directly and is wrapped in a completed task; any
        /// name other than "Spartan" or "M730" goes to the X21 merger.
        /// </summary>
        private static Task<JObject> Merge(string merger, string in1, string in2, string output)
        {
            switch (merger)
            {
                case "Spartan": return Task.FromResult(new SpartanFileMerger().MergeFiles(in1, in2, output));
                case "M730": return new M730FileMerge().MergeFiles(in1, in2, output);
                default: return new Mx21FileMerge().MergeFiles(in1, in2, output);
            }
        }

        /// <summary>
        /// A recording as the merger expects it. The 730 and X21 mergers undo the parser's +3 shift
        /// of the dose exchange rates before writing, so theirs are recordings the parser shifts
        /// (all four dosimeters in a preset configuration); SpartanFileMerger writes the rates as
        /// read. The X21 merger writes time history version 5, the others version 4.
        /// </summary>
        private string Recording(string merger, string name, uint start, Func<MeasSettingsSpartan_t, MeasSettingsSpartan_t> change = null)
        {
            return SpartanTestFolder.WriteFile(_dir, name, start: start, notes: new[] { name + " note" }, thVersion: merger == "Mx21" ? 5 : 4, settings: m =>
            {
                if (merger != "Spartan")
                {
                    m.Dos1ExchangeRate = m.Dos2ExchangeRate = m.Dos3ExchangeRate = m.Dos4ExchangeRate = ExchangeRateId_t.offset;
                    m.Dos1ConfigSelect = m.Dos2ConfigSelect = m.Dos3ConfigSelect = m.Dos4ConfigSelect = (int)MeasConfig.PreWarnOSHA;
                }
                // The caller's change runs after the merger-specific preset, so it can override
                // the preset fields.
                return change == null ? m : change(m);
            });
        }

        [Theory]
        [InlineData("Spartan", ServiceResponse.SuccessWithParseError)] // its overall section leaves out the Ln, daily, profile and range blocks
        [InlineData("M730", ServiceResponse.Success)]
        [InlineData("Mx21", ServiceResponse.Success)]
        public async Task TwoRecordingsOneAfterTheOtherMergeIntoOneRecordInTimeOrder(string merger, ServiceResponse response)
        {
            string early = Recording(merger, "early.ld7", Start);
            string late = Recording(merger, "late.ld7", Later);
            string merged = Path.Combine(_dir, "merged.ld7");

            // The late file is passed first, yet the assertions below expect early-first order, so
            // the merger orders the inputs by time itself.
            JObject result = await Merge(merger, late, early, merged);

            // The merger's own message is shown if the merge reports failure.
            Assert.True((bool)result["Result"], (string)result["Message"]);
            Assert.Equal("Files merged successfully", (string)result["Message"]);
            var translated = new SpartanTranslator().TranslateFileComplete(merged);
            Assert.True(translated.Item1.Response == response, translated.Item1.Message);
            var rec = (SpartanRecord)translated.Item2.RecordList.Single().Record;
            Assert.Equal(Start, rec.StartTimeSeconds);
            // Both recordings' session entries are kept, each with its start and its end after
            // RunTime.
            Assert.Equal(new[] { Start, Start + SpartanTestFolder.RunTime, Later, Later + SpartanTestFolder.RunTime }, rec.SessionLog.Select(e => e.Timestamp));
            // Every merger keeps one note block a note.
            Assert.Equal("early.ld7 notelate.ld7 note", string.Concat(rec.Notes));
            Assert.Equal(SpartanTestFolder.ThLAeq.Concat(SpartanTestFolder.ThLAeq), rec.TimeHistory.Select(t => t.Laeq));
            // Each recording contributes three time history entries one second apart.
            Assert.Equal(new ulong[] { 1700000000000, 1700000001000, 1700000002000, 1700000100000, 1700000101000, 1700000102000 }, rec.TimeHistory.Select(t => t.TimestampMs));
            // Both inputs have the same time history, and an energy average of equal levels is
            // that level, so the merged LAeq equals one recording's LAeq.
            Assert.Equal(SpartanTestFolder.LAeq, rec.LAeq, 2);
        }

        [Fact]
        public void SpartanFileMergerOfAFileWithoutNotesAndOneWithTwoKeepsTheTwoNotes()
        {
            // Write returns the recording's source directory; removing its NOTE file and repacking
            // it yields an early file with no notes.
            string dir = SpartanTestFolder.Write(Path.Combine(_dir, "src"), "early.ld7", start: Start, thVersion: 4);
            File.Delete(Path.Combine(dir, "NOTE"));
            string early = Path.Combine(_dir, "early.ld7");
            SpartanDirectoryToFile.TranslateDirectory(dir, early);
            // The late file keeps SpartanTestFolder's default notes, which the assertion expects
            // to be "first note" and "second note".
            string late = SpartanTestFolder.WriteFile(_dir, "late.ld7", start: Later, thVersion: 4);
            string merged = Path.Combine(_dir, "merged.ld7");

            Assert.True((bool)new SpartanFileMerger().MergeFiles(early, late, merged)["Result"]);
            var rec = (SpartanRecord)new SpartanTranslator().TranslateFileComplete(merged).Item2.RecordList.Single().Record;
            Assert.Equal(new[] { "first note", "second note" }, rec.Notes);
        }

        [Theory]
        [InlineData("M730", "SLOG")]
        [InlineData("M730", "TIMEHIST")]
        [InlineData("Spartan", "SLOG")]
        [InlineData("Spartan", "TIMEHIST")]
        public async Task MergeOfARecordingWithoutASectionKeepsTheOthers(string merger, string section)
        {
            string early = Recording(merger, "early.ld7", Start);
            // Recording leaves each source directory under src/<name>; one section file is removed
            // there and the directory is repacked over the early file.
            string dir = Path.Combine(_dir, "src", "early.ld7");
            File.Delete(Path.Combine(dir, section));
            SpartanDirectoryToFile.TranslateDirectory(dir, early);
            string late = Recording(merger, "late.ld7", Later);
            string merged = Path.Combine(_dir, "merged.ld7");

            JObject result = await Merge(merger, early, late, merged);

            Assert.True((bool)result["Result"], (string)result["Message"]);
            var rec = (SpartanRecord)new SpartanTranslator().TranslateFileComplete(merged).Item2.RecordList.Single().Record;
            if (section == "SLOG")
            {
                // Without the early SLOG, only the late recording's two session entries remain.
                Assert.Equal(new[] { Later, Later + SpartanTestFolder.RunTime }, rec.SessionLog.Select(e => e.Timestamp));
            }
            else
            {
                // Without the early TIMEHIST, only the late recording's time history remains.
                Assert.Equal(SpartanTestFolder.ThLAeq, rec.TimeHistory.Select(t => t.Laeq));
            }
        }

        [Theory]
        [InlineData("Spartan", "No virtual dosimeter settings match")]
        [InlineData("M730", "Time History settings mismatch.")]
        [InlineData("Mx21", "Measurement History settings mismatch.")]
        public async Task RecordingsWithDifferentSettingsAreRefusedWithTheCodesMessage(string merger, string message)
        {
            // The X21 merger is made to disagree on measurement history, the others on the time
            // history period, to match the mismatch message each one gives.
            Func<MeasSettingsSpartan_t, MeasSettingsSpartan_t> change = m =>
            {
                if (merger == "Mx21")
                {
                    m.MeasHistEnable = PropOnOff_t.PROP_ON;
                }
                else
                {
                    m.TimeHistoryPeriod = 2;
                }
                return m;
            };
            string early = Recording(merger, "early.ld7", Start);
            string late = Recording(merger, "late.ld7", Later, change);
            string merged = Path.Combine(_dir, "merged.ld7");

            JObject result = await Merge(merger, early, late, merged);

            Assert.False((bool)result["Result"]);
            // Trailing whitespace is trimmed before the message is compared.
            Assert.Equal(message, ((string)result["Message"]).TrimEnd());
            // A refused merge leaves no output file.
            Assert.False(File.Exists(merged));
        }

        [Theory]
        [InlineData("Spartan", "Files overlap")]
        [InlineData("M730", "File run times overlap.")]
        [InlineData("Mx21", "")] // a failed base check gives no message of its own
        public async Task OverlappingRecordingsAreRefused(string merger, string message)
        {
            string early = Recording(merger, "early.ld7", Start);
            // The late recording starts halfway through the early one's run.
            string late = Recording(merger, "late.ld7", Start + SpartanTestFolder.RunTime / 2);
            string merged = Path.Combine(_dir, "merged.ld7");

            JObject result = await Merge(merger, early, late, merged);

            Assert.False((bool)result["Result"]);
            Assert.Equal(message, ((string)result["Message"]).TrimEnd());
            Assert.False(File.Exists(merged));
        }

        [Theory]
        [InlineData("M730")]
        [InlineData("Mx21")]
        public async Task MissingInputOrExistingOutputThrows(string merger)
        {
            string early = Recording(merger, "early.ld7", Start);
            string late = Recording(merger, "late.ld7", Later);
            string missing = Path.Combine(_dir, "missing.ld7");

            // The ParamName names the argument that failed: the first input, the second input, or
            // an output path that already exists.
            Assert.Equal("in1", (await Assert.ThrowsAsync<ArgumentException>(() => Merge(merger, missing, late, Path.Combine(_dir, "m1.ld7")))).ParamName);
            Assert.Equal("in2", (await Assert.ThrowsAsync<ArgumentException>(() => Merge(merger, early, missing, Path.Combine(_dir, "m2.ld7")))).ParamName);
            // Using the existing late file as the output triggers the mergeFile check.
            Assert.Equal("mergeFile", (await Assert.ThrowsAsync<ArgumentException>(() => Merge(merger, early, late, late))).ParamName);
        }

        [Fact]
        public void SpartanFileMergerAnswersMissingInputOrExistingOutput()
        {
            string early = Recording("Spartan", "early.ld7", Start);
            string late = Recording("Spartan", "late.ld7", Later);
            var merger = new SpartanFileMerger();

            // The Spartan merger does not throw in these cases; it answers both a missing input
            // and an existing output with the same failure message.
            foreach (JObject result in new[] { merger.MergeFiles(Path.Combine(_dir, "missing.ld7"), late, Path.Combine(_dir, "m.ld7")), merger.MergeFiles(early, late, late) })
            {
                Assert.False((bool)result["Result"]);
                Assert.Equal("Input files do not exist or output file already exists", (string)result["Message"]);
            }
            // The output is not created when an input is missing.
            Assert.False(File.Exists(Path.Combine(_dir, "m.ld7")));
        }
    }
}

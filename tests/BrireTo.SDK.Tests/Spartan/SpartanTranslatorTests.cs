/*
 * Writes measurements with SpartanTestFolder into a temporary folder owned by each test instance,
 * runs SpartanTranslator over them and compares the records with the written values. Dispose
 * deletes that folder. Translate fails the test unless the reply is Success and expects exactly
 * one record, and AssertHoldsTheWrittenMeasurement checks each section against SpartanTestFolder's
 * constants. The tests cover packed files, unpacked folders, splitting and repacking, section
 * selection, a damaged manifest and a metadata sidecar.
 */
using System;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Spartan
{
    public class SpartanTranslatorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test works in a folder of its own.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "spartan-" + Guid.NewGuid());

        public SpartanTranslatorTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Deletes everything the test wrote, subfolders included.
            Directory.Delete(_dir, true);
        }

        private static SpartanRecord Translate(string path, out ServiceResponse response)
        {
            var result = new SpartanTranslator().TranslateFileComplete(path);
            response = result.Item1.Response;
            // The failure message adds each record's issues, so a parse problem shows in the test
            // output.
            Assert.True(result.Item1.Response == ServiceResponse.Success, result.Item1.Message + " " + string.Join("; ", result.Item2.RecordList.SelectMany(r => r.Record.Issues)));
            return (SpartanRecord)result.Item2.RecordList.Single().Record;
        }

        private static void AssertHoldsTheWrittenMeasurement(SpartanRecord rec)
        {
            Assert.Equal("12345", rec.SerialNumber);
            Assert.Equal(MeterType.M821, rec.MeterType);
            Assert.Equal(SpartanTestFolder.Start, rec.StartTimeSeconds);
            Assert.Equal(SpartanTestFolder.RunTime, rec.RunTimeSeconds);
            // LAeq comes back from the stored power × RunTime sum, so only two decimals are
            // compared.
            Assert.Equal(SpartanTestFolder.LAeq, rec.LAeq, 2);
            Assert.Equal(SpartanTestFolder.LCeq, rec.LCeq, 2);
            Assert.Equal(SpartanTestFolder.LApk, rec.LApk, 2);
            Assert.Equal(114f, rec.PreCal.cal_level);
            Assert.Equal(85.5f, rec.LnData.lnData[0]);
            Assert.Equal(new[] { SpartanSLogType.Run, SpartanSLogType.Stop }, rec.SessionLog.Select(e => e.TypeId));
            Assert.Equal(new[] { "first note", "second note" }, rec.Notes);
            Assert.Equal(SpartanTestFolder.ThLAeq, rec.TimeHistory.Select(t => t.Laeq));
            // The start in milliseconds, then one second per record from the one-second period.
            Assert.Equal(new ulong[] { 1700000000000, 1700000001000, 1700000002000 }, rec.TimeHistory.Select(t => t.TimestampMs));
            var audio = new MemoryStream();
            rec.SoundRecords.Single().DataStream.CopyTo(audio);
            // The stream must equal the WAV bytes alone; the footer written after them is not part
            // of the recording.
            Assert.Equal(SpartanTestFolder.Wave(Path.GetTempPath()), audio.ToArray());
        }

        [Fact]
        public void TranslatesAFileIntoARecordHoldingItsSections()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111401.ld7");

            SpartanRecord rec = Translate(file, out _);

            Assert.Equal("23111401.ld7", rec.DataFileName);
            AssertHoldsTheWrittenMeasurement(rec);
        }

        [Fact]
        public void BlockSelectionParsesOnlyTheChosenSections()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111406.ld7");

            // Only Overall and Note are requested, so the session log, time history and recordings
            // come back empty.
            var result = new SpartanTranslator().TranslateFileComplete(file, SpartanFileBlock.Overall | SpartanFileBlock.Note, 0, 1);

            var rec = (SpartanRecord)result.Item2.RecordList.Single().Record;
            Assert.Equal(SpartanTestFolder.LAeq, rec.LAeq, 2);
            Assert.Equal(2, rec.Notes.Count);
            Assert.Empty(rec.SessionLog);
            Assert.Empty(rec.TimeHistory);
            Assert.Empty(rec.SoundRecords);
        }

        [Fact]
        public void TranslatesAnUnpackedFolderAsAFile()
        {
            string folder = SpartanTestFolder.Write(_dir, "23111402.ld7");

            AssertHoldsTheWrittenMeasurement(Translate(folder, out _));
        }

        [Fact]
        public void UnpackedFolderIsCopiedIntoTheMetersStorageOfThePathProvider()
        {
            string folder = SpartanTestFolder.Write(_dir, "23111407.ld7");
            using (var paths = new Utilities.TempFolder())
            {
                // Passing a path provider copies the unpacked folder into its meter storage, under
                // Meters and a folder named from model and serial.
                var result = new SpartanTranslator().TranslateFileComplete(folder, paths.Paths);

                var rec = (SpartanRecord)result.Item2.RecordList.Single().Record;
                string expected = Path.Combine(paths.Paths.GetPathToMeterData(), "Meters", "821 12345", "23111407.ld7");
                Assert.Equal(expected, rec.FilePath);
                Assert.True(File.Exists(expected));
                // Closes the recording's stream before TempFolder removes the copied files.
                rec.SoundRecords.Single().DataStream.Dispose();
            }
        }

        [Fact]
        public void FileSplitIntoAFolderPacksBackToTheSameRecord()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111403.ld7");
            string split = Path.Combine(_dir, "split");

            // Splitting puts the measurement in a folder named after the file, inside split.
            var reply = new SpartanTranslator().FileToDirectory(file, split);
            Assert.Equal(ServiceResponse.Success, reply.Item1.Response);
            string folder = Path.Combine(split, "23111403.ld7");
            Assert.True(File.Exists(Path.Combine(folder, "OVERALL.BIN")));
            Assert.True(File.Exists(Path.Combine(folder, "SREC1.wav")));

            string packed = Path.Combine(_dir, "packed.ld7");
            Assert.True(SpartanDirectoryToFile.TranslateDirectory(folder, packed));
            AssertHoldsTheWrittenMeasurement(Translate(packed, out _));

            // A recording numbered with a gap is packed as the manifest counts it; the gap reads as
            // an empty slot.
            File.Move(Path.Combine(folder, "SREC1.wav"), Path.Combine(folder, "SREC2.wav"));
            Assert.True(SpartanDirectoryToFile.TranslateDirectory(folder, packed));
            var sounds = Translate(packed, out _).SoundRecords;
            // Renamed to SREC2, the recording fills slot 1 and slot 0 stays null.
            Assert.Equal(2, sounds.Count);
            Assert.Null(sounds[0]);
            Assert.Equal(SpartanTestFolder.Wave(Path.GetTempPath()).Length, sounds[1].DataStream.Length);
        }

        [Fact]
        public void MarkerNoteWithADateInAnotherFormatIsKeptOutOfTheMarkers()
        {
            // The marker character follows a bracketed timestamp in a day-first dotted format, and
            // the note must not become a marker.
            string file = SpartanTestFolder.WriteFile(_dir, "23111408.ld7", notes: new[] { "[14.11.2023 10:00:00] " + GalneRo.X21_MARKER_CHAR + "tap" });

            SpartanRecord rec = Translate(file, out _);

            Assert.Empty(rec.MetaRec.MarkersBlock.Markers);
        }

        [Fact]
        public void BadManifestCrcGivesTheFailingReply()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111404.ld7");
            byte[] bytes = File.ReadAllBytes(file);
            // The first manifest entry's start offset: covered by the manifest CRC.
            bytes[48] ^= 0xFF;
            File.WriteAllBytes(file, bytes);

            var result = new SpartanTranslator().TranslateFileComplete(file);

            Assert.Equal(ServiceResponse.TranslationFail, result.Item1.Response);
            // On this failure no record is returned.
            Assert.Empty(result.Item2.RecordList);
        }

        [Fact]
        public void MetaSidecarIsAppliedWrittenIntoTheFileAndCleared()
        {
            string file = SpartanTestFolder.WriteFile(_dir, "23111405.ld7");
            long length = new FileInfo(file).Length;
            string meta = Path.ChangeExtension(file, ".meta");
            // Model and SerialNumber match the written device, and User and Location are the
            // values to be applied.
            File.WriteAllText(meta, new JObject { ["User"] = "Dana", ["Location"] = "Roof", ["Model"] = "821", ["SerialNumber"] = "12345" }.ToString());

            SpartanRecord rec = Translate(file, out _);

            Assert.Equal("Dana", rec.User);
            Assert.Equal("Roof", rec.Location);
            // Applying the sidecar deletes it and writes the metadata into the file, which makes
            // the file grow.
            Assert.False(File.Exists(meta));
            Assert.True(new FileInfo(file).Length > length);
            // With the sidecar gone, the metadata is read from the file itself.
            SpartanRecord again = Translate(file, out _);
            Assert.Equal("Dana", again.User);

            // The sound records read the file through streams of their own, which a caller closes
            // when done with the records.
            rec.SoundRecords.Concat(again.SoundRecords).ToList().ForEach(s => s.DataStream.Dispose());
            Assert.True(new SpartanTranslator().ClearExistingMetadata(file));
            // Clearing returns the file to its length from before the metadata was added.
            Assert.Equal(length, new FileInfo(file).Length);
        }
    }
}

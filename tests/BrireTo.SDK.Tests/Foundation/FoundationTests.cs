/*
 * Exercises low-level LorvaDex pieces against temporary files: metadata trailers written after
 * meter data, the manifest layout of appended metadata blocks, a settings struct's round trip
 * through bytes, enum display strings and version comparison. Each test instance gets its own
 * folder, created in the constructor and deleted with its contents in Dispose. DataFile fills a
 * file there with a known byte pattern, so the tests can check that the meter data before the
 * metadata is left as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Xunit;

namespace BrireTo.SDK.Tests.Foundation
{
    public class FoundationTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests that xUnit runs side by side out of each other's
        /// folders.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "foundation-" + Guid.NewGuid());

        public FoundationTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string DataFile(int length)
        {
            string path = Path.Combine(_dir, Guid.NewGuid() + ".bin");
            // Byte i holds i cast to byte, so for lengths up to 256 every byte equals its offset.
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)i).ToArray());
            return path;
        }

        [Fact]
        public void SpartanMetaRecordTrailerReadsBackWithItsBlocks()
        {
            string path = DataFile(100);
            var meta = new SpartanMetaRecord();
            meta.GeneralBlock.GeneralInfo = new GeneralInfo { User = "Ann", Location = "Hall 2", JobDescription = "Survey", Note = "first note" };
            meta.EditBandBlock.EditBands.Add(1, new EditBandInfo(1, EditBandAction.Offset, 10, 1000, 20, 2000, -3.5f));
            meta.MarkersBlock.Markers.Add(new MarkerInfo("door", 4, 2, 1700000000, 1700000000000, "TimeHistory"));

            Assert.True(meta.WriteToFile(path));
            // Writing again replaces the trailer instead of adding a second one.
            Assert.True(meta.WriteToFile(path));
            // The EditBandInfo arguments give Begin 10, End 20 and Offset -3.5, which are checked
            // below.
            SpartanMetaRecord read = new SpartanMetaRecord().ReadFromFile(path);

            Assert.Equal("Ann", read.GeneralBlock.GeneralInfo.User);
            Assert.Equal("Hall 2", read.GeneralBlock.GeneralInfo.Location);
            Assert.Equal("first note", read.GeneralBlock.GeneralInfo.Note);
            EditBandInfo band = read.EditBandBlock.EditBands[1];
            Assert.Equal((EditBandAction.Offset, 10, 20, -3.5f), (band.Action, band.Begin, band.End, band.Offset));
            Assert.Equal("door", read.MarkersBlock.Markers.Single().Content);
            // Two writes left the 100 data bytes in front untouched.
            Assert.Equal(Enumerable.Range(0, 100).Select(i => (byte)i), File.ReadAllBytes(path).Take(100));

            Assert.True(read.ClearFromFile(path));
            // Clearing cuts the file back to exactly the 100 data bytes.
            Assert.Equal(100, new FileInfo(path).Length);
        }

        [Fact]
        public void MetaDataRecordAppendsBlocksAndAManifestThatTheEndTagPointsTo()
        {
            string path = DataFile(64);
            // EndOfMeterDataPos matches the 64 data bytes DataFile wrote.
            var record = new MetaDataRecord { ManifestBlock = new ManifestMetaBlock { EndOfMeterDataPos = 64 } };
            record.GeneralBlock.GeneralInfo = new GeneralInfo { User = "Bo", Location = "Yard", JobDescription = "", Note = "" };
            record.EditBandBlock.EditBands.Add(0, new EditBandInfo(0, EditBandAction.Remove, 1, 1, 5, 5, 0));
            record.MarkersBlock.Markers.Add(new MarkerInfo("start", 0, 0, 1, 1000, "Sheet"));

            Assert.True(record.AppendMetaBlocks(path).Result);

            byte[] file = File.ReadAllBytes(path);
            // The file ends with two Int32 values: a fixed end tag, then an offset back from the
            // end of the file to the manifest.
            Assert.Equal(1296454484, BitConverter.ToInt32(file, file.Length - 8));
            // The stored offset is negative; e.g. a manifest starting 200 bytes before the end
            // stores -200, and length plus -200 gives its start.
            int manifestStart = file.Length + BitConverter.ToInt32(file, file.Length - 4);
            BlockHeader_t header = file.ByteArrayToStruct<BlockHeader_t>(manifestStart);
            Assert.Equal((uint)BlockTag.Manifest, header.tag);
            int headerSize = System.Runtime.InteropServices.Marshal.SizeOf<BlockHeader_t>();
            // The manifest JSON runs from just after its header up to the eight-byte end tag.
            string manifestJson = Encoding.UTF8.GetString(file, manifestStart + headerSize, file.Length - 8 - manifestStart - headerSize);
            var manifest = JsonConvert.DeserializeObject<ManifestMetaBlock>(manifestJson);

            // The manifest's Offset and Length for each block are absolute positions in the file,
            // so the block JSON can be read straight out of the bytes.
            string Block(BlockTag tag)
            {
                MetaBlockInfo info = manifest.BlockList.Single(b => b.BlockTag == tag);
                return Encoding.UTF8.GetString(file, (int)info.Offset, (int)info.Length);
            }

            Assert.Equal("Bo", JsonConvert.DeserializeObject<GeneralMetaBlock>(Block(BlockTag.GeneralInfo)).GeneralInfo.User);
            Assert.Equal(5, JsonConvert.DeserializeObject<EditBandMetaBlock>(Block(BlockTag.EditBands)).EditBands[0].End);
            Assert.Equal("start", JsonConvert.DeserializeObject<CommentMetaBlock>(Block(BlockTag.Comments)).Markers.Single().Content);
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)i), file.Take(64));
        }

        [Fact]
        public void SettingsStructGoesToBytesAndBack()
        {
            var settings = new MeasSettingsSpartan_t
            {
                Dos1Title = "OSHA",
                Dos1CriterionLevel = 90f,
                Dos1ExchangeRate = ExchangeRateId_t.dose_ex_rate_5dB,
                LNPerc3 = 50f,
                Marker10 = "last",
                TimeHistFlags1 = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LApk,
                RoomAcousticsEnableFlags = 7,
            };

            byte[] bytes = LDConvert.StructToByteArray(settings);
            MeasSettingsSpartan_t back = LDConvert.ByteArrayToStruct<MeasSettingsSpartan_t>(bytes);

            // The byte array is exactly the marshalled size of the struct, string fields included.
            Assert.Equal(System.Runtime.InteropServices.Marshal.SizeOf<MeasSettingsSpartan_t>(), bytes.Length);
            Assert.Equal(("OSHA", 90f, ExchangeRateId_t.dose_ex_rate_5dB, 50f, "last", 7u),
                (back.Dos1Title, back.Dos1CriterionLevel, back.Dos1ExchangeRate, back.LNPerc3, back.Marker10, back.RoomAcousticsEnableFlags));
            Assert.Equal(settings.TimeHistFlags1, back.TimeHistFlags1);
        }

        [Fact]
        public void DisplayStringComesFromTheAttributeOrFromResources()
        {
            // CORR_FF_RI takes its text from an attribute, and PROP_ON from resources: the
            // localized call gives "On", while GetDisplayString returns the resource key.
            Assert.Equal("FF:RI", CorrSelect.CORR_FF_RI.GetLocalizedDisplayString());
            Assert.Equal("On", PropOnOff_t.PROP_ON.GetLocalizedDisplayString());
            Assert.Equal("GIDS_on", PropOnOff_t.PROP_ON.GetDisplayString());
        }

        [Fact]
        public void VersionsCompareNumberByNumber()
        {
            // Parts compare as numbers from the left: 4 equals 4 and 10 beats 9, so the "0P1" part
            // is never reached.
            Assert.True("04.10.0P1".VersionGreaterOrEqualTo("4.9.2"));
            // The first three parts tie, and 201 is below 202.
            Assert.False("4.6.3.201".VersionGreaterOrEqualTo(4, 6, 3, 202));
            // A missing fourth part compares equal to 0.
            Assert.True("4.6.3".VersionGreaterOrEqualTo("4.6.3.0"));
        }

        [Fact]
        public void ShortVersionsCompareByTheirSplitParts()
        {
            Assert.False("4.95".VersionGreaterOrEqualTo("4.9.6.0"));
            Assert.True("4.9.6.0".VersionGreaterOrEqualTo("4.95"));
        }
    }
}

/*
 * Builds SLM archive files for the translator tests. Record joins a DataFileHeader_t for an LxT
 * with data logging to any number of blocks, and Block wraps a payload in a BlockHeader_t.
 * Settings and Overall produce ready-made blocks whose fields a caller can adjust through a
 * function. Write then lays out a fixed prefix, the record count, each record's length and the
 * records, stamping each record with the archive's firmware version.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.Tests.Slm
{
    /// <summary>
    /// Writes SLM archives of records made of the project's own block structs.
    /// </summary>
    internal static class SlmArchive
    {
        public static string Write(string dir, string name, params byte[][] records)
        {
            // Without a version, records are stamped 2.2.0.
            return Write(dir, name, records, "2.2.0");
        }

        public static string Write(string dir, string name, byte[] record, string version)
        {
            return Write(dir, name, new[] { record }, version);
        }

        public static string Write(string dir, string name, byte[][] records, string version)
        {
            string path = Path.Combine(dir, name);
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(19524);
                bw.Write(4344142);
                bw.Write(1);
                // The record count is followed by all record lengths, then by all record bodies in
                // the same order.
                bw.Write(records.Length);
                foreach (byte[] r in records)
                {
                    bw.Write(r.Length);
                }
                foreach (byte[] r in records)
                {
                    // The caller's array is cloned, so stamping the version leaves it unchanged.
                    byte[] copy = (byte[])r.Clone();
                    byte[] ver = LDConvert.StructToByteArray(new DataFileHeader_t { version = version });
                    // The 16 bytes at offset 8 of a header that carries only the version replace
                    // the same range in the record. This is how writing with "2.1.0" overrides the
                    // 2.2.0 that Record set.
                    Array.Copy(ver, 8, copy, 8, 16);
                    bw.Write(copy);
                }
            }
            return path;
        }

        /// <summary>
        /// A record of an LxT with purchased time history: its header, then the blocks.
        /// </summary>
        public static byte[] Record(string serial, params byte[][] blocks)
        {
            // size holds the header's marshalled size, and options carries only DataLogging.
            var header = new DataFileHeader_t
            {
                size = Marshal.SizeOf<DataFileHeader_t>(),
                version = "2.2.0",
                serialnum = serial,
                model = "LxT",
                longname = "test",
                options = (uint)PurchasedOption.DataLogging
            };
            // Blocks follow the header back to back, in the order given.
            return LDConvert.StructToByteArray(header).Concat(blocks.SelectMany(b => b)).ToArray();
        }

        public static byte[] Block(BlockTag tag, byte[] payload, uint records = 1)
        {
            // length counts the block header as well as the payload; records defaults to one.
            var header = new BlockHeader_t { tag = (uint)tag, length = (uint)(Marshal.SizeOf<BlockHeader_t>() + payload.Length), records = records, ver = 1 };
            return LDConvert.StructToByteArray(header).Concat(payload).ToArray();
        }

        /// <summary>
        /// A, fast, linear integration, time history of the first two level items.
        /// </summary>
        public static byte[] Settings(Func<MeasControls_t, MeasControls_t> change = null)
        {
            var settings = new MeasControls_t
            {
                EventLevel = new set_Float[SlmConstants.NumEventCounters],
                DoseName = new set_String[SlmConstants.DoseChannels],
                DoseThresholdEnable = new set_Enum[SlmConstants.DoseChannels],
                DoseExRate = new set_Enum[SlmConstants.DoseChannels],
                DoseThreshold = new set_Float[SlmConstants.DoseChannels],
                DoseCriterionLevel = new set_Float[SlmConstants.DoseChannels],
                DoseCriterionTime = new set_Float[SlmConstants.DoseChannels],
                MarkerNames = new set_String[SlmConstants.NumMarkers],
                Percentiles = new set_Percentiles { data = new float[SlmConstants.NumLns] }
            };
            // Defaults are set first and the change function runs after, so it can override any of
            // them. Because the struct is a value type, the function must return its changed copy.
            settings.SlmDetector.data = (int)DetectorNdx.Fast;
            settings.IntegrationInput.data = (int)IntegrationMethod.Linear;
            settings.TimeHistoryEnable.data = 1;
            // 0x3 sets the two low bits, the two level items named in the summary.
            settings.TimeHistoryOptions1.data = 0x3;
            settings = change?.Invoke(settings) ?? settings;
            // Inside the block payload, the serialized settings are followed by 16 zero bytes.
            return Block(BlockTag.Settings, LDConvert.StructToByteArray(settings).Concat(new byte[16]).ToArray());
        }

        public static byte[] Overall(Func<slm2, slm2> change = null)
        {
            slm2 overall = NewSlm2();
            // The translator tests expect 1e9 to read as 90 dB, 1e10 as 100 dB, and a count of 600
            // as a 60 second run time.
            overall.a.linear.level = 1e9f;
            overall.a.fast.max = 1e10f;
            overall.count = 600;
            overall = change?.Invoke(overall) ?? overall;
            return Block(BlockTag.Overall, LDConvert.StructToByteArray(overall));
        }

        public static slm2 NewSlm2()
        {
            // Both band arrays are allocated at their full bin counts.
            return new slm2 { octave = new Detector_t[GalneRo.FullOctaveBins], third = new Detector_t[GalneRo.ThirdOctaveBins] };
        }
    }
}

/*
 * Builds SLM records by writing synthetic archive blocks to a temporary .slmdl file and
 * translating it back, then checks what the SDK derives from them. The checks cover report
 * definitions, metric lookup tables, marine-mammal sound exposure from a hand-worked sample array
 * and from WAV audio attached to a record, noise-criterion curves and FFT unit conversion.
 * WithAudio and Translate are the shared builders. WaveSamples stands in for the audio decoder: it
 * skips a 44-byte WAV header and can be told to fail every read. Each test instance gets its own
 * directory, which Dispose removes recursively.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Core.ReportGen;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.Tests.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Slm
{
    public class SlmReportsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "slmrep_" + Guid.NewGuid().ToString("N"));

        public SlmReportsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ReportDefinitionsBuildTheirRowsFromTheRecord()
        {
            // Only the overridden overall fields differ from SlmArchive's defaults: a peak of 1e12
            // gives 10·log10(1e12) = 120 dB at time 7 below, and the fast maximum time is 42.
            SlmRecord rec = Translate(SlmArchive.Settings(), SlmArchive.Overall(o => { o.a.fast.tmax = 42; o.a.peak.max = 1e12f; o.a.peak.tmax = 7; return o; }));

            var any = new AnyDataDefinition(rec);
            Assert.Equal(90, any.Leq.ALevel, 3);
            Assert.Equal((100, 42u), (Math.Round(any.LFmax.ALevel, 3), any.LFmax.ATime));
            Assert.Equal((120, 7u), (Math.Round(any.Lpeak.ALevel, 3), any.Lpeak.ATime));
            Assert.True(any.Leq.Visible);
            Assert.False(any.LSmin.Visible);

            var metrics = new MetricsDefinition(rec);
            // LAE equals Leq plus 10·log10(60), that is 90 + 17.78 ≈ 107.78, which matches a 60 s
            // run.
            Assert.Equal(90 + 10 * Math.Log10(60), metrics.LAE, 3);
            // 1e9 is 10^(90/10), the power ratio of the 90 dB Leq; EA scales it over 60 s of an
            // hour, and EA8 scales it over 8 hours: 0.4 × 8 = 3.2.
            Assert.Equal(4e-10 * 1e9 * 60 / 3600, metrics.EA, 6);
            Assert.Equal(4e-10 * 1e9 * 8, metrics.EA8, 4);
            Assert.Equal((100, 42), (Math.Round(metrics.LASmax, 3), metrics.LASmaxTime));

            var stats = new StatisticsDefinition(rec);
            Assert.Equal(6, stats.Labels.Count);
            // For this record every statistic reads as GalneRo.InvalidVal, and so does LDN on the
            // next line.
            Assert.All(stats.Values, v => Assert.Equal(GalneRo.InvalidVal, v, 3));
            Assert.Equal(GalneRo.InvalidVal, new CommunityNoiseDefinition(rec).LDN, 3);
            Assert.EndsWith(" > ", new ExceedancesDefinition(rec).SPLLbl);
            Assert.False(new OverloadsDefinition(rec).HasOBA);
        }

        [Fact]
        public void MetricLookupsReturnTheRecordsValues()
        {
            SlmRecord rec = Translate(SlmArchive.Settings(), SlmArchive.Overall());

            // The lookup tables below are read only after this call.
            DisplayableMetricHelpers.LoadDisplayableMetrics();

            Assert.Equal(90f, SlmRecord.MetricLookup[0]["LAeq"](rec), 3);
            Assert.Equal(5f, SpartanRecord.MetricLookup[0]["LAeq"](new SpartanRecord { LAeq = 5f }));
            Assert.Equal(3f, HvmRecord.MetricLookup[OperatingMode.WholeBody]["OvVdvX"](new HvmRecord { OvVdvX = 3f }));
            // Whole-body keys such as OvVdvX are absent from the hand-arm table.
            Assert.DoesNotContain("OvVdvX", HvmRecord.MetricLookup[OperatingMode.HandArm].Keys);
        }

        [Fact]
        public void SingleEventGivesSelPeakAndDurationWorkedOutByHand()
        {
            // 10 samples of 100 between zeros, 1 ms apart: energy 1e5 · 1 ms gives 20 dB; the 5 %
            // and 95 % energy points are samples 10 and 18, 8 ms apart.
            double[] samples = Enumerable.Range(0, 30).Select(i => i >= 10 && i < 20 ? 100.0 : 0.0).ToArray();

            // The tuple comes back as transfer value, SEL, peak and duration, in that order.
            var (mtf, sel, peak, duration) = MarineMammalsProtection.ProcessMarineMammalsSingleEventSoundRecords(samples, 0.001, 100);

            Assert.Equal(20, sel, 6);
            // The peak of 40 is 20·log10(100) for the sample amplitude of 100.
            Assert.Equal(40, peak, 6);
            Assert.Equal(0.008, duration, 9);
            // The transfer value is the SEL spread over the event duration: 20 − 10·log10(0.008) ≈
            // 20 + 20.97 = 40.97.
            Assert.Equal(20 - 10 * Math.Log10(0.008), mtf, 6);
        }

        /// <summary>
        /// A record with one 8 kHz recording of the given counts. Low range off, no gain,
        /// calibration scale 1: the audio calibration factor is about 1e6.
        /// </summary>
        private SlmRecord WithAudio(short[] counts)
        {
            // The system block sets a voltage calibration, the settings set SRRange to 1, the
            // overall start time is 1000, and only the first calibration history entry has a date
            // (500), with scale 1.
            SlmRecord rec = Translate(
                SlmArchive.Block(BlockTag.System, LDConvert.StructToByteArray(new SystemSettings_t { VoltageCalibration = 1.63e9f })),
                SlmArchive.Settings(s => { s.SRRange.data = 1; return s; }),
                SlmArchive.Overall(o => { o.starttime = 1000; return o; }),
                SlmArchive.Block(BlockTag.CalHist, LDConvert.StructToByteArray(new CalHistory2_t
                {
                    entries = Enumerable.Range(0, SlmConstants.CalHists).Select(i => new CalData2_t { calibrationDate = i == 0 ? 500u : 0, calibrationScale = 1, spectralData = new float[36] }).ToArray()
                })));
            var wav = new MemoryStream();
            // The header is for 8000 Hz, one channel and 16 bits, and its data length is two bytes
            // per sample.
            WaveAudio.CreateHeader(8000, 1, 16, counts.Length * 2).CopyTo(wav);
            wav.Write(counts.SelectMany(BitConverter.GetBytes).ToArray());
            // The WAV bytes are attached to the record as its audio, which WaveSamples later reads
            // past the header.
            new SlmTranslator().InsertAudioIntoSlmRecord(rec, wav.ToArray());
            return rec;
        }

        [Fact]
        public void ExtractsTheEventsAboveTheTriggerLevelFromTheAudioRecords()
        {
            // 3 s at 8 kHz: 10 samples of 4000 counts (~192 dB) at 0.5 s, 10 of 1500 (~183 dB, under
            // the 185 dB trigger) at 1.5 s.
            short[] counts = new short[24000];
            for (int i = 0; i < 10; i++)
            {
                counts[4000 + i] = 4000;
                counts[12000 + i] = 1500;
            }
            SlmRecord rec = WithAudio(counts);

            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                var protection = new MarineMammalsProtection(options, new WaveSamples(), new LogProvider(tmp.Paths, options));
                // c converts counts to calibrated pressure, so every expected value below is
                // computed from counts × c.
                double c = protection.GetMeterAudioCalConstant(rec);

                protection.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);

                MarineMammalsData ev = Assert.Single(rec.MarineMammalsResults);
                // SEL is 10·log10 of the summed squared pressures divided by the 8000 Hz sample
                // rate: ten samples of (4000·c)².
                double sel = 10 * Math.Log10(10 * Math.Pow(4000 * c, 2) / 8000);
                Assert.Equal(sel, ev.Sel, 3);
                Assert.Equal(20 * Math.Log10(4000 * c), ev.Peak, 3);
                Assert.Equal(0.001, ev.P90, 6);
                // An RMS of SEL + 30 is the SEL spread over the 0.001 s P90 duration, because
                // −10·log10(0.001) = 30.
                Assert.Equal(sel + 30, ev.Rms, 3);
                // The peak is at sample 4000 (0.5 s); the window starts 800 samples earlier, (4000
                // − 800) / 8000 = 0.4 s.
                Assert.Equal(0.4, ev.StartTime, 3);
                Assert.Equal((1, 185), (rec.MarineMammalsSummary.Count, rec.MarineMammalsSummary.EventTriggerLevel));
                // The summary sums energy linearly, so with one event its log equals that event's
                // SEL.
                Assert.Equal(sel, 10 * Math.Log10(rec.MarineMammalsSummary.MammalSelSummation), 3);
                Assert.Equal(0, rec.MarineMammalsSummary.FishSelSummation);

                // An event that never falls under the re-arm level (145 dB) is measured around its
                // peak too: 10 samples of 4000 counts at 1.5 s, then 100 counts (~160 dB) to the
                // end. Its window is 800 samples before the peak, the peak and 3200 after it: 10
                // of 4000 and 3191 of 100.
                short[] steady = new short[24000];
                for (int i = 12000; i < steady.Length; i++)
                {
                    steady[i] = (short)(i < 12010 ? 4000 : 100);
                }
                // The same protection instance and calibration constant are reused for a second
                // record whose event never re-arms.
                SlmRecord loud = WithAudio(steady);
                protection.ProcessMarineMammalsSoundRecords(loud, ProcessingType.ExtractEvents);
                Assert.Equal(10 * Math.Log10((10 * Math.Pow(4000 * c, 2) + 3191 * Math.Pow(100 * c, 2)) / 8000), Assert.Single(loud.MarineMammalsResults).Sel, 3);

                // Enabling the option alone still gives NotEnabled for this record.
                Assert.Equal(ProcessingType.NotEnabled, protection.GetMethod(rec, true));
                options.Set("Options", "UnderwaterMammalProtection", true);
                Assert.Equal(ProcessingType.NotEnabled, protection.GetMethod(rec, true));
                // The record then gets a firmware version, the Events purchased option in both
                // PurOptions and the user options mask, and snapshots enabled, after which the
                // method becomes ExtractEvents.
                rec.FwVersion = "4.6.3.202";
                rec.PurOptions = (uint)PurchasedOption.Events;
                rec.UserProperties = new UserPreferences_t { OptionsMask = new set_UnsignedInt { data = (uint)PurchasedOption.Events } };
                rec.MeasSnapShotEnable = true;
                Assert.Equal(ProcessingType.ExtractEvents, protection.GetMethod(rec, true));
            }
        }

        [Fact]
        public void ARecordingWhoseAudioCannotBeReadGivesNoEvents()
        {
            // One second of silence at 8 kHz.
            SlmRecord rec = WithAudio(new short[8000]);

            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                var log = new LogProvider(tmp.Paths, options);
                // A null audio factory leaves no way to decode the recording.
                var withoutFactory = new MarineMammalsProtection(options, null, log);

                withoutFactory.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);
                // Without a factory, loading a recording gives an empty array and a peak of 0.
                Assert.Empty(withoutFactory.LoadSingleEventSoundRecIntoArray(rec.SessionLog.AudioData[0], 1, out double peak));
                Assert.Equal(0, peak);

                var failingReads = new MarineMammalsProtection(options, new WaveSamples { FailReads = true }, log);
                // Wait throws if the task faulted, so this checks that processing finishes within
                // 10 s without an exception even though every read throws, and yields no results.
                Assert.True(Task.Run(() => failingReads.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents)).Wait(TimeSpan.FromSeconds(10)));
                Assert.Empty(rec.MarineMammalsResults);
            }
        }

        [Fact]
        public void NcRatingIsTheLowestCurveTheOctaveSpectrumDoesNotExceed()
        {
            // Touches NC-35 at 1 kHz (36 dB) and stays under it elsewhere.
            float[] spectrum = { 70, 65, 55, 50, 42, 38, 36, 30, 28, 25 };
            var rec = new SpartanRecord();
            rec.AssignPropertiesFromStruct(new RaObaResult_t { Oba = spectrum });
            rec.AssignPropertiesFromStruct(new RaNcResult_t { NumNc = 35, Freq = 1000, Sil = 33 });
            rec.AssignPropertiesFromStruct(new RaRcResult_t { NumRc = 30 });
            rec.AssignPropertiesFromStruct(new RaNrResult_t { NumNr = 33, Freq = 1000 });
            var rooms = (RoomAcoustics)rec.Rooms;

            // The rating is the smallest NC value whose curve is at or above the spectrum in every
            // band: at NC-35 the 1 kHz band is 36 against a curve value of 36.
            int rating = Enumerable.Range(GalneRo.MinNc, GalneRo.MaxNc - GalneRo.MinNc + 1)
                .First(nc => spectrum.Zip(rooms.GetNcCurve(LDConvert.GetNcCurveIndex(nc)), (l, c) => l <= c).All(b => b));

            Assert.Equal(35, rating);
            Assert.True(rooms.IsObaValid);
            var nc = rec.GetRoomsDataAsJson()["NC"];
            Assert.Equal("NC-35 (1 kHz)", (string)nc["Desc"]);
            Assert.Equal(new float[] { 82, 71, 60, 52, 45, 40, 36, 34, 33, 32 }, nc["NcCurve"].Select(v => (float)v));
            Assert.Equal("NC >70", new NoiseCriteria(72, 1000, 60).Display);
            // A rating past the table, 71 here, gets an empty curve rather than an exception.
            Assert.Equal(Array.Empty<float>(), rooms.GetNcCurve(LDConvert.GetNcCurveIndex(71)));
        }

        [Fact]
        public void FftUnitsConvertTheTransducerUnitsOrGiveDecibels()
        {
            // The transducer is enabled here; its unit code is left as given.
            SlmRecord rec = Translate(
                SlmArchive.Block(BlockTag.System, LDConvert.StructToByteArray(new SystemSettings_t { XducerEnable = new set_Enum { data = 1 }, XducerUnits = new set_Enum { data = 0x10000 } })),
                SlmArchive.Settings());

            // 4 g² is 2 g, that is 19.6133 m/s².
            Assert.Equal(2 * 9.80665f, FftCore.GenerateUnitsConversionFunc(rec, 0x10003)(4f), 4);
            Assert.Equal(0.3048f, FftCore.ConvXducerUnits(0x20001, 0x20003), 6);
            Assert.Equal(1f, FftCore.ConvXducerUnits(0x10000, 0x20003));
            rec.XducerEnable = false;
            // With the transducer off, values convert to decibels as 10·log10: 1e6 gives 60.
            Assert.Equal(60f, FftCore.GenerateUnitsConversionFunc(rec)(1e6f), 4);
        }

        /// <summary>
        /// Each call writes a uniquely named archive with one record, translates it, and requires
        /// that exactly one SlmRecord comes back.
        /// </summary>
        private SlmRecord Translate(params byte[][] blocks)
        {
            string path = SlmArchive.Write(_dir, Guid.NewGuid().ToString("N") + ".slmdl", SlmArchive.Record("1234567", blocks));
            var (_, info) = new SlmTranslator().TranslateFileComplete(path);
            return Assert.IsType<SlmRecord>(Assert.Single(info.RecordList).Record);
        }

        /// <summary>
        /// Decodes the 16-bit PCM samples of a WAV stream.
        /// </summary>
        private sealed class WaveSamples : IAudioStreamFactory, IAudioStream
        {
            private Stream _data;

            /// <summary>
            /// Every read fails, as on a recording that cannot be read.
            /// </summary>
            public bool FailReads { get; set; }

            /// <summary>
            /// Two bytes per sample for 16-bit PCM.
            /// </summary>
            public int SampleSize => 2;

            /// <summary>
            /// The length excludes the 44-byte header that GetStream skips.
            /// </summary>
            public long Length => _data.Length - 44;

            /// <summary>
            /// Each call gives a new stream over the data, positioned after the 44-byte header, and
            /// carries over this factory's FailReads setting.
            /// </summary>
            public IAudioStream GetStream(Stream data)
            {
                data.Position = 44;
                return new WaveSamples { _data = data, FailReads = FailReads };
            }

            /// <summary>
            /// When FailReads is set, every read throws IOException instead of returning data.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count) => FailReads ? throw new IOException("read failed") : _data.Read(buffer, offset, count);
        }
    }
}

/*
 * Exercises the agency approval layer: unique file ids, the approved firmware table, seal state
 * and flag decoding into named states and error messages, and microphone sensitivity ranges.
 * AgencyApprovalInfo reads a record's PTB block, and AgencyApprovalDefinition turns that info into
 * display strings and an error list.
 */
using System.Globalization;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Core.ReportGen;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.ZennoFenStd;
using Xunit;

namespace BrireTo.SDK.Tests.ZennoFen
{
    public class AgencyApprovalTests
    {
        /// <summary>
        /// Builds an M821SE record whose PTB block has a fixed timestamp of 1234, which later shows
        /// up as the firmware install date; sensitivities default to 0.
        /// </summary>
        private static SpartanRecord Record(string fw, uint sealState, uint flags, float certified = 0, float actual = 0)
        {
            return new SpartanRecord
            {
                MeterType = MeterType.M821SE,
                FwVersion = fw,
                PTBInfo = new PTBInfo_t { sealState = sealState, sealStateFlags = flags, timestamp = 1234, certifiedMicSensitivity = certified, actualMicSensitivity = actual }
            };
        }

        [Fact]
        public void UniqueFileIdJoinsTypeSerialTimeAndSequenceInHex()
        {
            var rec = new SpartanRecord { MeterType = MeterType.M831C, SerialNumber = "12345", StartTimeSeconds = 0x5F5E1000, SequenceId = 7 };
            var translator = new SpartanTranslator();

            // Worked id: M831C prints as 004, serial "12345" is 0x3039, the start time is already
            // hex, and sequence 7 pads to 00000007, with all four joined by colons.
            Assert.Equal("004:00003039:5F5E1000:00000007", translator.GetUniqueFileId(rec));

            var ids = new[]
            {
                translator.GetUniqueFileId(rec),
                translator.GetUniqueFileId(MeterType.M821SE, "12345", 0x5F5E1000, 7),
                translator.GetUniqueFileId(MeterType.M831C, "12346", 0x5F5E1000, 7),
                translator.GetUniqueFileId(MeterType.M831C, "12345", 0x5F5E1001, 7),
                translator.GetUniqueFileId(MeterType.M831C, "12345", 0x5F5E1000, 8),
            };
            // Each later id changes one field of the first (type, serial, time, sequence), so five
            // distinct ids show every field takes part.
            Assert.Equal(ids.Length, ids.Distinct().Count());

            // Values above 32 bits print both words; text serials are kept, cut to 23 characters;
            // a missing serial gives no id.
            var approval = new AgencyApproval();
            // 4294967298 is 2^32 + 2, which prints as the two words 00000001 and 00000002; the
            // start time 0x1_0000_0002 is the same value.
            Assert.Equal("00E:0000000100000002:0000000100000002:00000000", approval.GetUniqueFileId(MeterType.Pro616, "4294967298", 0x1_0000_0002, 0));
            // "AB-1234567890123456789XYZ" has 25 characters, and keeping 23 drops the trailing
            // "YZ".
            Assert.Equal("004:AB-1234567890123456789X:00000000:00000000", approval.GetUniqueFileId(MeterType.M831C, "AB-1234567890123456789XYZ", 0, 0));
            Assert.Equal(string.Empty, approval.GetUniqueFileId(MeterType.M831C, null, 0, 0));
        }

        [Fact]
        public void FirmwareOnTheApprovedListPassesAndOneOffItIsReported()
        {
            // 1.500P10 is on the M821SE PTB list (see the table check below), and 50 is the
            // certified sensitivity in mV/Pa.
            var approved = new AgencyApprovalInfo(Record("1.500P10", GalneRo.ValidPTBSeal, 0, 50f), true);
            Assert.Equal("Valid", approved.SealValidString);
            Assert.Equal(" - PTB", approved.AgencyAcronym);
            Assert.True(approved.IsFirmwareApproved);
            Assert.False(approved.InvalidFirmware);
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched only while the definition is built, which shows its numbers
            // are formatted at construction and would otherwise follow the machine's decimal
            // separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var shown = new AgencyApprovalDefinition(approved);
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(("Valid", "1.500P10", 1234u), (shown.Seal, shown.FwVersion, shown.FwInstallDate));
            // 50 mV/Pa is 0.05 V/Pa, and 20 × log10(0.05) = -26.02 dB re 1V/Pa.
            Assert.Equal(("-26.02 dB re 1V/Pa", "50.00 mV/Pa"), (shown.CertifiedSensitivity_dB, shown.CertifiedSensitivity_mV));
            // An actual sensitivity of 0 is shown as "Not set", with an empty mV string.
            Assert.Equal(("Not set", ""), (shown.ActualSensitivity_dB, shown.ActualSensitivity_mV));
            Assert.Empty(shown.Errors);

            // The seal state alone is valid, yet firmware missing from the approved list makes the
            // whole seal invalid.
            var offList = new AgencyApprovalInfo(Record("1.500P12", GalneRo.ValidPTBSeal, 0), true);
            Assert.Equal("Invalid", offList.SealValidString);
            Assert.True(offList.InvalidFirmware);
            Assert.False(offList.IsFirmwareApproved);
            Assert.Equal(new[] { "- Install PTB certified firmware." }, new AgencyApprovalDefinition(offList).Errors);

            // The table is matched per meter type and agency; an option that is off gives None.
            var table = new AgencyApproval();
            Assert.Equal(new[] { "1.000P00", "1.500P10" }, table.GetApprovedFirmwareList(MeterType.M821SE, Agency.PTB));
            Assert.Equal(Agency.LNE, table.GetAgency("1.500P11", MeterType.Pro616));
            Assert.Equal(Agency.Unknown, table.GetAgency("1.500P11", MeterType.M831C));
            Assert.Equal(Agency.None, table.GetAgency("1.500P11", MeterType.Pro616, false));
        }

        [Fact]
        public void SealStateDecodesToTheNamedStates()
        {
            // The six flag bits map in order to option, mic, calibration, mic correction, merged
            // and hardware, and the other six states stay false.
            var info = new AgencyApprovalInfo(Record("1.500P10", GalneRo.ValidPTBSeal, 0x01 | 0x10 | 0x40 | 0x100 | 0x200 | 0x400), true);
            Assert.Equal("Invalid", info.SealValidString);
            Assert.Equal((true, true, true, true, true, true),
                (info.InvalidOption, info.InvalidMic, info.InvalidCalibration, info.InvalidMicCorrection, info.InvalidMerged, info.InvalidHardware));
            Assert.Equal((false, false, false, false, false, false),
                (info.InvalidFirmware, info.InvalidMode, info.InvalidPreamp, info.InvalidNF30, info.InvalidSensitivity, info.InvalidParseError));
            // Five messages come out for these six flags, in a fixed order.
            Assert.Equal(new[] { "- Enable the PTB option.", "- Install a 377B02 microphone.", "- Set a valid microphone correction.",
                "- Make sure the actual microphone sensitivity is within the limit.", "- The file has been merged." },
                new AgencyApprovalDefinition(info).Errors);

            // Only the masked part of the seal state counts; a zeroed block (no approval data) is
            // not a valid seal.
            var masked = new AgencyApprovalInfo(Record("1.500P10", ~GalneRo.SealStateMask | GalneRo.ValidPTBSeal, 0), true);
            // Bits outside the mask do not affect validity, while SealState still returns the raw
            // value with those bits set.
            Assert.Equal(("Valid", ~GalneRo.SealStateMask | GalneRo.ValidPTBSeal), (masked.SealValidString, masked.SealState));
            Assert.Equal("Invalid", new AgencyApprovalInfo(Record("1.500P10", 0, 0), true).SealValidString);

            // Any parse error breaks the seal and sets bit 23 of the flags.
            var parsed = Record("1.500P10", GalneRo.ValidPTBSeal, 0);
            parsed.ParseErrors = ParseError.AgencyApproval;
            var broken = new AgencyApprovalInfo(parsed, true);
            // The flags start at 0, so after the parse error they equal the mask exactly.
            Assert.Equal(("Invalid", true, AgencyApprovalInfo._ptbParseErrorMask), (broken.SealValidString, broken.InvalidParseError, broken.SealStateFlags));
            Assert.Equal(new[] { "- A parse error occurred; see the note." }, new AgencyApprovalDefinition(broken).Errors);

            // With the option off nothing is read from the record.
            var off = new AgencyApprovalInfo(null, false);
            // A null record is accepted when the option is off, and the seal string stays null.
            Assert.Null(off.SealValidString);
            Assert.False(new AgencyApprovalDefinition(null).HasOption);
        }

        [Fact]
        public void MicRangeDependsOnTheMicrophoneModel()
        {
            var range = new MicRange();
            // The first value is the larger limit: 182/62 for the 377A12, and 140/20 for the
            // 377B02 and 375A04.
            Assert.Equal((182f, 62f), range.GetRange(MicModel.MIC_377A12));
            Assert.Equal((140f, 20f), range.GetRange(MicModel.MIC_377B02));
            Assert.Equal((140f, 20f), range.GetRange(MicModel.MIC_375A04));
            // Other models get the int extremes as floats, so in effect no limit applies.
            Assert.Equal(((float)int.MaxValue, (float)int.MinValue), range.GetRange(MicModel.MIC_OTHER));
        }
    }
}

/*
 * Works out a record's agency-approval status when the object is constructed. The constructor
 * stores the record and the option flag, then calls Validate, which copies firmware, hardware,
 * seal, microphone and calibration data from the record into properties. The seal flags start from
 * the record's values and gain extra bits for unrecognised firmware and for seal-breaking parse
 * errors. They are then split into the individual Invalid* booleans. When the option is off,
 * Validate changes nothing and every property keeps its default.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDStrings.Properties;
using static System.String;

namespace BrireTo.SDK.ZennoFenStd
{
    public class AgencyApprovalInfo : IAgencyApprovalInfo
    {
        /// <summary>
        /// Bit 23 (0x800000) marks a seal-breaking parse error. It lies outside the bits decoded
        /// into the Invalid* flags below and is reported through InvalidParseError instead.
        /// </summary>
        public const uint _ptbParseErrorMask = 1 << 23;

        #region Constructors

        private readonly ILDRecord _rec;

        public AgencyApprovalInfo(ILDRecord rec, bool optionEnabled)
        {
            HasAgencyApprovalOption = optionEnabled;
            _rec = rec;
            Validate();
        }
        #endregion


        #region Properties
        public bool HasAgencyApprovalOption { get; set; }
        public string SealValidString { get; set; }
        public bool IsFirmwareApproved { get; set; }
        public string AgencyAcronym { get; set; }
        public string PreampName { get; set; }
        public string AgencyFirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string FullModelString { get; set; }
        public string MicrophoneInfo { get; set; }
        public uint CalDateTime { get; set; }
        public uint Timestamp { get; set; }
        public float CertifiedMicSensitivity { get; set; }
        public float ActualMicSensitivity { get; set; }
        public uint SealState { get; set; }
        public uint SealStateFlags { get; set; }
        public bool InvalidMerged { get; private set; }
        public bool InvalidCalibration { get; private set; }
        public bool InvalidSensitivity { get; private set; }
        public bool InvalidOption { get; private set; }
        public bool InvalidFirmware { get; private set; }
        public bool InvalidHardware { get; private set; }
        public bool InvalidMic { get; private set; }
        public bool InvalidMicCorrection { get; private set; }
        public bool InvalidMode { get; private set; }
        public bool InvalidNF30 { get; private set; }
        public bool InvalidPreamp { get; private set; }
        public bool InvalidParseError { get; private set; }
        #endregion

        public void Validate()
        {
            if (HasAgencyApprovalOption)
            {
                AgencyFirmwareVersion = _rec.FwVersion;
                HardwareVersion = _rec.HwVersion ?? Empty;

                AgencyApproval agencyApproval = new AgencyApproval();
                // The lookup uses the version alone, so the meter type plays no part. A version
                // that is not in the table counts as unapproved.
                var ag = agencyApproval.GetAgency(AgencyFirmwareVersion);

                AgencyAcronym = Empty;
                SealState = _rec.PTBInfo.sealState;
                SealStateFlags = _rec.PTBInfo.sealStateFlags;
                switch (ag)
                {
                    case Agency.None:
                    case Agency.Unknown:
                        // Setting bit 0x02 here makes InvalidFirmware true below. It also forces
                        // SealValidString to the invalid text, because that test requires every
                        // flag bit to be zero.
                        SealStateFlags |= 0x02;
                        IsFirmwareApproved = false;
                        break;
                    default:
                        IsFirmwareApproved = true;
                        // For example, Agency.LNE gives " - LNE". Unapproved firmware leaves the
                        // acronym empty.
                        AgencyAcronym = " - " + ag.ToString().ToUpper();
                        break;
                }

                //Shared fields
                FullModelString = _rec.GetFullModelString();
                Timestamp = _rec.PTBInfo.timestamp;
                PreampName = _rec.PreampName;
                MicrophoneInfo = _rec.GetMicrophoneInfo();

                Calibration calibration = _rec.GetPreCalData();
                CalDateTime = calibration.CalibrationDate;
                CertifiedMicSensitivity = _rec.PTBInfo.certifiedMicSensitivity;
                ActualMicSensitivity = _rec.PTBInfo.actualMicSensitivity;
                // The seal is valid only when the masked seal state equals ValidPTBSeal and no
                // flag bit is set, including any 0x02 bit added above.
                SealValidString = GalneRo.ValidPTBSeal == (GalneRo.SealStateMask & _rec.PTBInfo.sealState) && SealStateFlags == 0 ? Resources.GIDS_valid : Resources.GIDS_invalid;

                // SealBreakingErrors returns every bit set, so any nonzero ParseErrors together
                // with ParseErrorOccurred breaks the seal. This check runs after SealValidString
                // is assigned, so it overrides a valid result.
                if (_rec.ParseErrorOccurred && (_rec.ParseErrors & SealBreakingErrors()) != 0)
                {
                    SealStateFlags |= _ptbParseErrorMask;
                    SealValidString = Resources.GIDS_invalid;
                    InvalidParseError = _rec.ParseErrorOccurred;
                }

                //32 bit Seal State flags
                InvalidOption = (0x01 & SealStateFlags) != 0;
                InvalidFirmware = (0x02 & SealStateFlags) != 0;
                InvalidMode = (0x04 & SealStateFlags) != 0;
                InvalidPreamp = (0x08 & SealStateFlags) != 0;
                InvalidMic = (0x10 & SealStateFlags) != 0;
                InvalidNF30 = (0x20 & SealStateFlags) != 0;
                InvalidCalibration = (0x40 & SealStateFlags) != 0;
                InvalidSensitivity = (0x80 & SealStateFlags) != 0;
                InvalidMicCorrection = (0x100 & SealStateFlags) != 0;
                InvalidMerged = (0x200 & SealStateFlags) != 0;
                InvalidHardware = (0x400 & SealStateFlags) != 0;
            }
        }

        /// <summary>
        /// All 32 bits are set, so every ParseError value is treated as seal-breaking.
        /// </summary>
        public ParseError SealBreakingErrors()
        {
            return (ParseError)(uint.MaxValue);
        }

    }
}

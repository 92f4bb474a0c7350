/*
 * Turns an IAgencyApprovalInfo into display-ready values for the agency approval section of a
 * report, all within the constructor. A null info leaves HasOption false, Errors empty and every
 * other property at its default. Otherwise the constructor copies the identifying fields and
 * formats the certified and actual microphone sensitivities into a dB text and an mV text. A
 * sensitivity outside the open range 0.0001 to 99990 shows the not-set resource text with an empty
 * mV column. When the seal string equals the invalid resource text, it also builds a dash-prefixed
 * list of localized messages, one for each failing check.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDStrings.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    /// <summary>
    /// Container class that defines an agency approval section formatted for display on a report.
    /// </summary>
    public class AgencyApprovalDefinition {

        /// <summary>
        /// Stays null when no info is given, because it is set only in the non-null branch.
        /// </summary>
        public string Manufacturer { get; private set; }
        public bool HasOption { get; }
        public string Model { get; }
        public string FwVersion { get; }
        public uint FwInstallDate { get; }
        public string Preamp { get; }
        public string Microphone { get; }
        public uint LastCal { get; }
        public string CertifiedSensitivity_dB { get; }
        public string CertifiedSensitivity_mV { get; }
        public string ActualSensitivity_dB { get; }
        public string ActualSensitivity_mV { get; }
        public string Seal { get; }

        /// <summary>
        /// Starts as an empty array, so callers can enumerate it without a null check when info is
        /// null or the seal is not invalid.
        /// </summary>
        public string[] Errors { get; } = new string[0];

        public AgencyApprovalDefinition(IAgencyApprovalInfo agencyApprovalInfo) {
            // The null-conditional makes a null info give false instead of throwing.
            HasOption = agencyApprovalInfo?.HasAgencyApprovalOption ?? false;
            if (agencyApprovalInfo != null) {
                // Strips the trademark sign from the model text before display.
                Model = agencyApprovalInfo.FullModelString.Replace("™", "");
                FwVersion = agencyApprovalInfo.AgencyFirmwareVersion;
                FwInstallDate = agencyApprovalInfo.Timestamp;
                Preamp = agencyApprovalInfo.PreampName;
                Microphone = agencyApprovalInfo.MicrophoneInfo;
                LastCal = agencyApprovalInfo.CalDateTime;
                (CertifiedSensitivity_dB, CertifiedSensitivity_mV) = agencyApprovalInfo.CertifiedMicSensitivity > 0.0001f && agencyApprovalInfo.CertifiedMicSensitivity < 99990
                    ? agencyApprovalInfo.CertifiedMicSensitivity.TwoColSensitivity(true, GalneRo.TwoDecimals, true)
                    : (Resources.GIDS_notSet, "");
                (ActualSensitivity_dB, ActualSensitivity_mV) = agencyApprovalInfo.ActualMicSensitivity > 0.0001f && agencyApprovalInfo.ActualMicSensitivity < 99990
                    ? agencyApprovalInfo.ActualMicSensitivity.TwoColSensitivity(true, GalneRo.TwoDecimals, true)
                    : (Resources.GIDS_notSet, "");
                Seal = agencyApprovalInfo.SealValidString;
                // A fixed string, assigned only when info exists.
                Manufacturer = "BrireTo";

                // Errors are gathered only when the seal text matches the invalid resource
                // exactly, so any other seal text leaves Errors empty.
                List<string> errList = new List<string>();
                if (agencyApprovalInfo.SealValidString == Resources.GIDS_invalid) {
                    // Each set flag adds its message in this fixed order; for example,
                    // InvalidOption and InvalidMode together give two entries, with the option
                    // message first.
                    if (agencyApprovalInfo.InvalidOption) {
                        errList.Add(Resources.GIDS_enablePtbOption);
                    }
                    if (agencyApprovalInfo.InvalidFirmware) {
                        errList.Add(Resources.GIDS_installPtbCertifiedFirmware);
                    }
                    if (agencyApprovalInfo.InvalidMic) {
                        errList.Add(Resources.GIDS_install377B02Microphone);
                    }
                    if (agencyApprovalInfo.InvalidMicCorrection) {
                        errList.Add(Resources.GIDS_setValidMicCorrection);
                    }
                    if (agencyApprovalInfo.InvalidMode) {
                        errList.Add(Resources.GIDS_setInstrumentModeToSLM);
                    }
                    if (agencyApprovalInfo.InvalidPreamp) {
                        errList.Add(Resources.GIDS_installApprovedPreamp);
                    }
                    if (agencyApprovalInfo.InvalidSensitivity) {
                        errList.Add(Resources.GIDS_setCertifiedMicSensitivity);
                    }
                    if (agencyApprovalInfo.InvalidCalibration) {
                        errList.Add(Resources.GIDS_actualMicSensitivityWithinLimit);
                    }
                    if (agencyApprovalInfo.InvalidMerged) {
                        errList.Add(Resources.GIDS_fileHasBeenMerged);
                    }
                    if (agencyApprovalInfo.InvalidParseError) {
                        errList.Add(Resources.GIDS_parseErrorSeeNote);
                    }
                    // Each message is prefixed with a dash and a space, so "msg" becomes "- msg".
                    Errors = errList.Select(e => $"- {e}").ToArray();
                }
            }
        }
    }
}

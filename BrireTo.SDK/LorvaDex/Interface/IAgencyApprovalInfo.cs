/*
 * Holds the settable facts of a record that bear on agency approval: option, firmware, model,
 * microphone, preamp, calibration time and sensitivities. It also holds read-only Invalid flags,
 * one per cause of failure, next to a Validate method.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The agency approval (seal) state of a record and what breaks it.
    /// </summary>
    public interface IAgencyApprovalInfo
    {
        bool HasAgencyApprovalOption { get; set; }

        string SealValidString { get; set; }

        string PreampName { get; set; }

        string AgencyFirmwareVersion { get; set; }

        string FullModelString { get; set; }

        string MicrophoneInfo { get; set; }

        uint CalDateTime { get; set; }

        uint Timestamp { get; set; }

        float CertifiedMicSensitivity { get; set; }

        float ActualMicSensitivity { get; set; }

        /// <summary>
        /// The Invalid flags have no setters, so callers can only read them.
        /// </summary>
        bool InvalidMerged { get; }

        bool InvalidCalibration { get; }

        bool InvalidSensitivity { get; }

        bool InvalidOption { get; }

        bool InvalidFirmware { get; }

        bool InvalidMic { get; }

        bool InvalidMicCorrection { get; }

        bool InvalidMode { get; }

        bool InvalidPreamp { get; }

        bool InvalidParseError { get; }

        void Validate();
    }
}

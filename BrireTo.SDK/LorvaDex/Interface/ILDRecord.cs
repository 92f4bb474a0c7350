/*
 * Describes a record translated from a data file: the meter's model, serial, firmware and hardware
 * versions, the general info strings, the file path, the start and run time as uint seconds, and
 * its parse issues and errors. It can also produce the full model string, microphone info,
 * pre-calibration data and room acoustics data as JSON.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A record translated from a meter's data file.
    /// </summary>
    public interface ILDRecord
    {
        string DataFileName { get; set; }

        string Model { get; set; }

        string SerialNumber { get; set; }

        string FwVersion { get; set; }

        string HwVersion { get; set; }

        string User { get; set; }

        string Location { get; set; }

        string JobDescription { get; set; }

        string GenInfoNote { get; set; }

        string FilePath { get; set; }

        uint StartTimeSeconds { get; set; }

        uint RunTimeSeconds { get; set; }

        /// <summary>
        /// TmsEnabled, Issues and ParseErrorOccurred have no setters, so callers only read them.
        /// </summary>
        bool TmsEnabled { get; }

        IList<string> Issues { get; }

        bool ParseErrorOccurred { get; }

        ParseError ParseErrors { get; set; }

        int SkipThreshold { get; set; }

        MeterType MeterType { get; set; }

        PTBInfo_t PTBInfo { get; set; }

        string PreampName { get; set; }

        uint SequenceId { get; set; }

        string UniqueFileId { get; set; }

        string GetFullModelString();

        string GetMicrophoneInfo();

        /// <summary>
        /// skipSessionLog defaults to false, so a plain call includes the session log.
        /// </summary>
        Calibration GetPreCalData(bool skipSessionLog = false);

        bool IsRoomAcousticsAvailable();

        JObject GetRoomsDataAsJson();
    }
}

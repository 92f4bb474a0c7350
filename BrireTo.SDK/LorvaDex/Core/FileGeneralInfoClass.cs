/*
 * Data holder for a file's general header fields: instrument model, serial number and firmware,
 * user, location, job, note, and a limit-line flag and value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace BrireTo.SDK.LorvaDex.Core
{
    public class FileGeneralInfoClass
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }

        /// <summary>
        /// User, Location, JobDescription and Note start as empty strings, and the limit line
        /// starts off at 0; Model, SerialNumber and FirmwareVersion stay null until assigned.
        /// </summary>
        public FileGeneralInfoClass()
        {
            this.User = string.Empty;
            this.Location = string.Empty;
            this.JobDescription = string.Empty;
            this.Note = string.Empty;
            this.DisplayLimitLine = false;
            this.LimitLineValue = 0;
        }
    }
}

using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Stores the set of custom report flags for either main or partial reports on a Spartan
    /// </summary>
    [Serializable]
    public struct CustomReportSettingsSpartan_t : Interface.ISupportByteArrayConversion
    {
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS0")]
        public uint CustomReportFlags0;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS1")]
        public uint CustomReportFlags1;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS2")]
        public uint CustomReportFlags2;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS3")]
        public uint CustomReportFlags3;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS4")]
        public uint CustomReportFlags4;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS5")]
        public uint CustomReportFlags5;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS6")]
        public uint CustomReportFlags6;
        /// <summary>
        /// Bitfield values
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS7")]
        public uint CustomReportFlags7;
    }
}

/*
 * Models the versioned file index JSON. It holds root directories for instruments, firmware and
 * docs, plus maps from names to entries for docs and firmware. Each entry uses short JSON keys for
 * its file name, server path and revision.
 */
using BrireTo.SDK.LorvaDex.Services;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Services
{
    public class VersionedFileEntry
    {
        [JsonProperty("fn")] public string FileName { get; set; }
        /// <summary>
        /// Under DefaultValueHandling.Ignore, a null ServerPath is left out when serializing.
        /// </summary>
        [JsonProperty("sp", DefaultValueHandling = DefaultValueHandling.Ignore)] public string ServerPath { get; set; }
        [JsonProperty("rev")] public string Revision { get; set; }
    }

    public class VersionedFileIndex
    {
        public int Epoch { get; set; }

        public string InstRoot { get; set; }
        public string FwRoot { get; set; }
        public string DocRoot { get; set; }

        /// <summary>
        /// Both maps start empty, so an index whose JSON omits them still supports TryGetValue.
        /// </summary>
        public Dictionary<string, VersionedFileEntry> Docs { get; set; } = new Dictionary<string, VersionedFileEntry>();
        public Dictionary<string, VersionedFileEntry> Firmware { get; set; } = new Dictionary<string, VersionedFileEntry>();
    }
}

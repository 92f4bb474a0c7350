/*
 * Describes one data file listed from a meter or held locally, in the shape that is serialized to
 * JSON. FromFileSummaryJObject builds a node from a file-summary JSON object and derives a short
 * display name, the storage and a token that also serves as id. The Merge overloads later fold in
 * a local file's length or the values from a reloaded listing. downloadPercent and the date
 * strings are recomputed from stored fields on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FileNode
    {
        public string name { get; set; }

        [JsonIgnore]
        public string filename { get; set; }

        public string localFileName { get; set; }

        public ulong size { get; set; }

        public string type { get; set; }

        public ulong downloaded { get; set; }

        /// <summary>
        /// A file that is not on the meter reports 100. Otherwise 0 bytes gives 0, and any other
        /// count gives downloaded*100/size clamped to 1..100, so a started download never shows 0.
        /// For example, 5 of 2048 bytes computes 0 and shows 1, while 1024 of 2048 shows 50.
        /// </summary>
        public int downloadPercent => onMeter ? (downloaded == 0 ? 0 : Math.Max(1, Math.Min((int)((long)(downloaded * 100) / (long)size), 100))) : 100;

        public string token { get; set; }

        public string id => token;

        public string parent { get; set; }

        public bool isFile { get; set; }

        public bool onMeter { get; set; }

        public bool downloading { get; set; }

        public bool canceled { get; set; }

        public UInt32 startDate { get; set; }

        /// <summary>
        /// startDate counts seconds from the Unix epoch in UTC and is formatted with the invariant
        /// culture as yyyy-MM-dd HH:mm; dateCreated below uses the same value.
        /// </summary>
        public string dateModified => $"{new DateTime(1970, 1, 1, 0, 0, 0, 0, new GregorianCalendar(), DateTimeKind.Utc).AddSeconds(startDate).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}";

        public string dateCreated => $"{new DateTime(1970, 1, 1, 0, 0, 0, 0, new GregorianCalendar(), DateTimeKind.Utc).AddSeconds(startDate).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}";

        public bool hasChild { get; set; }

        // For sorting
        public int index { get; set; }

        public string filterPath { get; set; } = ".";

        public float metric { get; set; }

        public string metricType { get; set; }

        public float metric2 { get; set; }

        public string metric2Type { get; set; }

        public string project { get; set; }

        public int runTime { get; set; }

        /// <summary>Storage of file (default or USB)</summary>
        public int storage { get; set; }

        public string model { get; set; }

        public string serialNumber { get; set; }

        public UInt32 localDateModified { get; set; }

        [JsonIgnore]
        public bool ExtraDownloadOptions { get; set; }

        [JsonIgnore]
        public bool AddMeta { get; set; }

        [JsonIgnore]
        public int Tries { get; set; }

        /// <summary>
        /// Fields are read by key: FilePath, FileType, FileSize, Project, RunTime, Model,
        /// SerialNumber, StartTime, LastModifiedTime, Metric1Level and Metric1Type. A missing
        /// FileType becomes an empty type, and a missing FileSize or Metric1Level becomes 0.
        /// </summary>
        public static FileNode FromFileSummaryJObject(string parent, JObject data)
        {
            var node = new FileNode() as FileNode;

            node.filename = Path.GetFileName((string)data["FilePath"]);
            node.localFileName = (string)data["FilePath"];
            node.type = (string)data["FileType"];
            if (string.IsNullOrEmpty(node.type))
            {
                node.type = "";
            }
            node.type = node.type.Replace(".", "");

            // with type and number included, some names are too long to show completely.
            var reNumber = @"\-[0-9]+\.ld7";
            // The name is split into at most four pieces on '-' or space, and the fourth piece
            // keeps any remaining separators. For ld7 files with at least three pieces and a
            // -digits.ld7 ending, the third piece is the name, so X-Y-Park-001.ld7 gives Park.
            // Other files take the last piece, so X-Y-Z-site-usb gives site-usb, which sets
            // storage 3 and becomes site.
            var segments = Path.GetFileNameWithoutExtension(node.filename).Split(new char[] { '-', ' ' }, 4);
            if ("ld7" == node.type.ToLower())
            {
                if ((segments.Length >= 3) && Regex.IsMatch(node.filename, reNumber, RegexOptions.IgnoreCase))
                {
                    string nameFromSegments = (segments.Length == 3) ? segments.Last() : segments[2];
                    node.name = nameFromSegments;
                }
                else
                {
                    // This handles the case where the File Naming Group is set to none and the username SLM prefix has been removed.
                    node.name = Path.GetFileNameWithoutExtension(node.filename);
                }
            }
            else
            {
                string nameFromSegments = segments.Last();
                if (node.filename.EndsWith(".raw"))
                {
                    nameFromSegments += "-raw";
                }
                if (nameFromSegments.Contains("-usb"))
                {
                    node.storage = 3;
                    nameFromSegments = nameFromSegments.Replace("-usb", "");
                }
                node.name = nameFromSegments;
            }

            node.size = ((ulong?)data["FileSize"]).GetValueOrDefault();
            node.parent = parent;
            node.project = (string)data["Project"];
            node.runTime = (int)data["RunTime"];
            node.isFile = true;
            node.onMeter = false;
            node.downloading = false;

            // Store the model and serial number, we need it later
            // as well. For example, when we request a file,
            // we don't need to requery the model and sn.
            node.model = ((string)data["Model"])?.Trim();
            node.serialNumber = (string)data["SerialNumber"];

            uint start = 0;
            // If reading StartTime as an unsigned value throws, it is reread as a signed int and
            // cast to uint; a missing value gives 0.
            try
            {
                start = data.Value<uint?>("StartTime") ?? 0;
            }
            catch
            {
                start = (uint)(data.Value<int?>("StartTime") ?? 0);
            }
            node.startDate = start;

            node.localDateModified = data.Value<uint?>("LastModifiedTime") ?? 0;

            node.metric = ((float?)data["Metric1Level"]).GetValueOrDefault();
            node.metricType = (string)data["Metric1Type"];

            // Appending -usb keeps a USB copy's token distinct from a same-named file in default
            // storage.
            node.token = $"{node.model}-{node.serialNumber}-{node.name}-{node.startDate}";
            if (3 == node.storage)
            {
                node.token += "-usb";
            }

            return node;
        }


        /// <summary>
        /// Takes downloaded from the local file's length and keeps only the file's name, without
        /// its directory.
        /// </summary>
        public void Merge(FileInfo data)
        {
            downloaded = (ulong)data.Length;
            localFileName = data.Name;
        }

        // Merging fileList and existingList when reloading the directory.
        public void Merge(FileNode newNode)
        {
            // Download state and file details are copied only when newNode's size exceeds the
            // amount already downloaded; for example, a size of 4096 over 1024 downloaded sets
            // downloaded to 4096. The metric fields are copied in every case.
            ulong size = newNode.size;
            if (size > downloaded)
            {
                downloaded = Math.Max(size, downloaded);
                localFileName = newNode.localFileName;
                project = newNode.project;
                runTime = newNode.runTime;
            }

            metric = newNode.metric;
            metricType = newNode.metricType;

            metric2 = newNode.metric2;
            metric2Type = newNode.metric2Type;

        }





    }
}

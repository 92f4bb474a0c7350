/*
 * Exercises how RawResponse repairs malformed meter JSON and falls back when repair fails. It also
 * covers how FileNode turns a file-listing entry into a node and merges later listings into it.
 */
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Communication
{
    public class MeterRepliesTests
    {
        /// <summary>
        /// Marks the raw reply as successful so that only the JSON conversion decides the outcome.
        /// </summary>
        private static RawResponse Reply(string text) => new RawResponse(Encoding.UTF8.GetBytes(text)) { Success = true };

        [Fact]
        public void RawReplyWithMeterFaultsIsRepairedAndParsed()
        {
            // Padding around ':' with a '+', leading zeros, nan/-inf/---, a CR and a "*XX" check block.
            string raw = "{\"Level\" :  +007.5,\"Offset\":-0012,\"Min\":nan,\"Max\":-inf,\"Pk\":---,\r\"Ok\":1}*3F\n";

            using (var json = Reply(raw).JsonResponseFromRawResponse(JsonSanitization.All))
            {
                Assert.True(json.Success, json.ErrorMsg);
                // Each fault must come out as a plain number: +007.5 becomes 7.5, -0012 becomes
                // -12, and nan, -inf and --- all become -99.9. The CR and the trailing check block
                // disappear.
                Assert.True(JToken.DeepEquals(
                    JObject.Parse("{\"Level\":7.5,\"Offset\":-12,\"Min\":-99.9,\"Max\":-99.9,\"Pk\":-99.9,\"Ok\":1}"), json.Json));
            }

            // Partial sanitization that leaves the reply invalid is retried with All, and noted.
            var partly = Reply(raw);
            // WhitespacePadding alone would leave the nan and the leading zeros, yet Level still
            // reads 7.5 and Success stays true. The only trace of the retry is the message in
            // ErrorMsg.
            JToken token = partly.ConvertRawDataToJson(JsonSanitization.WhitespacePadding);
            Assert.Equal(7.5, (double)token["Level"]);
            Assert.True(partly.Success);
            Assert.Contains("Invalid json detected", partly.ErrorMsg);
        }

        [Fact]
        public void ReplyThatCannotBeRepairedGivesEmptyJsonAndTheParseError()
        {
            var raw = Reply("{\"Level\":,\"Ok\"");

            using (var json = raw.JsonResponseFromRawResponse(JsonSanitization.All))
            {
                // A reply that is still invalid after repair turns Success false and yields an
                // empty object rather than null. The error message names both the method and the
                // exception type.
                Assert.False(json.Success);
                Assert.Empty((JObject)json.Json);
                Assert.Contains("ConvertRawDataToJson: JsonReaderException: ", json.ErrorMsg);
            }
        }

        [Fact]
        public void FileListingEntryBecomesNode()
        {
            var entry = JObject.Parse(@"{""FilePath"":""/data/831C-SLM-Lobby-0042.ld7"",""FileType"":"".ld7"",""FileSize"":2048,
                ""Project"":""P1"",""RunTime"":60,""Model"":"" 831C "",""SerialNumber"":""11"",""StartTime"":1700000000,
                ""Metric1Level"":54.5,""Metric1Type"":""LAeq""}");

            var node = FileNode.FromFileSummaryJObject("root", entry);

            // For .ld7 files the name is cut out of the file path. The token joins the model with
            // its surrounding spaces trimmed, the serial, that name and the raw StartTime seconds.
            Assert.Equal("Lobby", node.name);
            Assert.Equal(2048UL, node.size);
            Assert.Equal("2023-11-14 22:13", node.dateModified);
            Assert.Equal("831C-11-Lobby-1700000000", node.token);
            Assert.Equal(54.5f, node.metric);

            // Other types take the last name segment; a "-usb" marker means USB storage.
            entry["FilePath"] = "/data/831C-SLM-Lobby 0007-usb.raw";
            entry["FileType"] = "raw";
            node = FileNode.FromFileSummaryJObject("root", entry);
            // The raw file's name becomes 0007-raw, and the -usb marker gives storage 3.
            Assert.Equal("0007-raw", node.name);
            Assert.Equal(3, node.storage);
            Assert.EndsWith("-usb", node.token);

            // Reloading the listing moves the download state forward only.
            node.onMeter = true;
            // A listing entry of 1024 bytes against the node's 2048 bytes gives 50 percent. The
            // later 512-byte entry would give 25, but the percentage stays at 50 while the metric
            // still moves to 61.
            node.Merge(new FileNode { size = 1024, metric = 60f });
            Assert.Equal(50, node.downloadPercent);
            node.Merge(new FileNode { size = 512, metric = 61f });
            Assert.Equal(50, node.downloadPercent);
            Assert.Equal(61f, node.metric);
        }
    }
}

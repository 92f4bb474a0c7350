/*
 * Tests staged and single-request uploads against a meter stub that writes each received file into
 * a per-test temporary folder and records every block it takes. A staged upload is started from a
 * stream and sent in blocks of the stub's block size. The tests then check the file contents, the
 * block numbers and the block lengths that arrived. A wrapping connection refuses one block so
 * that the failure result can be checked, and the last test covers a refused start and the
 * path-plus-bytes overload.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.Stubs.Meter;
using Xunit;

namespace BrireTo.SDK.Tests.Communication
{
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test class instance gives each test its own folder, so parallel tests
        /// never share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "meter-" + Guid.NewGuid());

        public void Dispose() => Directory.Delete(_folder, true);

        [Theory]
        [InlineData(0)]
        [InlineData(300)]   // the stream is handed over past a header that is not sent
        public async Task StagedUploadArrivesWholeInBlocks(int startOffset)
        {
            var meter = new MeterConnectionStub(_folder, blockSize: 1024, streams: 2);
            var payload = new byte[5000];
            new Random(7).NextBytes(payload);
            // The stream holds startOffset zero bytes and then the payload, and is positioned past
            // the zeros; the file assertion passes only if the upload reads from the current
            // position rather than from zero.
            var source = new MemoryStream(new byte[startOffset].Concat(payload).ToArray()) { Position = startOffset };

            var result = await meter.Upload((VerbatimTransferFileType)3, "setup 1&2.bin", source).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Empty(result);
            Assert.Equal(payload, File.ReadAllBytes(Path.Combine(_folder, "setup 1&2.bin")));
            // Blocks are sorted before checking because two streams can deliver them in either
            // order.
            var blocks = meter.ReceivedBlocks.OrderBy(b => b.BlockNum).ToList();
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, blocks.Select(b => b.BlockNum));
            // 5000 bytes at 1024 per block gives four full blocks and a last block of 5000 − 4096
            // = 904.
            Assert.Equal(new[] { 1024, 1024, 1024, 1024, 904 }, blocks.Select(b => b.Length));
        }

        [Fact]
        public async Task RefusedBlockMarksFailureOnceTheOtherBlocksAreSent()
        {
            var meter = new MeterConnectionStub(_folder, blockSize: 1024, streams: 1);

            // 3000 bytes at 1024 per block gives blocks 0, 1 and 2, the last of 952 bytes.
            var result = await new RefusesBlockOne(meter).Upload((VerbatimTransferFileType)3, "setup.bin", new MemoryStream(new byte[3000])).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal("Failed", (string)result["Result"]);
            // Block 1 is answered by the wrapper and never reaches the stub, yet block 2 is still
            // sent; the comparison is unordered, which holds here because there is a single
            // stream.
            Assert.Equal(new[] { 0, 2 }, meter.ReceivedBlocks.Select(b => b.BlockNum));
        }

        /// <summary>
        /// A link on which the meter refuses block 1 of a staged upload.
        /// </summary>
        private sealed class RefusesBlockOne : ILDConnection
        {
            private readonly ILDConnection _meter;

            public RefusesBlockOne(ILDConnection meter) => _meter = meter;

            /// <summary>
            /// Matching "&amp;blockNum=1&amp;" with both ampersands keeps blocks such as 10 or 12
            /// from matching; every other query goes through to the wrapped meter.
            /// </summary>
            public Task<JsonResponse> GetJsonAsync(string query, byte[] body = null) =>
                query.Contains("&blockNum=1&") ? Task.FromResult(new JsonResponse()) : _meter.GetJsonAsync(query, body);
        }

        [Fact]
        public async Task RefusedStartMarksFailureAndAdminFileGoesInOneRequest()
        {
            var meter = new MeterConnectionStub(_folder);

            var failed = await meter.Upload((VerbatimTransferFileType)0, "", new MemoryStream(new byte[10]));
            Assert.Equal("Failed", (string)failed["Result"]);
            Assert.Empty(meter.ReceivedBlocks);

            // The "/" in the name becomes a cfg subfolder under the stub's folder.
            await meter.Upload("cfg/admin list.txt", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_folder, "cfg", "admin list.txt")));
        }
    }
}

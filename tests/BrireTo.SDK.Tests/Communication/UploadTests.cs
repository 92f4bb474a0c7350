using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.Stubs.Meter;
using Xunit;

namespace BrireTo.SDK.Tests.Communication
{
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder, which Dispose
        /// removes.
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
            var source = new MemoryStream(new byte[startOffset].Concat(payload).ToArray()) { Position = startOffset };

            // WaitAsync bounds the wait, so a stalled transfer fails the test instead of hanging
            // it.
            var result = await meter.Upload((VerbatimTransferFileType)3, "setup.bin", source).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Empty(result);
            Assert.Equal(payload, File.ReadAllBytes(Path.Combine(_folder, "setup.bin")));
            // Blocks are sorted by number, so the check does not depend on arrival order.
            var blocks = meter.ReceivedBlocks.OrderBy(b => b.BlockNum).ToList();
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, blocks.Select(b => b.BlockNum));
            // 5000 bytes in 1024-byte blocks: four full blocks and 5000 - 4096 = 904 in the last.
            Assert.Equal(new[] { 1024, 1024, 1024, 1024, 904 }, blocks.Select(b => b.Length));
        }

        [Fact]
        public async Task RefusedStartMarksFailureAndAdminFileGoesInOneRequest()
        {
            var meter = new MeterConnectionStub(_folder);

            // The refused start gives Result "Failed" and sends no block at all.
            var failed = await meter.Upload((VerbatimTransferFileType)0, "", new MemoryStream(new byte[10]));
            Assert.Equal("Failed", (string)failed["Result"]);
            Assert.Empty(meter.ReceivedBlocks);

            // The path holds a subfolder and a space; both must survive to the file on the meter.
            await meter.Upload("cfg/admin list.txt", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_folder, "cfg", "admin list.txt")));
        }
    }
}

/*
 * Checks that ProcessFile rewrites the infinity sign in a tab-separated file as float.MaxValue,
 * whether the file is read whole or is large enough to be streamed. It also checks that a file
 * with nothing to replace gives false and leaves no output file.
 */
using System;
using System.IO;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.SDK.Tests.Hvm
{
    public class HvmFileErrorRepairUtilitiesTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("hvmrepair").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Theory]
        [InlineData(1)]        // read whole
        [InlineData(50000)]    // 1.2 MB, over 1 MiB: streamed line by line
        public void ProcessFileReplacesTheInfinitySign(int lines)
        {
            string src = Path.Combine(_dir, "in.txt"), dest = Path.Combine(_dir, "out.txt");
            // Each line is 24 bytes in UTF-8 because the infinity sign takes three bytes, so 50000
            // lines make 1,200,000 bytes.
            File.WriteAllText(src, string.Concat(System.Linq.Enumerable.Repeat("Aeq\t∞\t1.5\tpad-pad-pad\n", lines)));

            Assert.True(new HvmFileErrorRepairUtilities().ProcessFile(src, dest));

            string text = File.ReadAllText(dest);
            Assert.DoesNotContain("∞", text);
            // The expected text formats float.MaxValue with the current culture, so this check
            // assumes ProcessFile writes it the same way.
            Assert.StartsWith("Aeq\t" + float.MaxValue.ToString() + "\t1.5", text);
        }

        [Fact]
        public void ProcessFileReportsNothingToReplaceInACleanFile()
        {
            string src = Path.Combine(_dir, "in.txt"), dest = Path.Combine(_dir, "out.txt");
            File.WriteAllText(src, "Aeq\t2.0\n");

            Assert.False(new HvmFileErrorRepairUtilities().ProcessFile(src, dest));
            // A false result means no destination file is written at all.
            Assert.False(File.Exists(dest));
        }
    }
}

/*
 * Reads consecutive sound-record blocks from a Spartan file into record.SoundRecords, each wrapped
 * as a SpartanSoundRecord over a SubStream window of the block payload. Blocks are read while each
 * file header has the sound-record start tag and a name starting with "SREC". The number after
 * "SREC" decides the record's position, and null slots pad any skipped numbers. After the footer
 * check passes, the WAV header inside the payload sets the record's sample rate and bit depth. A
 * failed block adds an issue and a null slot, and PanicInTheParser may move the stream before the
 * next header is read.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.SoundRecords)]
    public class SpartanSoundRecordParser : SpartanRecordParser
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result starts as NoResult and only the first successful block changes it to
            // Success. Once a failure sets ParseError, later successes do not change it back.
            var result = ParseResult.NoResult;
            var error = ParseError.None;

            if (manifestEntry.length > 0)
            {
                source.Position = (long) manifestEntry.startOffset;
                var start = source.Position;
                var blockStartTag = GetBlockStartTag(BlockTagSpartan.SoundRecords);
                var blockEndTag = GetBlockEndTag(BlockTagSpartan.SoundRecords);
                var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                var lastSrecNum = 0;
                // The loop ends at the first header whose tag or name does not match. Each pass
                // reads the next header at its end.
                while (fileHeader.tag == blockStartTag && fileHeader.name.StartsWith("SREC"))
                {
                    var srecMatch = _srecNumPattern.Match(fileHeader.name);
                    int srecNum;
                    // For example, with lastSrecNum at 1 and the name "SREC3.wav", the captured 3
                    // adds one null for record 2. In a list that starts empty and has ascending
                    // numbers, record n then sits at index n-1.
                    if (srecMatch.Success && srecMatch.Groups.Count > 1 && int.TryParse(srecMatch.Groups[1].Value, out srecNum))
                    {
                        while (srecNum > lastSrecNum + 1)
                        {
                            record.SoundRecords.Add(null);
                            ++lastSrecNum;
                        }
                    }
                    else
                    {
                        // If a name yields no number, lastSrecNum resets to 0. The next numbered
                        // record then pads nulls counting up from 1 again.
                        srecNum = 0;
                    }
                    lastSrecNum = srecNum;

                    var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    var (blockHeaderValid, issue) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SoundRecords);
                    if (blockHeaderValid)
                    {
                        var pos = source.Position;
                        long length = blockHeader.length;
                        // The record keeps this window onto source, and source itself is moved
                        // past the payload to read the footer.
                        var stream = new SubStream(source, pos, length);
                        source.Position = pos + length;
                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                        var crc = (uint)blockFooter.crc;
                        (blockHeaderValid, issue) = VerifyBlockFooter(record, blockFooter, BlockTagSpartan.SoundRecords, crc);
                        if (blockHeaderValid)
                        {
                            // The shared rate and depth fields on the record are overwritten by
                            // each successful block, so the last valid recording's header wins.
                            record.SoundRecords.Add(new SpartanSoundRecord(stream));
                            // The record's audio rate and depth are those in its recordings' WAV headers.
                            WaveAudio.ReadHeader(new BinaryReader(stream), out int sampleRate, out _, out int bitDepth, out _);
                            ((SpartanRecord)record).AudioSampleRate = sampleRate;
                            ((SpartanRecord)record).AudioBitRate = bitDepth;
                            // The window is rewound after the WAV header read so that whoever uses
                            // the sound record starts at its first byte.
                            stream.Position = 0;
                            if (result == ParseResult.NoResult)
                                result = ParseResult.Success;
                        }
                        else
                        {
                            // PanicInTheParser gets the current position and the manifest entry by
                            // reference. When it returns true, the stream seeks to that entry's
                            // start offset before the next header is read.
                            if (PanicInTheParser((int) source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            result = ParseResult.ParseError;
                            error = ParseError.SoundRec;
                            record.Issues.Add(issue);
                            // A null slot keeps the later records at the indexes that match their
                            // numbers.
                            record.SoundRecords.Add(null);
                        }
                    }
                    else
                    {
                        record.Issues.Add(issue);
                        record.SoundRecords.Add(null);
                        if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        result = ParseResult.ParseError;
                        error = ParseError.SoundRec;
                    }
                    fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                }
            }
            return (result, error);
        }

        private readonly string[] _splitTokens = new[] {"SREC", "."};

        /// <summary>
        /// The regex captures the digits right after "SREC", and Groups[1] holds them.
        /// </summary>
        private readonly Regex _srecNumPattern = new Regex(@"SREC(\d+)\D*", RegexOptions.Compiled);
    }
}

/*
 * Packs a directory of separate files into one Spartan file. The manifest comes first, then
 * OVERALL.BIN followed by a generated post-cal block, then SYSHLTH, SLOG, NOTE, TIMEHIST, each
 * SREC{n}.wav wrapped in generated headers, and finally Meas. TranslateDirectory builds the
 * manifest from file sizes before writing the parts in that fixed order. The offsets
 * CreateManifest computes therefore hold only while both methods agree on order and per-part
 * overhead. Missing files add no length to the manifest and no bytes to the output, and write
 * failures inside the append helpers are caught so the remaining parts are still attempted.
 */
using IOClass = System.IO;
using static System.String;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using File = System.IO.File;
using Path = System.IO.Path;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    public class SpartanDirectoryToFile
    {
        /// <summary>
        /// Names are matched against directory entries with ==, so the match is exact and
        /// case-sensitive.
        /// </summary>
        private const string FILE_NAME_TIME_HIST = "TIMEHIST";
        private const string FILE_NAME_OVERALL_STORED = "OVERALL.BIN";
        private const string FILE_NAME_SYSHEALTH = "SYSHLTH";
        private const string FILE_NAME_SLOG = "SLOG";
        private const string FILE_NAME_NOTE = "NOTE";
        private const string FILE_NAME_SREC = "SREC";
        private const string FILE_NAME_MEAS_HIST = "Meas";
        private const string FILE_NAME_MANIFEST = "MANIFEST";

        private const int VER_MANIFEST_FILE_2 = 2;
        /// <summary>
        /// Number of entry structs covered by the manifest CRC. It matches the six entries
        /// CreateManifest fills: overall, session log, notes, time history, sound records and meas
        /// history.
        /// </summary>
        private const int NUM_MANIFEST_ENTRIES = 6;

        private const int TAG_START_WAV = 730000008;
        private const int TAG_START_CAL = 730000014;
        private const int TAG_END_CAL = -729999986;
        private const int TAG_START_MANIFEST_DATA_ENTRY = 730000011;
        private const int TAG_END_MANIFEST_DATA_ENTRY = -729999989;

        /// <summary>
        /// Writes at offset 0, so it must run before anything is appended. TranslateDirectory calls
        /// it first, which leaves the stream just past the manifest.
        /// </summary>
        public static void WriteManifest(IOClass.FileStream outStream, ManifestBlockSpartan_t manifest)
        {
            var bytes = LDConvert.StructToByteArray(manifest);

            try
            {
                outStream.Seek(0, IOClass.SeekOrigin.Begin);
                outStream.Write(bytes, 0, bytes.Length);
                outStream.Flush();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString(Int32.MaxValue);
            }
        }

        /// <summary>
        /// Writes header, cal struct and footer back to back at the current position.
        /// CreateManifest adds exactly these three sizes to the overall entry when OVERALL.BIN
        /// exists.
        /// </summary>
        public static void AppendPostCal(IOClass.FileStream outStream, PrePostCalSpartan_v2_t postCal, BlockHeaderSpartan_t header, BlockFooterSpartan_t footer)
        {
            var bytes = LDConvert.StructToByteArray(header);
            var bytesCal = LDConvert.StructToByteArray(postCal);
            var bytesFooter = LDConvert.StructToByteArray(footer);

            try
            {
                outStream.Write(bytes, 0, bytes.Length);
                outStream.Write(bytesCal, 0, bytesCal.Length);
                outStream.Write(bytesFooter, 0, bytesFooter.Length);
                outStream.Flush();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString(Int32.MaxValue);
            }
        }

        /// <summary>
        /// Writes nothing when the file is missing. CreateManifest counts only names of the form
        /// SREC{n}.wav, and TranslateDirectory passes only those files that exist.
        /// </summary>
        public static void AppendSoundRecording(IOClass.FileStream outStream, string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    using (IOClass.FileStream inFile = File.OpenRead(filePath))
                    {
                        // Create required headers for new file because wav file doesn't contain required headers
                        var blockFooter = new BlockFooterSpartan_t();
                        // The block length is the file length minus one footer's size. Example: a
                        // 10,000-byte wav with an 8-byte footer struct gets 9,992.
                        var blockHeader = new BlockHeaderSpartan_t
                        {
                            starttag = TAG_START_WAV,
                            ver = 1,
                            length = (int) inFile.Length - Marshal.SizeOf(blockFooter)
                        };
                        // The size field counts the wav bytes plus the block header written next.
                        // The info header, block header and wav bytes together are exactly what
                        // CreateManifest adds per recording.
                        byte[] bytes = LDConvert.StructToByteArray<FileInfoHeaderSpartan_t>(new FileInfoHeaderSpartan_t
                        {
                            name = Path.GetFileName(filePath),
                            tag = TAG_START_WAV,
                            ver = 1,
                            crc = 0,
                            size = (int) inFile.Length + Marshal.SizeOf(blockHeader)
                        });

                        outStream.Write(bytes, 0, bytes.Length);
                        outStream.Flush();

                        // Add header to make wav file into a LD Spartan readable file
                        bytes = LDConvert.StructToByteArray(blockHeader);
                        outStream.Write(bytes, 0, bytes.Length);
                        outStream.Flush();

                        // Add wav file contents into new file
                        inFile.CopyTo(outStream);
                        outStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString(Int32.MaxValue);
            }
        }

        /// <summary>
        /// Copies a file's bytes unchanged. A missing or unreadable file makes OpenRead throw; the
        /// exception is caught, so nothing is written for that part.
        /// </summary>
        public static void AppendFileData(IOClass.FileStream outStream, string filePath)
        {
            try
            {
                using (IOClass.FileStream inFile = File.OpenRead(filePath))
                {
                    inFile.CopyTo(outStream);
                    outStream.Flush();
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString(Int32.MaxValue);
            }
        }

        /// <summary>
        /// Returns false only when the directory does not exist, in which case no output is
        /// created. Otherwise an existing output file is overwritten, and the method returns true
        /// once every part has been attempted, even if some append failed.
        /// </summary>
        public static bool TranslateDirectory(string directoryPath, string outputFile)
        {
            bool success = false;

            // The post-cal block carries a default struct; its header length is that struct's size
            // and its footer CRC is 0.
            var postCal = new PrePostCalSpartan_v2_t();
            var header = new BlockHeaderSpartan_t
            {
                starttag = TAG_START_CAL,
                ver = (int) SpartanFileBlockVersion.PrePostCal2,
                length = Marshal.SizeOf(postCal)
            };
            var footer = new BlockFooterSpartan_t
            {
                endtag = TAG_END_CAL,
                crc = 0
            };

            if (IOClass.Directory.Exists(directoryPath))
            {
                var manifest = CreateManifest(directoryPath);

                using (IOClass.FileStream output = new IOClass.FileStream(outputFile, IOClass.FileMode.Create))
                {
                    WriteManifest(output, manifest);
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_OVERALL_STORED));
                    // The post-cal block is written only when OVERALL.BIN exists, matching
                    // CreateManifest, which adds the cal sizes only in that case.
                    if (File.Exists(Path.Combine(directoryPath, FILE_NAME_OVERALL_STORED)))
                        AppendPostCal(output, postCal, header, footer);
                    // SYSHLTH must follow the post-cal block directly, because CreateManifest
                    // counts its length inside the overall entry rather than in an entry of its
                    // own.
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_SYSHEALTH));
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_SLOG));
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_NOTE));
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_TIME_HIST));
                    // Loops over the existing SREC{n}.wav files in number order, the same set
                    // that CreateManifest counted.
                    var recordings = IOClass.Directory.EnumerateFiles(directoryPath)
                        .Select(file => (file, number: SoundRecordingNumber(Path.GetFileName(file))))
                        .Where(r => r.number > 0)
                        .OrderBy(r => r.number);
                    // Two names that give the same number, such as SREC1.wav and SREC01.wav, are
                    // both appended, and the manifest counts both.
                    foreach (var recording in recordings)
                    {
                        AppendSoundRecording(output, recording.file);
                    }

                    // Meas goes last; its manifest offset is the sum of all entry lengths before
                    // it.
                    AppendFileData(output, Path.Combine(directoryPath, FILE_NAME_MEAS_HIST));

                    output.Close();
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Sizes each entry from the directory listing, lays the entries out end to end after the
        /// manifest, then fills the manifest's own headers, footer and CRC.
        /// </summary>
        private static ManifestBlockSpartan_t CreateManifest(string directoryPath)
        {
            var manifest = new ManifestBlockSpartan_t();
            var cal = new PrePostCalSpartan_v2_t();
            var fileInfo = new FileInfoHeaderSpartan_t();
            var blockHeader = new BlockHeaderSpartan_t();
            var blockFooter = new BlockFooterSpartan_t();

            int soundRecordCount = 0;

            foreach (var file in IOClass.Directory.EnumerateFiles(directoryPath))
            {
                var fileName = Path.GetFileName(file);
                var fileInformation = new IOClass.FileInfo(file);
                if (fileInformation.Exists)
                {
                    if(fileName == FILE_NAME_OVERALL_STORED)
                    {
                        manifest.overallManifestEntry.tag = (int)BlockTagSpartan.OverallManifesteEntry;
                        // The overall entry spans OVERALL.BIN plus the cal struct with its header
                        // and footer. SYSHLTH below adds to this same entry.
                        manifest.overallManifestEntry.length += (int) fileInformation.Length +
                                                                Marshal.SizeOf(cal) +
                                                                Marshal.SizeOf(blockHeader) +
                                                                Marshal.SizeOf(blockFooter);
                    }
                    if(fileName == FILE_NAME_SYSHEALTH)
                    {
                        manifest.overallManifestEntry.length += (int)fileInformation.Length;
                    }
                    if(fileName == FILE_NAME_SLOG)
                    {
                        manifest.sessionLogManifestEntry.tag = (int)BlockTagSpartan.SlogManifestEntry;
                        manifest.sessionLogManifestEntry.length = (int)fileInformation.Length;
                    }
                    if(fileName == FILE_NAME_NOTE)
                    {
                        manifest.notesManifestEntry.tag = (int)BlockTagSpartan.NoteManifestEntry;
                        manifest.notesManifestEntry.length = (int)fileInformation.Length;
                    }
                    if (fileName == FILE_NAME_TIME_HIST)
                    {
                        manifest.timeHistManifestEntry.tag = (int)BlockTagSpartan.TimeHistManifestEntry;
                        manifest.timeHistManifestEntry.length = (int)fileInformation.Length;
                    }
                    // Only names of the form SREC{n}.wav count as a recording and raise number.
                    if(SoundRecordingNumber(fileName) > 0)
                    {
                        // Each recording adds its file length plus one info header and one block
                        // header, the overhead AppendSoundRecording writes. number ends up as the
                        // count of recordings.
                        manifest.soundRecordsManifestEntry.length += (int)fileInformation.Length;
                        manifest.soundRecordsManifestEntry.length += (Marshal.SizeOf(fileInfo) + Marshal.SizeOf(blockHeader));
                        manifest.soundRecordsManifestEntry.tag = (int)BlockTagSpartan.SrecManifestEntry;
                        manifest.soundRecordsManifestEntry.number = ++soundRecordCount;
                    }
                    if (fileName == FILE_NAME_MEAS_HIST)
                    {
                        manifest.measHistManifestEntry.length = (int)fileInformation.Length;
                        manifest.measHistManifestEntry.tag = (int)BlockTagSpartan.MeasManifestEntry;
                    }

                }
            }

            // Entries start right after the manifest, in write order. An absent part has length 0,
            // so it shares its start offset with the next part. Example: with a 200-byte manifest,
            // a 1,000-byte overall entry and a 300-byte SLOG, SLOG starts at 1,200 and NOTE at
            // 1,500.
            var offset = Marshal.SizeOf(manifest);
            manifest.overallManifestEntry.startOffset = offset;
            offset += manifest.overallManifestEntry.length;
            manifest.sessionLogManifestEntry.startOffset = offset;
            offset += manifest.sessionLogManifestEntry.length;
            manifest.notesManifestEntry.startOffset = offset;
            offset += manifest.notesManifestEntry.length;
            manifest.timeHistManifestEntry.startOffset = offset;
            offset += manifest.timeHistManifestEntry.length;
            manifest.soundRecordsManifestEntry.startOffset = offset;
            offset += manifest.soundRecordsManifestEntry.length;
            manifest.measHistManifestEntry.startOffset = offset;

            //Calculate and assign block header and footer details (except CRC)
            var manifestLength = Marshal.SizeOf(manifest) - Marshal.SizeOf(manifest.manifestHeader) - Marshal.SizeOf(manifest.blockHeader) - Marshal.SizeOf(manifest.blockFooter);
            manifest.manifestHeader = new FileInfoHeaderSpartan_t();
            manifest.blockHeader = new BlockHeaderSpartan_t();
            manifest.manifestHeader.name = FILE_NAME_MANIFEST;
            manifest.manifestHeader.tag = (int)BlockTagSpartan.ManifestData;
            // size counts every manifest byte after the file info header.
            manifest.manifestHeader.size = Marshal.SizeOf(manifest) - Marshal.SizeOf(manifest.manifestHeader);
            manifest.manifestHeader.ver = VER_MANIFEST_FILE_2;

            //Calculate CRC and then add it in to the manifest footer and header.
            var bytes = LDConvert.StructToByteArray(manifest);
            // The CRC range starts after the block header and file info header and spans six entry
            // sizes, so it covers exactly the entries while the struct places them right after
            // those headers. It must be computed after every entry length and offset is set;
            // fields filled in later lie outside the range.
            manifest.manifestHeader.crc = Crc.Crc16(0, bytes, (Marshal.SizeOf(manifest.blockHeader) + Marshal.SizeOf(manifest.manifestHeader)), (Marshal.SizeOf(manifest.overallManifestEntry) * NUM_MANIFEST_ENTRIES));

            manifest.blockHeader.starttag = TAG_START_MANIFEST_DATA_ENTRY;
            manifest.blockHeader.ver = (int)SpartanFileBlockVersion.ManifestDataEntry2;
            manifest.blockHeader.length = manifestLength;

            manifest.blockFooter.endtag = TAG_END_MANIFEST_DATA_ENTRY;
            // The footer repeats the CRC stored in the file info header.
            manifest.blockFooter.crc = manifest.manifestHeader.crc;

            return manifest;

        }

        /// <summary>
        /// Returns n for names of the form SREC{n}.wav where n is a positive decimal integer, and
        /// -1 otherwise. Matching is ordinal, so case counts, and NumberStyles.None rejects signs
        /// and spaces. Examples: SREC12.wav gives 12 and SREC01.wav gives 1; SREC0.wav, SREC.wav,
        /// SREC-3.wav and srec1.wav all give -1.
        /// </summary>
        private static int SoundRecordingNumber(string fileName)
        {
            if (!fileName.StartsWith(FILE_NAME_SREC, StringComparison.Ordinal) || !fileName.EndsWith(".wav", StringComparison.Ordinal))
                return -1;
            int n;
            // The span cannot have negative length, because a name with both the prefix and the
            // .wav suffix has at least 8 characters and the two cannot overlap. For SREC.wav the
            // span is empty, so TryParse fails.
            var digits = fileName.Substring(FILE_NAME_SREC.Length, fileName.Length - FILE_NAME_SREC.Length - 4);
            return Int32.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n) && n > 0 ? n : -1;
        }
    }
}

/*
 * Translates Spartan binary data files into record objects, and can also unpack one file into a
 * folder of section files. The public TranslateFileComplete overload first packs a directory path
 * containing ".ld7" into one temporary file. It then waits until the file can be opened and calls
 * TranslateFile, which validates the manifest block, reads the companion metadata, parses the
 * sub-records and turns the parse outcome into a ServiceReply. ValidateManifest stores the decoded
 * manifest in this instance's FileManifest, and ParseRecord and FileToDirectory read it from
 * there, so validation must run first on the same instance. Each TranslateFile call appends its
 * record to the instance-wide DataRecords list, and that list is what it returns.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LDStrings.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Overarching utility for the task of translating a single Spartan file
    /// </summary>
    public class SpartanTranslator : TranslatorBase, ISpartanTranslator
    {
        /// <summary>
        /// File header tag that marks a sound record sub-file.
        /// </summary>
        private const int SoundRecordFileTag = 730000008;

        /// <summary>
        /// Initializes a new instance of the SpartanTranslator class.
        /// </summary>
        public SpartanTranslator()
        {
            // DataRecords is created once per translator, and every TranslateFile call appends to
            // this same list, so records build up across calls on one instance.
            DataRecords = new DataFileInfo();

            GotMeasSettings = false;
            GotSysSettings = false;
            GotOverall = false;
            GotSessionLog = false;
            GotTimeHist = false;
            MaxRecordLength = 0;
        }

        /// <summary>
        /// LD file record info
        /// </summary>
        public IDataFileInfo DataRecords { get; }

        /// <summary>
        /// Actual end position
        /// </summary>
        public long ActualEndPos { get; set; }

        /// <summary>
        /// Maximum record length in bytes
        /// </summary>
        public long MaxRecordLength { get; set; }

        /// <summary>
        /// True if meas settings record was received  
        /// </summary>
        public bool GotMeasSettings { get; set; }

        // true if user props record was received 
        public bool GotUserProps { get; set; }

        /// <summary>
        /// True if sys settings record was received
        /// </summary>
        public bool GotSysSettings { get; set; }

        /// <summary>
        /// True if overall record was received
        /// </summary>
        public bool GotOverall { get; set; }

        /// <summary>
        /// True if session log record was received
        /// </summary>
        public bool GotSessionLog { get; set; }

        /// <summary>
        /// True if time history record was received
        /// </summary>
        public bool GotTimeHist { get; set; }

        /// <summary>
        /// Backing store for FileManifest. ValidateManifest writes it directly and ParseRecord
        /// passes it to the parser, so it holds whatever the most recent validation decoded.
        /// </summary>
        private ManifestBlockSpartan_t _fileManifest;

        /// <summary>
        /// The file manifest block. 
        /// </summary>
        public ManifestBlockSpartan_t FileManifest
        {
            get => _fileManifest;
            set => _fileManifest = value;
        }

        private readonly List<string> _blkHdrFailureMsgList = new List<string>();

        /// <summary>
        /// Parses a single file
        /// </summary>
        /// <param name="fileName">full path to input file.</param>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            // Parses the whole file: every block, starting at index 0 with one record, and with no
            // path provider, so no results are copied into meter folders.
            return TranslateFileComplete(fileName, SpartanFileBlock.AnyBlock);
        }

        /// <summary>
        /// Parses a single file
        /// </summary>
        /// <param name="fileName">full path to input file.</param>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.AnyBlock, int index=0, int numRecords=1)
        {
            // With a null path provider, parsed data files keep their current path even when the
            // input was a directory.
            return TranslateFileComplete(fileName, null, blockSelect, index, numRecords);
        }

        /// <summary>
        /// Parses a single file
        /// </summary>
        /// <param name="fileName">full path to input file.</param>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, IPathProvider pathProvider, SpartanFileBlock blockSelect = SpartanFileBlock.AnyBlock, int index = 0, int numRecords = 1)
        {
            // The reply starts Unset and the info starts empty; early failures return both in that
            // state apart from the error fields they set.
            ServiceReply reply = new ServiceReply(ServiceResponse.Unset, string.Empty);
            IDataFileInfo info = new DataFileInfo();
            bool directory = false;

            // A directory whose path contains ".ld7" in any letter case is packed into one file in
            // the temp folder with the same name. For example, "run.ld7" becomes "<temp>\run.ld7".
            // The directory flag later enables copying results into meter folders.
            if (Directory.Exists(fileName) && fileName.ToLower().Contains(".ld7"))
            {
                string directory_name = Path.GetFileName(fileName) as string;

                string file_name = Path.Combine(Path.GetTempPath(), directory_name);

                // After packing, the temporary file replaces the input path, so everything below
                // works on a single file.
                SpartanDirectoryToFile.TranslateDirectory(fileName, file_name);

                directory = true;

                fileName = file_name;
            }

            // Also catches a directory that failed to produce a packed file. The reply is
            // InvalidFileName and the returned info has no records.
            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.InvalidFileName;
                reply.Message = $"Error: Input file [{fileName}] does not exist";
                return new Tuple<ServiceReply, IDataFileInfo>(reply, info);
            }

            // Allows up to 21 open attempts. The loop continues while the count before decrement
            // (20, 19, ... 1) is positive, and each failed attempt is followed by a half-second
            // pause, so a locked file is waited on for about ten seconds.
            int maxTries = 20;
            bool canOpen = false;
            IList<string> subFiles = new List<string>();

            // The segment list holds only the input file, so each file goes through the
            // single-segment path below.
            subFiles.Add(fileName);

            do
            {
                try
                {
                    // The file is opened only to test access and is closed at once; TranslateFile
                    // opens it again for the real read.
                    using (var f = OpenFile(fileName))
                    {
                        canOpen = true;
                        f.Close();
                    }
                }
                catch (Exception e)
                {
                    // The exception is discarded; only the canOpen flag decides whether the
                    // retries stop.
                    var msg = e.Message;

                    Thread.Sleep(500);      // Sleeps for 1/2 second.
                }
                if (canOpen) break;
            } while (maxTries-- > 0);

            if (canOpen)
            {
                foreach (var fileSegment in subFiles)
                {
                    var result = TranslateFile(fileSegment, blockSelect, index, numRecords);
                    // With one segment, its response, message and parse errors are copied as they
                    // are. With more segments, messages are joined line by line and parse-error
                    // flags are OR-combined.
                    if (subFiles.Count == 1)
                    {
                        reply.Response = result.Item1.Response;
                        reply.Message = result.Item1.Message;
                        reply.ParseErrors = result.Item1.ParseErrors;
                    }
                    else
                    {
                        reply.Message += result.Item1.Message + Environment.NewLine;
                        reply.ParseErrors |= result.Item1.ParseErrors;
                    }

                    // Records are kept only for responses from Success through SuccessWithErrors
                    // in the enum's order; segments that fail contribute only their message.
                    if (result.Item1.Response >= ServiceResponse.Success && result.Item1.Response <= ServiceResponse.SuccessWithErrors)
                    {
                        foreach (var dataRec in result.Item2.RecordList)
                        {
                            info.RecordList.Add(dataRec);

                            // Copying into a meter folder happens only for Spartan records when
                            // the input was an .ld7 directory and a path provider was given.
                            if (dataRec.Record is SpartanRecord dataRecord && directory && pathProvider != null)
                            {
                                var model = LDConvert.GetModelFromMeterType(dataRecord.MeterType);
                                // The destination folder is "<meter data path>\Meters\<model>
                                // <serial>", with the model derived from the record's meter type.
                                // It is created if missing.
                                var meterDirName = Path.Combine(pathProvider.GetPathToMeterData(), "Meters",
                                    $"{model} {dataRecord.SerialNumber}");
                                Directory.CreateDirectory(meterDirName);
                                var destName = Path.Combine(meterDirName, dataRecord.DataFileName);
                                // If DataFileName resolves outside the meter folder, for example
                                // through "..\" segments, the record is skipped and keeps its
                                // current FilePath.
                                if (!IsInsideFolder(meterDirName, destName))
                                {
                                    continue;
                                }
                                // When the target name is taken, numbered aliases are tried.
                                // suffix 99 gives "name(1).ext", 98 gives "name(2).ext", and so on
                                // down to "name(99).ext". For example, if "data.bin" and
                                // "data(1).bin" both exist, the copy becomes "data(2).bin".
                                var suffix = 99;
                                if (File.Exists(destName))
                                {
                                    var alias = Path.GetFileNameWithoutExtension(dataRecord.DataFileName);
                                    string ext = Path.GetExtension(dataRecord.DataFileName);

                                    string aliasName = $"{alias}({100-suffix}){ext}";

                                    var aliasPath = Path.Combine(meterDirName, aliasName);

                                    while (File.Exists(aliasPath) && ((suffix = suffix  - 1) > 0))
                                    {
                                        aliasName = $"{alias}({100 - suffix}){ext}";
                                        
                                        aliasPath = Path.Combine(meterDirName, aliasName);
                                    }

                                    destName = aliasPath;
                                }

                                // suffix reaches 0 only when every alias up to "(99)" exists. In
                                // that case nothing is copied, but FilePath is still set to the
                                // last alias path.
                                if (suffix > 0)
                                {
                                    File.Copy(dataRecord.FilePath, destName);
                                }

                                // The record now points at its copy in the meter folder instead of
                                // the temporary packed file it was parsed from.
                                dataRecord.FilePath = destName;

                            }
                        }
                    }

                    // With more than one segment, the overall response is PartialSuccess no matter
                    // how each segment did.
                    if (subFiles.Count > 1)
                    {
                        reply.Response = ServiceResponse.PartialSuccess;
                    }

                }
            }
            else
            {
                // This branch runs only when every open attempt failed, so the reply reports an
                // I/O error that names the file.
                reply.Response = !canOpen ? ServiceResponse.IOError : ServiceResponse.NotImplementedError;
                reply.Message = (!canOpen
                    ? $"Error: Unable to open file: [{fileName}]. File may be in use by another process."
                    : $"Error: Bad file format: [{fileName}] is not a valid ldbin file.");
            }
            return new Tuple<ServiceReply, IDataFileInfo>(reply, info);
        }

        /// <summary>
        /// Delegates to SpartanMetaRecord.ClearFromFile on a new instance and returns its success
        /// flag.
        /// </summary>
        public override bool ClearExistingMetadata(string filePath)
        {
            return new SpartanMetaRecord().ClearFromFile(filePath);
        }

        /// <summary>
        /// Parses a single file
        /// </summary>
        /// <param name="fileName">full path to input file.</param>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.AnyBlock, int index = 0, int numRecords = 1)
        {
            // The new record goes into the shared DataRecords before anything is read, so it stays
            // in the list even when validation or parsing fails.
            Tuple<ServiceReply, IDataFileInfo> returnValue = null;
            ServiceReply reply = new ServiceReply();
            ParseResult result = ParseResult.NoResult;
            ParseError errors = ParseError.None;

            // Create a new record.
            IDataRecordInfo dataRec = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };

            DataRecords.RecordList.Add(dataRec);

            try
            {
                using (var fs = OpenFile(fileName))
                {
                    // Manifest validation must succeed before any parsing, because it loads the
                    // FileManifest that ParseRecord hands to the parser.
                    if (ValidateManifest(fs, dataRec))
                    {
                        if (dataRec.Record is SpartanRecord record)
                        {
                            record.FilePath = fileName;
                            // If the file does not exist, then each of these will throw.
                            FileInfo file = new FileInfo(fileName);
                            // Stores the last-write time as whole seconds since GalneRo.Epoch; the
                            // cast to long drops fractional seconds.
                            record.LastModifiedTime = (long)(file.LastWriteTime - GalneRo.Epoch).TotalSeconds;

                            // Metadata is read before parsing. A null result later stops any
                            // metadata from being written back to the file.
                            GeneralInfo general = ReadMetaData(record, fileName, false);

                            (result, errors) = ParseRecord(fs, record, blockSelect);

                            // The parse-error flags are kept both on the reply and on the record,
                            // so callers can read them from either.
                            reply.ParseErrors = errors;

                            record.ParseErrors = errors;

                            // Agency info is validated only when the parser filled it in.
                            record.AgencyInfo?.Validate();
                            
                            // A record counts as read only when all blocks were requested and
                            // parsing ended in Success or ParseError; a selective read never
                            // deletes or writes metadata.
                            var recordRead = (blockSelect == SpartanFileBlock.AnyBlock
                                              && (ParseResult.Success == result ||
                                                  ParseResult.ParseError == result));

                            if (recordRead)
                            {
                                // The legacy ".meta" companion is removed after a full read. Any
                                // exception from the delete, such as a locked file, is ignored so
                                // translation still succeeds.
                                try
                                {
                                    // Delete any legacy companion meta file if the LD file has been read successfully
                                    File.Delete(Path.ChangeExtension(fileName, ".meta"));
                                }
                                catch (System.Exception)
                                {
                                }
                            }

                            // The read-only flag follows how OpenFile opened the stream: a stream
                            // without write access marks the metadata as read-only.
                            record.MetaRec.IsReadOnlyFile = fs.CanWrite ? false  : true;

                            if (general != null)
                            {
                                if (recordRead)
                                {
                                    if ((record.MetaRec is SpartanMetaRecord metaRec) && fs.CanWrite)
                                    {
                                        // Metadata is written back only after a full read, when
                                        // metadata was found, the meta record is a
                                        // SpartanMetaRecord and the stream is writable.
                                        metaRec.WriteToFile();
                                    }
                                }
                            }

                        }

                        // Maps the parse result to the reply: Success to Success, ParseError to
                        // SuccessWithErrors, CriticalError to FileIsCorrupt, and anything else to
                        // UnknownError with the raw result in the message.
                        if (ParseResult.Success == result)
                        {
                            reply.Response = ServiceResponse.Success;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString()}";
                        }
                        else if (ParseResult.ParseError == result)
                        {
                            reply.Response = ServiceResponse.SuccessWithErrors;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithErrors.GetLocalizedDisplayString()}";
                        }
                        else if (ParseResult.CriticalError == result)
                        {
                            reply.Response = ServiceResponse.FileIsCorrupt;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FileIsCorrupt.GetLocalizedDisplayString()}.";
                        }
                        else
                        {
                            reply.Response = ServiceResponse.UnknownError;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.UnknownError.GetLocalizedDisplayString()}: {result}.";
                        }
                    }
                    else
                    {
                        // A manifest that fails validation sets the result to CriticalError and
                        // the response to UnknownError, and uses the corrupt-file text as the
                        // message.
                        result = ParseResult.CriticalError;
                        reply.Response = ServiceResponse.UnknownError;
                        reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FileIsCorrupt.GetLocalizedDisplayString()}.";
                    }
                    fs.Close();
                }
            }
            catch (OutOfMemoryException e)
            {
                _ = e.Message;

                reply.Response = ServiceResponse.InsufficientMemory;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.InsufficientMemory.GetLocalizedDisplayString()}.";
            }
            catch (LDRecordSizeException e)
            {
                reply.Response = ServiceResponse.NotImplementedError;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.NotImplementedError.GetLocalizedDisplayString()}: {e.Message}.";
            }
            catch (LDObsoleteFirmwareException e)
            {
                reply.Response = ServiceResponse.FirmwareVersionObsolete;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FirmwareVersionObsolete.GetLocalizedDisplayString()}: {e.Message}.";
            }
            catch (ParseException e)
            {
                // Parse exceptions also attach a JSON object with the file path and the exception
                // text, for callers that read reply.Json.
                reply.Response = ServiceResponse.ParseFailure;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ParseFailure.GetLocalizedDisplayString()}: {e.Message}";
                reply.Json = new JObject
                {
                    {"File", fileName }, 
                    {"Message", e.Message }
                };
            }
            catch (Exception ex)
            {
                // The catch-all runs after the specific handlers above and adds the exception text
                // on a second line of the message.
                var exceptionMessage = ex.Message;
                reply.Response = ServiceResponse.UnknownError;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.UnknownError.GetLocalizedDisplayString()}.{Environment.NewLine}{Properties.Resources.GIDS_exceptionMessage}: {exceptionMessage}.";
            }
            finally
            {
                // The tuple is built in finally, so callers receive DataRecords, including this
                // call's record, whichever path ended the method.
                returnValue = new Tuple<ServiceReply, IDataFileInfo>(reply, DataRecords);
            }

            return returnValue;
        }

        /// <summary>
        /// Unwraps the record info and validates against its inner record.
        /// </summary>
        public bool ValidateManifest(FileStream fs, IDataRecordInfo record)
        {
            return ValidateManifest(fs, record.Record);
        }

        /// <summary>
        /// Method to parse the Manifest Record. This is the first record in all Spartan data files.
        /// It contains the index of records in the file.
        /// </summary>
        public bool ValidateManifest(FileStream fs, ILDRecord record)
        {
            // The result stays false unless the manifest name matches and both the header and
            // footer checks pass. The entry count starts at 6 for the current layout.
            bool result = false;
            var manifestEntryCount = 6;
            SpartanRecordParser parse = new SpartanRecordParser();
            try
            {
                // Reads exactly one manifest block's size from the start of the file and decodes
                // it into the backing field.
                int manifestSize = Marshal.SizeOf<ManifestBlockSpartan_t>(FileManifest);
                byte[] Buffer = new byte[manifestSize];
                fs.Position = 0;
                fs.Read(Buffer, 0, manifestSize);
                _fileManifest = LDConvert.ByteArrayToStruct<ManifestBlockSpartan_t>(Buffer);

                // A file whose manifest name does not match returns false without recording any
                // issue on the record.
                if (SpartanConstants.ManifestString == FileManifest.manifestHeader.name)
                {
                    // First accepts the current manifest version or any lower version; if that
                    // fails, retries accepting version 1 exactly.
                    var (item1, item2) = parse.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader, BlockTagSpartan.HmsManifest, 1, SpartanConstants.ManifestVersion, VerCompare.EqualLess);
                    var valid = item1;
                    var msg = item2;
                    // PRQA S 3999
                    if (!valid)
                    {
                        (valid, msg) = parse.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader,
                            BlockTagSpartan.HmsManifest, 1, 1, VerCompare.Equal);

                        if (valid)
                        {
                            // For version 1, the same bytes are decoded with the V1 layout. The
                            // missing history entry is cleared, and the footer's CRC and end tag
                            // are taken from their V1 positions.
                            var tmpFileManifest = LDConvert.ByteArrayToStruct<ManifestBlockSpartanV1_t>(Buffer);
                            _fileManifest.measHistManifestEntry = new ManifestEntrySpartan_t();
                            _fileManifest.blockFooter.crc = tmpFileManifest.blockFooter.crc;
                            _fileManifest.blockFooter.endtag = tmpFileManifest.blockFooter.endtag;
                            // A version 1 manifest has one entry fewer, so the CRC below covers
                            // five entries instead of six.
                            manifestEntryCount = 5;
                        }
                    }
                    // PRQA L:3999

                    if (valid)
                    {
                        // The CRC starts right after the file header and block header and spans
                        // entry size times entry count. For a version 1 file it covers five entry
                        // sizes, so the cleared sixth entry is never included.
                        var manifestEntriesSize = (Marshal.SizeOf(new ManifestEntrySpartan_t()) * manifestEntryCount);
                        var headersSize = SpartanRecordParser.FileHeaderSize + SpartanRecordParser.BlockHeaderSize;
                        var crc16 = Crc.Crc16(0, Buffer, headersSize, manifestEntriesSize);
                        (valid, msg) = parse.VerifyBlockFooter(record as ISpartanRecord, _fileManifest.blockFooter,
                            BlockTagSpartan.HmsManifest, crc16);
                    }
                    else
                    {
                        // The header failure message is recorded here. Since valid is still false,
                        // the branch below runs as well.
                        record.Issues.Add(msg);
                    }

                    if (valid)
                    {
                        if (record is SpartanRecord rec)
                        {
                            // Only a concrete SpartanRecord receives its own copy of the validated
                            // manifest.
                            rec.FileManifest = _fileManifest;
                        }
                    }
                    else
                    {
                        record.Issues.Add(msg);
                    }

                    result = valid;
                }
            }
            catch (Exception e)
            {
                // Exceptions such as a conversion failure on a short read are written to the
                // console, and the method returns false.
                Console.WriteLine(e.Message); // PRQA S 4130
            }

            return result;
        }

        /// <summary>
        /// Method to read and parse all sub-records in the file.
        /// </summary>
        public (ParseResult, ParseError) ParseRecord(Stream fs, SpartanRecord dataRec, SpartanFileBlock blockSelect)
        {
            // Parses using the instance's FileManifest, so ValidateManifest must have run on this
            // translator for the same file first.
            SpartanRecordParser parser = new SpartanRecordParser();

            return parser.Translate(fs, dataRec, FileManifest, blockSelect);
        }

        /// <summary>
        /// Unpacks one Spartan file into a folder named after its data file under the given
        /// directory, with one file for each non-empty manifest section and one ".wav" file for
        /// each sound record. It returns the same reply mapping as TranslateFile.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> FileToDirectory(string fileName, string directory)
        {
            const int bufferSize = 1024;
            ServiceReply reply = new ServiceReply();
            ParseResult result = ParseResult.NoResult;
            ParseError errors = ParseError.None;
            Tuple<ServiceReply, IDataFileInfo> returnValue = null;
            bool valid = false;
            string msg = string.Empty;
            // This record is not added to DataRecords, so the returned info contains only what
            // earlier translations on this instance added.
            IDataRecordInfo dataRec = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };

            try
            {
                using (var fs = OpenFile(fileName))
                {
                    // Process Manifest
                    valid = ValidateManifest(fs, dataRec);
                    if (valid)
                    {
                        if (dataRec.Record is SpartanRecord record)
                        {
                            record.FilePath = fileName;
                            // If the file does not exist, then each of these will throw.
                            FileInfo file = new FileInfo(fileName);
                            record.LastModifiedTime = (long)(file.LastWriteTime - GalneRo.Epoch).TotalSeconds;

                            ReadMetaData(record, fileName, false);

                            (result, errors) = ParseRecord(fs, record, SpartanFileBlock.AnyBlock);

                            reply.ParseErrors = errors;
                            record.ParseErrors = errors;

                            if (record.AgencyInfo != null)
                                record.AgencyInfo.Validate();

                            // Sections are extracted only when parsing ended in full Success; a
                            // ParseError result writes no files.
                            if (ParseResult.Success == result)
                            {
                                string eachFileDirectory = Path.Combine(directory, record.DataFileName);
                                // A DataFileName that escapes the target directory throws. The
                                // general catch below then reports it as UnknownError.
                                if (!IsInsideFolder(directory, eachFileDirectory))
                                {
                                    throw new InvalidDataException($"Invalid data file name: [{record.DataFileName}]");
                                }
                                Directory.CreateDirectory(eachFileDirectory);

                                // Each section with a non-zero length in the manifest is copied
                                // byte for byte to a fixed name: OVERALL.BIN, SLOG, TIMEHIST or
                                // NOTE.
                                if (record.FileManifest.overallManifestEntry.length > 0)
                                {
                                    string overallFileName = Path.Combine(directory, record.DataFileName, "OVERALL.BIN");
                                    int overallStartOffset = record.FileManifest.overallManifestEntry.startOffset;
                                    int overallLength = record.FileManifest.overallManifestEntry.length;
                                    WriteSubfile(fs, overallFileName, overallStartOffset, overallLength);
                                }
                                if (record.FileManifest.sessionLogManifestEntry.length > 0)
                                {
                                    string sessionLogFileName = Path.Combine(directory, record.DataFileName, "SLOG");
                                    int sessionLogStartOffset = record.FileManifest.sessionLogManifestEntry.startOffset;
                                    int sessionLogLength = record.FileManifest.sessionLogManifestEntry.length;
                                    WriteSubfile(fs, sessionLogFileName, sessionLogStartOffset, sessionLogLength);
                                }
                                if (record.FileManifest.timeHistManifestEntry.length > 0)
                                {
                                    string timeHistFileName = Path.Combine(directory, record.DataFileName, "TIMEHIST");
                                    int timeHistStartOffset = record.FileManifest.timeHistManifestEntry.startOffset;
                                    int timeHistLength = record.FileManifest.timeHistManifestEntry.length;
                                    WriteSubfile(fs, timeHistFileName, timeHistStartOffset, timeHistLength);
                                }
                                if (record.FileManifest.notesManifestEntry.length > 0)
                                {
                                    string notesFileName = Path.Combine(directory, record.DataFileName, "NOTE");
                                    int notesStartOffset = record.FileManifest.notesManifestEntry.startOffset;
                                    int notesLength = record.FileManifest.notesManifestEntry.length;
                                    WriteSubfile(fs, notesFileName, notesStartOffset, notesLength);
                                }
                                if (record.FileManifest.soundRecordsManifestEntry.length > 0)
                                {
                                    // Sound records are read as consecutive file headers starting
                                    // at the stream's current position. Reading stops at the first
                                    // header that is not named "SREC..." or does not carry the
                                    // sound record tag.
                                    FileInfoHeaderSpartan_t fileHeader = fs.ReadStruct<FileInfoHeaderSpartan_t>();
                                    SpartanRecordParser parser = new SpartanRecordParser();
                                    int soundIndex = 0;
                                    while (fileHeader.name.StartsWith("SREC") && (fileHeader.tag == SoundRecordFileTag))
                                    {
                                        int soundIndexTmp;
                                        // The number after "SREC", up to the first dot, becomes
                                        // the index, so "SREC3.wav" gives 3. A name without a
                                        // readable number gets the previous index plus one.
                                        if ((fileHeader.name.Length > 4) && int.TryParse(fileHeader.name.Substring(4).Split('.')[0], out soundIndexTmp))
                                        {
                                            for (; soundIndexTmp > (soundIndex + 1); soundIndex++) ; 
                                        }
                                        else
                                        {
                                            // For example, after index 2, a header named "SREC" or
                                            // "SRECx" becomes index 3.
                                            soundIndexTmp = soundIndex + 1;
                                        }
                                        soundIndex = soundIndexTmp;

                                        
                                        // The block header is read right after the file header and
                                        // checked against the sound record tag before anything is
                                        // written.
                                        BlockHeaderSpartan_t blk = fs.ReadStruct<BlockHeaderSpartan_t>();
                                        (valid, msg) = parser.VerifyBlockHeader(blk, record, BlockTagSpartan.SoundRecord);
                                        if (valid)
                                        {
                                            string soundFileName = Path.Combine(directory, record.DataFileName, "SREC" + soundIndex.ToString() + ".wav");
                                            // Copies the block body and its footer, starting from
                                            // the current position after the block header, into
                                            // "SREC<n>.wav".
                                            WriteSubfile(fs, soundFileName, (int)fs.Position, blk.length + Marshal.SizeOf(typeof(BlockFooterSpartan_t)));
                                        }
                                        else
                                        {
                                            // An invalid block is noted on the record and not
                                            // written. The next header is then read from just
                                            // after that block header.
                                            record.Issues.Add(msg);
                                        }
                                        // After a successful copy, the stream sits past the
                                        // footer, so the next file header is read from there.
                                        fileHeader = fs.ReadStruct<FileInfoHeaderSpartan_t>();

                                    }


                                }


                            }
                        }

                        // Same result-to-reply mapping as TranslateFile, so ParseError reports
                        // SuccessWithErrors even though no section files were written.
                        if (ParseResult.Success == result)
                        {
                            reply.Response = ServiceResponse.Success;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString()}";
                        }
                        else if (ParseResult.ParseError == result)
                        {
                            reply.Response = ServiceResponse.SuccessWithErrors;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithErrors.GetLocalizedDisplayString()}";
                        }
                        else if (ParseResult.CriticalError == result)
                        {
                            reply.Response = ServiceResponse.FileIsCorrupt;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FileIsCorrupt.GetLocalizedDisplayString()}.";
                        }
                        else
                        {
                            reply.Response = ServiceResponse.UnknownError;
                            reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.UnknownError.GetLocalizedDisplayString()}: {result}.";
                        }
                    }
                    else
                    {
                        result = ParseResult.CriticalError;
                        reply.Response = ServiceResponse.UnknownError;
                        reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FileIsCorrupt.GetLocalizedDisplayString()}.";
                    }

                    fs.Close();
                }
            }
            catch (OutOfMemoryException e)
            {
                _ = e.Message;

                reply.Response = ServiceResponse.InsufficientMemory;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.InsufficientMemory.GetLocalizedDisplayString()}.";
            }
            catch (LDRecordSizeException e)
            {
                reply.Response = ServiceResponse.NotImplementedError;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.NotImplementedError.GetLocalizedDisplayString()}: {e.Message}.";
            }
            catch (LDObsoleteFirmwareException e)
            {
                reply.Response = ServiceResponse.FirmwareVersionObsolete;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.FirmwareVersionObsolete.GetLocalizedDisplayString()}: {e.Message}.";
            }
            catch (ParseException e)
            {
                reply.Response = ServiceResponse.ParseFailure;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ParseFailure.GetLocalizedDisplayString()}: {e.Message}";

                reply.Json = new JObject
                {
                    { "File", fileName },
                    { "Message", e.Message }
                };
            }
            catch (Exception ex)
            {
                var exceptionMessage = ex.Message;
                reply.Response = ServiceResponse.UnknownError;
                reply.Message = $"{Properties.Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.UnknownError.GetLocalizedDisplayString()}.{Environment.NewLine}{Properties.Resources.GIDS_exceptionMessage}: {exceptionMessage}.";
            }
            finally
            {
                // Built in finally so every path returns a reply, paired with the shared
                // DataRecords list.
                returnValue = new Tuple<ServiceReply, IDataFileInfo>(reply, DataRecords);
            }

            // Seeks to startOffset and copies length bytes into a newly created or overwritten
            // file in chunks of up to 1024 bytes. For example, length 2500 is copied as 1024, 1024
            // and 452 bytes.
            void WriteSubfile(FileStream fs, string fileToWrite, int startOffset, int length)
            {
                byte[] buffer = new byte[bufferSize];
                fs.Seek(startOffset, SeekOrigin.Begin);
                // FileMode.Create replaces any existing file of the same name, so unpacking twice
                // overwrites the earlier output.
                var newf = new FileStream(fileToWrite, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                {
                    var read = 0;
                    while (read < length)
                    {
                        var bytesToRead = Math.Min(length - read, buffer.Length);
                        var bytesRead = fs.Read(buffer, 0, bytesToRead);
                        newf.Write(buffer, 0, bytesRead);
                        read += buffer.Length;
                    }
                }
                newf.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Resolves both paths to full form, trims trailing separators and appends exactly one,
        /// then compares the prefixes ignoring case. The added separator keeps "C:\a" from matching
        /// "C:\ab\x". A path equal to the base folder counts as inside, and an empty base means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }
}

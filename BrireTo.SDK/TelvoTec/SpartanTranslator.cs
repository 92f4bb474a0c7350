/*
 * Reads a binary meter data file made of a manifest followed by blocks, checks the manifest's
 * name, version and CRC, then hands the stream to a record parser that fills one SpartanRecord,
 * and reports the outcome as a ServiceReply paired with file info. TranslateFileComplete is the
 * outer entry: it may first turn a .ld7 directory into a temporary file, waits until the file can
 * be opened, calls TranslateFile and may copy the extracted data file into a per-meter folder.
 * TranslateFile and FileToDirectory both call ValidateManifest before ParseRecord, because
 * ValidateManifest stores the decoded manifest in _fileManifest and ParseRecord passes that field
 * to the parser. FileToDirectory instead writes each manifest section, plus each sound record, as
 * a separate file under a directory. IsWithinFolder checks every path built from record-supplied
 * names before it is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Extension;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDStrings.Properties;

namespace BrireTo.SDK.TelvoTec
{
    public class SpartanTranslator : TranslatorBase, ISpartanTranslator, ILanteNor
    {
        /// <summary>
        /// Tag that a sound file-info header must carry, together with a name starting with "SREC",
        /// for FileToDirectory to keep extracting sound records.
        /// </summary>
        private const int SoundRecordsTag = 730000008;

        /// <summary>
        /// Manifest decoded by the most recent ValidateManifest call on this instance; ParseRecord
        /// reads it, so ValidateManifest must run first on the same file for ParseRecord to see the
        /// matching manifest.
        /// </summary>
        private ManifestBlockSpartan_t _fileManifest;

        public long ActualEndPos { get; set; }

        public long MaxRecordLength { get; set; }

        public bool GotMeasSettings { get; set; }

        public bool GotUserProps { get; set; }

        public bool GotSysSettings { get; set; }

        public bool GotOverall { get; set; }

        public bool GotSessionLog { get; set; }

        public bool GotTimeHist { get; set; }

        /// <summary>
        /// ValidateManifest passes this property to Marshal.SizeOf only to learn the struct's
        /// marshalled size, so the buffer is sized correctly even before any manifest has been
        /// read.
        /// </summary>
        public ManifestBlockSpartan_t FileManifest
        {
            get { return _fileManifest; }
            set { _fileManifest = value; }
        }

        private List<string> _blkHdrFailureMsgList = new List<string>();

        /// <summary>
        /// Clears the Got flags and the maximum record length; GotUserProps is not assigned here
        /// and keeps the default false.
        /// </summary>
        public SpartanTranslator()
            : base()
        {
            GotMeasSettings = false;
            GotSysSettings = false;
            GotOverall = false;
            GotSessionLog = false;
            GotTimeHist = false;
            MaxRecordLength = 0;
        }

        /// <summary>
        /// Base-class entry point: translates every block, starting at index 0 with one record, and
        /// passes no path provider, so the copy into a meter folder never happens on this path.
        /// </summary>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            return TranslateFileComplete(fileName, SpartanFileBlock.All, 0, 1);
        }

        /// <summary>
        /// Same as the full overload without a path provider, so data files pulled out of a .ld7
        /// directory stay where the directory conversion put them.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
        {
            return TranslateFileComplete(fileName, null, blockSelect, index, numRecords);
        }

        /// <summary>
        /// Steps: optional .ld7 directory conversion, existence check, a retried open to wait out
        /// other processes, TranslateFile for each listed name, then merging the records and, for
        /// .ld7 input, copying the data file into the meter folder. The returned file info holds
        /// only records from translations that succeeded, with or without parse errors.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, IPathProvider pathProvider, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
        {
            ServiceReply reply = new ServiceReply(ServiceResponse.Undefined, string.Empty);
            IDataFileInfo fileInfo = new DataFileInfo();

            // If the filename provided is a directory, Translate it as if it were a file instead
            bool isDirectoryLD7 = false;
            // Both conditions are needed: the path must exist as a directory and its name must
            // contain ".ld7" in any case, so "Data.LD7" qualifies while a plain folder falls
            // through to the file-existence check and fails with BadFileName.
            if (Directory.Exists(fileName) && fileName.ToLower().Contains(".ld7"))
            {
                // We are going to treat this directory like a .ld7 file
                string fullName = Path.GetFileName(fileName);
                // The generated file goes into the system temp folder under the directory's own
                // final name, e.g. a folder "...\Run.ld7" becomes "<temp>\Run.ld7".
                string outDir = Path.Combine(Path.GetTempPath(), fullName ?? "");

                // Builds one file at outDir from the directory's contents; replacing fileName
                // afterwards makes every later step, including the existence check, work on that
                // generated file.
                SpartanDirectoryToFile.TranslateDirectory(fileName, outDir);
                isDirectoryLD7 = true;
                fileName = outDir;
            }

            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.BadFileName;
                reply.Message = $"Error: Input file [{fileName}] does not exist";
                return new Tuple<ServiceReply, IDataFileInfo>(reply, fileInfo);
            }

            // waitLoopCount starts at 20 and the loop continues while the pre-decremented count is
            // at least 0, so there are up to 21 open attempts; each failed one sleeps 500 ms,
            // about 10.5 seconds in all.
            const int WAIT_LOOP_MAX = 20;
            int waitLoopCount = WAIT_LOOP_MAX;
            bool didOpenFile = false;
            // Every name in this list is translated in turn; the reply handling below depends on
            // how many names it holds.
            List<string> translateList = new List<string>() { fileName };
            do
            {
                try
                {
                    // The stream is opened and closed only to test that the file can be opened;
                    // TranslateFile opens it again for the real read.
                    using (FileStream fs = OpenFile(fileName))
                    {
                        didOpenFile = true;
                        fs.Close();
                    }
                }
                catch (Exception ex)
                {
                    var msg = ex.Message;
                    // Only a failed open waits; the exception text is kept in a local and not
                    // reported.
                    Thread.Sleep(500);
                }

                if (didOpenFile)
                    break;
            } while (--waitLoopCount >= 0);

            if (didOpenFile)
            {
                foreach (string name in translateList)
                {
                    var tuple = TranslateFile(name, blockSelect, index, numRecords);
                    // With a single file its response, message and parse-error flags are copied
                    // unchanged, so the caller sees exactly what TranslateFile returned.
                    if (translateList.Count == 1)
                    {
                        // Only 1 file so use just its results. (will usually be success or success with parse)
                        reply.Response = tuple.Item1.Response;
                        reply.Message = tuple.Item1.Message;
                        reply.ParseErrors = tuple.Item1.ParseErrors;
                    }
                    else
                    {
                        // More than 1 file in the list so aggregate results messages.
                        reply.Message += tuple.Item1.Message + Environment.NewLine;
                        // Parse errors are OR-ed, so flags from every file accumulate in one value
                        // while the messages are joined one per line.
                        reply.ParseErrors |= tuple.Item1.ParseErrors;
                    }

                    switch (tuple.Item1.Response)
                    {
                        case ServiceResponse.SuccessWithParseError:
                        case ServiceResponse.Success:
                            // Records are taken only from Success or SuccessWithParseError
                            // translations; any other response adds nothing to the returned
                            // RecordList.
                            foreach (var rec in tuple.Item2.RecordList)
                            {
                                fileInfo.RecordList.Add(rec);

                                if (rec.Record is SpartanRecord spartanRecord)
                                {
                                    // The copy runs only when the input was a .ld7 directory and
                                    // the caller supplied a path provider; otherwise the record
                                    // keeps pointing at the file in the temp folder.
                                    if (isDirectoryLD7 && (pathProvider != null))
                                    {
                                        // Try to copy the data file which was pulled from the LD7 to the local data file directory.
                                        var model = LDConvert.GetModelFromMeterType(spartanRecord.MeterType);
                                        // Destination is <meter data>\Meters\<model>
                                        // <serial>\<DataFileName>; for example model M and serial
                                        // 123 with data file a.bin give ...\Meters\M 123\a.bin.
                                        string metersPath = Path.Combine(pathProvider.GetPathToMeterData(), "Meters");
                                        string filePath = Path.Combine(metersPath, $"{model} {spartanRecord.SerialNumber}");
                                        string dataFileName = Path.Combine(filePath, spartanRecord.DataFileName);

                                        // Model, serial number and DataFileName come from the
                                        // record, so both levels are checked; if either resolved
                                        // path lies outside its parent folder nothing is created
                                        // or copied and FilePath is left unchanged.
                                        if (IsWithinFolder(metersPath, filePath) && IsWithinFolder(filePath, dataFileName))
                                        {
                                            Directory.CreateDirectory(filePath);
                                            // retry counts down from 99 and the suffix is 100 -
                                            // retry, so candidate names run a(1).bin, a(2).bin and
                                            // so on up to a(99).bin.
                                            int retry = 99;

                                            if (File.Exists(dataFileName))
                                            {
                                                // If the data file already exists, find a unique name.
                                                string rawFileName = Path.GetFileNameWithoutExtension(spartanRecord.DataFileName);
                                                string extension = Path.GetExtension(spartanRecord.DataFileName);
                                                string testName = string.Format("{0}({1}){2}", rawFileName, 100 - retry, extension);
                                                string testPath = Path.Combine(filePath, testName);

                                                // The loop stops at the first free candidate or when
                                                // retry reaches 0; if a(1) through a(99) all exist,
                                                // retry ends at 0, dataFileName is a(99).bin and no
                                                // copy is made.
                                                while (File.Exists(testPath) && (--retry > 0))
                                                {
                                                    testName = string.Format("{0}({1}){2}", rawFileName, 100 - retry, extension);
                                                    testPath = Path.Combine(filePath, testName);
                                                }

                                                dataFileName = testPath;
                                            }

                                            // retry is still 99 when the original name was free,
                                            // so the file is copied under its own name.
                                            if (retry > 0)
                                            {
                                                // We found a unique file name.
                                                File.Copy(spartanRecord.FilePath, dataFileName);
                                            }

                                            // The record now names the meter-folder path, so
                                            // callers read the data from there instead of the temp
                                            // output.
                                            spartanRecord.FilePath = dataFileName;
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            break;
                    }
                }

                // MultiRecord overrides any response copied above whenever more than one name was
                // translated.
                if (translateList.Count > 1)
                {
                    reply.Response = ServiceResponse.MultiRecord;
                }
            }
            else
            {
                // This branch runs only after every open attempt threw, so didOpenFile is false
                // here and the FileInUse response with the in-use message is produced.
                reply.Response = didOpenFile ? ServiceResponse.BadFileFormat : ServiceResponse.FileInUse;
                reply.Message = didOpenFile ? $"Error: Bad file format: [{fileName}] is not a valid ldbin file." :
                    $"Error: Unable to open file: [{fileName}]. File may be in use by another process.";
            }

            // On any failure the file info is returned with an empty RecordList; the reply
            // explains why.
            return new Tuple<ServiceReply, IDataFileInfo>(reply, fileInfo);
        }

        /// <summary>
        /// Clears meta data in a file saved in the LDBIN format.
        /// </summary>
        /// <param name="filePath">Filepath in which to clear metadata</param>
        /// <returns>true, if the metadata is successfully removed; else false</returns>
        /// <remarks>
        /// If there is no existing metadata, this still returns true.
        /// </remarks>
        public override bool ClearExistingMetadata(string filePath)
        {
            // It's not as much work to just always remove the metadata from the file.
            SpartanMetaRecord s = new SpartanMetaRecord();
            // Clearing is attempted on every call without first checking for metadata; the result
            // of ClearFromFile is returned as is.
            return s.ClearFromFile(filePath);
        }

        /// <summary>
        /// Translates one file into one record. The record is created and added to the file info
        /// before the try block, and the finally block pairs that same file info with the reply, so
        /// the caller always gets the record back, even when an exception stops translation
        /// partway.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
        {
            Tuple<ServiceReply, IDataFileInfo> fileInfo = null;
            ServiceReply reply = new ServiceReply();
            ParseError parseErrors = ParseError.None;
            ParseResult parseRes = ParseResult.NoResult;

            IDataRecordInfo li = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };
            IDataFileInfo ldfi = new DataFileInfo();
            ldfi.RecordList.Add(li);

            try
            {
                using (FileStream fs = OpenFile(fileName))
                {
                    // Besides checking the manifest, this call stores it in _fileManifest and on
                    // the record, and ParseRecord below depends on that.
                    bool success = ValidateManifest(fs, li);

                    if (success)
                    {
                        if (li.Record is SpartanRecord dataRec)
                        {
                            dataRec.FilePath = fileName;
                            FileInfo fInfo = new FileInfo(fileName);
                            // Last write time as whole seconds since GalneRo.Epoch, with
                            // fractions truncated.
                            dataRec.LastModifiedTime = (Int64)((fInfo.LastWriteTime - GalneRo.Epoch).TotalSeconds);

                            (parseRes, parseErrors) = ParseRecord(fs, dataRec, blockSelect);

                            // Metadata is read after parsing; a null result means nothing is
                            // written back to the file below.
                            GeneralInfo generalInfo = ReadMetaData(dataRec, fileName, false);

                            reply.ParseErrors = parseErrors;
                            dataRec.ParseErrors = parseErrors;
                            dataRec.AgencyInfo?.Validate();

                            // Metadata is written back only when every block was parsed and the
                            // result was Success or ParseError; a partial block selection, such as
                            // a summary read, never rewrites the file.
                            bool writingMetaData = (blockSelect == SpartanFileBlock.All) && ((ParseResult.Success == parseRes) || (ParseResult.ParseError == parseRes));


                            if (writingMetaData)
                            {
                                try
                                {
                                    string metaFilePath = Path.ChangeExtension(fileName, ".meta");
                                    // Removes the side-by-side .meta file, e.g. run.ldbin gives
                                    // run.meta; any exception is caught and ignored so a locked
                                    // file does not fail the translation.
                                    File.Delete(metaFilePath);
                                }
                                catch (Exception ex)
                                {
                                    var binary = ex.Message;
                                }
                            }

                            // CanWrite reflects how OpenFile opened the stream, so a file opened
                            // read-only is marked read-only on its metadata record.
                            dataRec.MetaRec.IsReadOnlyFile = !fs.CanWrite;
                            if (generalInfo != null)
                            {
                                // Writing the meta data to the file messes with the summary data translation so avoid that if we are just getting summary data
                                if (writingMetaData)
                                {
                                    SpartanMetaRecord meta = dataRec.MetaRec;
                                    // Without write access the metadata stays only in memory on
                                    // the record.
                                    if ((meta != null) && fs.CanWrite)
                                        meta.WriteToFile();
                                }
                            }
                        }

                        // Maps the parser's result onto the service response; any result other
                        // than Success, ParseError or CriticalError, e.g. NoResult, becomes
                        // TranslationFail with the result name appended to the message.
                        if (ParseResult.Success == parseRes)
                        {
                            reply.Response = ServiceResponse.Success;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}";
                        }
                        else if (ParseResult.ParseError == parseRes)
                        {
                            reply.Response = ServiceResponse.SuccessWithParseError;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithParseError.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}";
                        }
                        else if (ParseResult.CriticalError == parseRes)
                        {
                            reply.Response = ServiceResponse.TranslationCriticalFail;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
                        }
                        else
                        {
                            reply.Response = ServiceResponse.TranslationFail;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {parseRes}.";
                        }
                    }
                    else
                    {
                        // A manifest that fails validation skips parsing entirely; the reply is
                        // TranslationFail, while the message uses the critical-fail display text.
                        parseRes = ParseResult.CriticalError;
                        reply.Response = ServiceResponse.TranslationFail;
                        reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
                    }
                    fs.Close();
                }
            }
            catch (OutOfMemoryException outOfMem)
            {
                var binary = outOfMem.Message;
                reply.Response = ServiceResponse.OutOfMemoryError;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.OutOfMemoryError.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
            }
            catch (LDRecordSizeException ldre)
            {
                reply.Response = ServiceResponse.BadFileFormat;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {ldre.Message}.";
            }
            catch (LDObsoleteFirmwareException ofe)
            {
                reply.Response = ServiceResponse.ObsoleteFirmware;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ObsoleteFirmware.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {ofe.Message}.";
            }
            catch (ParseException pe)
            {
                reply.Response = ServiceResponse.TranslationParseFail;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationParseFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {pe.Message}";
                // Parse failures also carry a JSON object with the file name and message for
                // callers that read structured details.
                reply.Json = new JObject { { "File", fileName }, { "Message", pe.Message } };
            }
            catch (Exception e)
            {
                var text = e.Message;
                reply.Response = ServiceResponse.TranslationFail;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}." + Environment.NewLine
                                + $"{Resources.GIDS_exceptionMessage}: {text}.";
            }
            finally
            {
                // Runs on every path, so the returned tuple always holds the reply as last set and
                // the file info with its single record.
                fileInfo = new Tuple<ServiceReply, IDataFileInfo>(reply, ldfi);
            }

            return fileInfo;
        }

        /// <summary>
        /// Unwraps the record info and validates against the record it holds.
        /// </summary>
        public bool ValidateManifest(FileStream fs, IDataRecordInfo record)
        {
            return ValidateManifest(fs, record.Record);
        }

        /// <summary>
        /// Reads the manifest from the start of the stream, checks its name, then its block header
        /// version, falling back to the older five-entry layout, and finally checks the footer CRC.
        /// Returns true only if all checks pass; errors go to record.Issues and any exception is
        /// written to the console and yields false.
        /// </summary>
        public bool ValidateManifest(FileStream fs, ILDRecord record)
        {
            bool success = false;
            // Current manifests list six entries; the fallback below lowers this to 5 for the
            // older layout, which changes how many bytes the CRC covers.
            int manifestEntryCount = 6;

            SpartanRecordParser parser = new SpartanRecordParser();

            try
            {
                int manifestSize = Marshal.SizeOf(FileManifest);
                byte[] bytes = new byte[manifestSize];

                // The manifest always starts at offset 0, whatever position the caller left the
                // stream at.
                fs.Position = 0;
                fs.Read(bytes, 0, manifestSize);

                _fileManifest = LDConvert.ByteArrayToStruct<ManifestBlockSpartan_t>(bytes, 0);

                // If the name does not match, success stays false and no issue is recorded.
                if (SpartanConstants.ManifestString == FileManifest.manifestHeader.name)
                {
                    bool versionOK;
                    string errMsg;

                    (versionOK, errMsg) = parser.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader, BlockTagSpartan.Manifest, 1, SpartanConstants.ManifestVersion, VerCompare.GreaterOrEqual);

                    // A version below the current one is accepted only if it is exactly 1, which
                    // uses the older layout handled below.
                    if (!versionOK)
                    {
                        (versionOK, errMsg) = parser.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader, BlockTagSpartan.Manifest, 1, 1, VerCompare.Same);
                        if (versionOK)
                        {
                            // Hard coded for old SPARTAN manifest version where it had 5 entries
                            ManifestBlockSpartanV1_t manifestHeader = LDConvert.ByteArrayToStruct<ManifestBlockSpartanV1_t>(bytes, 0);

                            // In version 1 the footer sits directly after five entries, so its CRC
                            // and end tag are taken from the V1 struct decoded from the same
                            // bytes, and the entry absent from that layout is zeroed.
                            _fileManifest.measHistManifestEntry = new ManifestEntrySpartan_t(); // Zero out the Meas History entry because it does not exist on older files.
                            _fileManifest.blockFooter.crc = manifestHeader.blockFooter.crc;
                            _fileManifest.blockFooter.endtag = manifestHeader.blockFooter.endtag;
                            manifestEntryCount = 5; //backwards compatibility shim
                        }
                    }

                    if (versionOK)
                    {
                        // The CRC covers only the entry area, starting after the file and block
                        // headers; if one entry marshals to N bytes, six entries cover 6N bytes
                        // and the version 1 layout 5N.
                        int manifestEntrySize = Marshal.SizeOf(default(ManifestEntrySpartan_t)) * manifestEntryCount;
                        int fileAndBlockHeaderSize = SpartanRecordParser.FileHeaderSize + SpartanRecordParser.BlockHeaderSize;
                        ushort calcCrc16 = Crc.Crc16(0, bytes, fileAndBlockHeaderSize, manifestEntrySize);

                        (versionOK, errMsg) = parser.VerifyBlockFooter(record as ISpartanRecord, _fileManifest.blockFooter, BlockTagSpartan.Manifest, calcCrc16);
                    }
                    else
                    {
                        record.Issues.Add(errMsg);
                    }

                    if (versionOK)
                    {
                        if (record is SpartanRecord spartanRec)
                        {
                            // Only a fully validated manifest is stored on the record.
                            spartanRec.FileManifest = _fileManifest;
                        }
                    }
                    else
                    {
                        record.Issues.Add(errMsg);
                    }

                    success = versionOK;
                }

            }
            catch (Exception e)
            {
                // Any exception, such as a short or unreadable stream, leaves success false.
                Console.WriteLine(e.Message);
            }

            return success;

        }

        /// <summary>
        /// Uses FileManifest as set by the most recent ValidateManifest, so it must be called after
        /// that method on the same file.
        /// </summary>
        public (ParseResult, ParseError) ParseRecord(Stream fs, SpartanRecord dataRec, SpartanFileBlock blockSelect)
        {
            SpartanRecordParser parser = new SpartanRecordParser();
            return parser.Translate(fs, dataRec, FileManifest, blockSelect);
        }

        /// <summary>
        /// Validates and parses the file like TranslateFile, then, only on a clean Success, writes
        /// each non-empty manifest section and each sound record as a separate file under
        /// directory\&lt;DataFileName&gt;. The reply and its result mapping follow the same rules
        /// as TranslateFile, and no metadata is written back.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> FileToDirectory(string fileName, string directory)
        {
            Tuple<ServiceReply, IDataFileInfo> fileInfo = null;
            ServiceReply reply = new ServiceReply();
            ParseError parseErrors = ParseError.None;
            ParseResult parseRes = ParseResult.NoResult;

            bool success = false;
            string text = string.Empty;

            IDataRecordInfo li = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };
            IDataFileInfo ldfi = new DataFileInfo();
            ldfi.RecordList.Add(li);

            try
            {
                using (FileStream fs = OpenFile(fileName))
                {
                    success = ValidateManifest(fs, li);

                    if (success)
                    {
                        if (li.Record is SpartanRecord dataRec)
                        {
                            dataRec.FilePath = fileName;
                            FileInfo fInfo = new FileInfo(fileName);
                            dataRec.LastModifiedTime = (Int64)((fInfo.LastWriteTime - GalneRo.Epoch).TotalSeconds);

                            // Unlike TranslateFile, metadata is read before parsing and its result
                            // is not used to write anything.
                            ReadMetaData(dataRec, fileName, false);

                            (parseRes, parseErrors) = ParseRecord(fs, dataRec, SpartanFileBlock.All);

                            reply.ParseErrors = parseErrors;
                            dataRec.ParseErrors = parseErrors;
                            dataRec.AgencyInfo?.Validate();

                            // A ParseError result still gives a SuccessWithParseError reply, but
                            // no files are written.
                            if (ParseResult.Success == parseRes)
                            {
                                //write the files
                                string recordDirectory = Path.Combine(directory, dataRec.DataFileName);
                                // Stops a DataFileName that would resolve outside the target
                                // directory; the exception is caught by the general handler and
                                // reported as TranslationFail.
                                if (!IsWithinFolder(directory, recordDirectory))
                                    throw new InvalidDataException($"Invalid data file name: [{dataRec.DataFileName}]");
                                Directory.CreateDirectory(recordDirectory);

                                //write overal
                                if (dataRec.FileManifest.overallManifestEntry.length > 0)
                                {
                                    string overalName = Path.Combine(directory, dataRec.DataFileName, "OVERALL.BIN");
                                    int offset = dataRec.FileManifest.overallManifestEntry.startOffset;
                                    int length = dataRec.FileManifest.overallManifestEntry.length;

                                    WriteSubfile(fs, overalName, offset, length);
                                }

                                //write slog
                                if (dataRec.FileManifest.sessionLogManifestEntry.length > 0)
                                {
                                    string slogName = Path.Combine(directory, dataRec.DataFileName, "SLOG");
                                    int offset = dataRec.FileManifest.sessionLogManifestEntry.startOffset;
                                    int length = dataRec.FileManifest.sessionLogManifestEntry.length;

                                    WriteSubfile(fs, slogName, offset, length);
                                }

                                //write time
                                if (dataRec.FileManifest.timeHistManifestEntry.length > 0)
                                {
                                    string slogName = Path.Combine(directory, dataRec.DataFileName, "TIMEHIST");
                                    int offset = dataRec.FileManifest.timeHistManifestEntry.startOffset;
                                    int length = dataRec.FileManifest.timeHistManifestEntry.length;

                                    WriteSubfile(fs, slogName, offset, length);
                                }

                                //write notes
                                if (dataRec.FileManifest.notesManifestEntry.length > 0)
                                {
                                    string slogName = Path.Combine(directory, dataRec.DataFileName, "NOTE");
                                    int offset = dataRec.FileManifest.notesManifestEntry.startOffset;
                                    int length = dataRec.FileManifest.notesManifestEntry.length;

                                    WriteSubfile(fs, slogName, offset, length);
                                }
                                //there are versions of firmware that produce a zero length sound manifest entry to denote no data
                                if (dataRec.FileManifest.soundRecordsManifestEntry.length > 0)
                                {
                                    //write sound records
                                    long soundEnd = (long)dataRec.FileManifest.soundRecordsManifestEntry.startOffset + dataRec.FileManifest.soundRecordsManifestEntry.length;
                                    // The first sound header is read at the start of the sound
                                    // section, which the writes above have moved away from.
                                    fs.Seek(dataRec.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                                    // The sound section begins with a file-info header whose name
                                    // and tag decide whether the loop below runs at all.
                                    var sounds = fs.ReadStruct<FileInfoHeaderSpartan_t>();
                                    var record_parser = new SpartanRecordParser();
                                    var lastIndex = 0;

                                    // Extraction continues while each header names an SREC entry
                                    // with the sound tag; the first header that fails either check
                                    // ends the loop without an issue being recorded.
                                    while (sounds.name.StartsWith("SREC") && (sounds.tag == SoundRecordsTag))
                                    {
                                        int index;

                                        // The number is the text after "SREC" up to the first dot,
                                        // e.g. "SREC7.wav" gives 7; a bare "SREC" or a non-numeric
                                        // name takes the previous number plus one.
                                        if ((sounds.name.Length > 4) && int.TryParse(sounds.name.Substring(4).Split('.')[0], out index))
                                        {
                                            for (; index > (lastIndex + 1); lastIndex++)
                                            {
                                            }
                                        }
                                        else
                                        {
                                            index = lastIndex + 1;
                                        }
                                        // The output file uses this number, so after SREC3 an
                                        // unnumbered entry is written as SREC4.wav.
                                        lastIndex = index;

                                        // Each sound record is a file-info header, then a block
                                        // header, then block data and a footer; this read leaves
                                        // the stream at the start of the data.
                                        var blockSectionHeader = fs.ReadStruct<BlockHeaderSpartan_t>();

                                        (success, text) = record_parser.VerifyBlockHeader(blockSectionHeader, dataRec, BlockTagSpartan.SoundRecords);
                                        if (success)
                                        {
                                            string recordImageName = Path.Combine(directory, dataRec.DataFileName, "SREC" + lastIndex.ToString() + ".wav");
                                            // Copies from just after the block header for the
                                            // block length plus the footer size, which leaves the
                                            // stream at the next record's file-info header.
                                            WriteSubfile(fs, recordImageName, (int)fs.Position, blockSectionHeader.length + Marshal.SizeOf(typeof(BlockFooterSpartan_t)));
                                        }
                                        else
                                        {
                                            // A bad block header records the message on the record
                                            // and stops sound extraction; the reply still reports
                                            // the parse result.
                                            dataRec.Issues.Add(text);
                                            break;
                                        }

                                        // Stops once the stream reaches the section end computed
                                        // from the manifest's start offset and length, so no
                                        // header is read past the section.
                                        if (fs.Position >= soundEnd)
                                            break;
                                        sounds = fs.ReadStruct<FileInfoHeaderSpartan_t>();
                                    }
                                }
                            }
                        }


                        // Same mapping from parse result to reply as TranslateFile.
                        if (ParseResult.Success == parseRes)
                        {
                            reply.Response = ServiceResponse.Success;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}";
                        }
                        else if (ParseResult.ParseError == parseRes)
                        {
                            reply.Response = ServiceResponse.SuccessWithParseError;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithParseError.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}";
                        }
                        else if (ParseResult.CriticalError == parseRes)
                        {
                            reply.Response = ServiceResponse.TranslationCriticalFail;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
                        }
                        else
                        {
                            reply.Response = ServiceResponse.TranslationFail;
                            reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {parseRes}.";
                        }
                    }
                    else
                    {
                        parseRes = ParseResult.CriticalError;
                        reply.Response = ServiceResponse.TranslationFail;
                        reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
                    }
                    fs.Close();
                }
            }
            catch (OutOfMemoryException outOfMem)
            {
                var temp = outOfMem.Message;
                reply.Response = ServiceResponse.OutOfMemoryError;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.OutOfMemoryError.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}.";
            }
            catch (LDRecordSizeException ldre)
            {
                reply.Response = ServiceResponse.BadFileFormat;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {ldre.Message}.";
            }
            catch (LDObsoleteFirmwareException ofe)
            {
                reply.Response = ServiceResponse.ObsoleteFirmware;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ObsoleteFirmware.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {ofe.Message}.";
            }

            //Catch first chance aggregated ParseExceptions and show a proper message.
            catch (ParseException pe)
            {
                reply.Response = ServiceResponse.TranslationParseFail;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationParseFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}: {pe.Message}";
                reply.Json = new JObject { { "File", fileName }, { "Message", pe.Message } };
            }
            catch (Exception e)
            {
                var temp = e.Message;
                reply.Response = ServiceResponse.TranslationFail;
                reply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString(true, DisplayStringType.DisplayString)}." + Environment.NewLine
                                + $"{Resources.GIDS_exceptionMessage}: {temp}.";
            }
            finally
            {
                fileInfo = new Tuple<ServiceReply, IDataFileInfo>(reply, ldfi);
            }

            return fileInfo;

            //---------------------------------------------------------------------------
            void WriteSubfile(FileStream fs, string fileToWrite, int startOffset, int length)
            {
                // do a bulk copy
                byte[] bData = new byte[1024];

                // Seeks to an absolute offset, so the caller's current position does not matter.
                fs.Seek(startOffset, SeekOrigin.Begin);

                // FileMode.Create overwrites any existing file with the same name.
                FileStream subFs = new FileStream(fileToWrite, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);


                int totalCopied = 0;
                // Copies in chunks of at most 1024 bytes; the last chunk is trimmed to the bytes
                // that remain.
                while (totalCopied < length)
                {
                    //copy in chunks
                    int sizeToRead = Math.Min(length - totalCopied, bData.Length);
                    int bytesRead = fs.Read(bData, 0, sizeToRead);
                    subFs.Write(bData, 0, bytesRead);
                    totalCopied += bData.Length;
                }

                // The output file is closed here, while the source stream stays open for the
                // caller.
                subFs.Close();
            }
        }

        /// <summary>
        /// Returns true when path resolves to baseDir itself or to something below it; an empty
        /// baseDir means the current directory. Both paths are made absolute, so ".." segments are
        /// resolved first, and each gets exactly one trailing separator so that "C:\data" does not
        /// match "C:\data2\x". The comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string baseDir, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }



    }
}

/*
 * Checks the first three 32-bit ints of a measurement file, then reads a record count and a table
 * of record lengths and turns that table into start and end offsets bounded by the file length. A
 * file with several records is copied into one file per record, each with a one-record header, and
 * every resulting file goes through TranslateFile, whose results are merged. ParseRecord walks
 * each record's block headers and validates them. It passes each payload to a shared
 * SlmBlockParser by tag, and after a bad header it scans forward byte by byte for the next one.
 * ValidateFileHeader must run first on a stream, because it sets ActualEndPos and leaves the
 * position on the record count.
 */
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Reads a measurement file, splits multi-record archives into one file per record, and parses
    /// each record's blocks into SlmRecord objects. The Got* flags are reset as each record's parse
    /// starts, so one block of each of those kinds is taken per record.
    /// </summary>
    public class SlmTranslator : TranslatorBase, ILanteNor, ISlmTranslator
    {
        #region Private Fields

        /// <summary>
        /// Kept from the constructor argument; the same flag is passed to the block parser, which
        /// does the decoding.
        /// </summary>
        private bool _limitFor32Bit;
        /// <summary>
        /// One parser instance is shared by every record this translator parses; ParseRecord reads
        /// its ExcessFftHistories count after each block loop.
        /// </summary>
        private SlmBlockParser _blockParser;
        /// <summary>
        /// The trailer occupies the last 8 bytes: a 4-byte token that must equal ManifestToken,
        /// then a 4-byte int giving the manifest block's position relative to the end of the file.
        /// Seeking by this value from SeekOrigin.End lands on the token, and files of 8 bytes or
        /// fewer are not searched.
        /// </summary>
        private readonly int _manifestTokenOffset = -8;
        /// <summary>
        /// Largest chunk, 75,000,000 bytes, read per pass when a record is copied to its own file.
        /// </summary>
        private readonly int _maxBufferSize = 75 * 1000000;
        /// <summary>
        /// Newline used to join messages from several translated files and to build reply text.
        /// </summary>
        private readonly string cr = Environment.NewLine;
        /// <summary>
        /// Holds every block-header failure sentence already reported. It lives as long as the
        /// translator, so a sentence reported for one record or file is not appended again for
        /// later ones, and nothing in this class clears it.
        /// </summary>
        private List<string> blkHdrFailureMsgList = new List<string>();

        #endregion Private Fields

        #region Private Properties

        /// <summary>
        /// Record table of the file most recently read; TranslateFileComplete and TranslateFile
        /// each replace it before reading, and TranslateFile returns the instance it filled.
        /// </summary>
        private IDataFileInfo DataRecords { get; set; }

        #endregion Private Properties

        #region Public Properties

        public string MachineName { get; set; }

        /// <summary>
        /// Length of the stream last passed to ValidateFileHeader; GetDataRecords cuts record
        /// lengths and positions so no record runs past it.
        /// </summary>
        public long ActualEndPos { get; set; }

        /// <summary>
        /// Largest record length seen by GetDataRecords; it only grows, since only the constructor
        /// sets it to 0.
        /// </summary>
        public long MaxRecordLength { get; set; }

        /// <summary>
        /// Copied from the propsOnly argument at the start of each ParseRecord call; when true, the
        /// block loop stops once the system, preference and settings blocks and the event-trigger
        /// flag are all in.
        /// </summary>
        public bool PropsOnly { get; set; }

        /// <summary>
        /// Set once the first Settings block of a record is parsed; later Settings blocks in the
        /// same record are skipped.
        /// </summary>
        public bool GotMeasProps { get; set; }

        /// <summary>
        /// Set by the first Prefer block; together with GotMeasProps and GotSysProps it lets the
        /// tag-order dictionary be built, which needs the option masks and enable flags from those
        /// blocks.
        /// </summary>
        public bool GotUserProps { get; set; }

        /// <summary>
        /// Set by the first System block of a record; later System blocks are skipped.
        /// </summary>
        public bool GotSysProps { get; set; }

        /// <summary>
        /// Set by the first Overall block; a record that ends with ParseError without it is raised
        /// to CriticalError.
        /// </summary>
        public bool GotOverallProps { get; set; }

        /// <summary>
        /// Set by the first Session block; like GotOverallProps, its absence turns a ParseError
        /// into CriticalError.
        /// </summary>
        public bool GotSessionLog { get; set; }

        /// <summary>
        /// Set by every EventTriggers block. In props-only mode it is also set up front for meters
        /// that are not 831C, so the early stop in ParseRecord then does not wait for that block.
        /// </summary>
        public bool GotEventTriggerProps { get; set; }

        public GeneralMetaBlock GeneralBlock { get; set; }
        public EditBandMetaBlock EditBandBlock { get; set; }
        public CommentMetaBlock CommentBlock { get; set; }
        public ChartMetaBlock ChartBlock { get; set; }
        public SoundRecordMetaBlock SoundRecordBlock { get; set; }
        public ManifestMetaBlock ManifestBlock { get; set; }

        #endregion Public Properties

        #region Private Constants

        /// <summary>
        /// Byte count of each Int32 read with BitConverter from the file header, the record table
        /// and the trailer.
        /// </summary>
        private readonly int IntSize = 4;

        /// <summary>
        /// Must be the first int of the file; it is also written first in each split file.
        /// </summary>
        private const int LdBinFileTag = 19524;
        /// <summary>
        /// Must be the second int of the file; ValidateFileHeader also requires a version int of 1
        /// after it.
        /// </summary>
        private const int BinaryFileTag = 4344142;
        /// <summary>
        /// Expected in the first 4 bytes of the trailer and in the this_prev field of the manifest
        /// block header.
        /// </summary>
        private const int ManifestToken = 1296454484;
        /// <summary>
        /// A data file header whose IDtag equals this value skips the obsolete-firmware check.
        /// </summary>
        private const uint TalkerFileTag = 942879043u;
        /// <summary>
        /// Bit tested in PurOptions; when it is set, agency approval info is built for the record.
        /// </summary>
        private const uint AgencyOptionMask = 134217728u;
        /// <summary>
        /// Value of MeasProperties.InstrumentMode.data that makes TranslateFile run Rt60CalcData
        /// after parsing.
        /// </summary>
        private const int Rt60InstrumentMode = 1;
        /// <summary>
        /// Value of SysProperties.XducerEnable.data that, in FFT mode, selects the FFT parse of the
        /// Overall block.
        /// </summary>
        private const int XducerEnabled = 1;
        /// <summary>
        /// Exclusive upper bound for block tags in ValidTag's default case.
        /// </summary>
        private const int MaxBlockTag = 54;
        /// <summary>
        /// Subtracted from a tag greater than MaxBlockTag before the range check, so 10042 is
        /// checked as 42 and passes, while 9999 becomes -1 and fails.
        /// </summary>
        private const int BlockTagOffset = 10000;
        /// <summary>
        /// Raw tag value accepted for the manifest header in addition to BlockTag.Manifest.
        /// </summary>
        private const int ManifestTokenTag = 48;
        /// <summary>
        /// Inclusive range, 10042 to 10047, of tags that the default branch of ParseRecord's switch
        /// sends to ProcessMetaBlock.
        /// </summary>
        private const int FirstMetaBlockTag = 10042;
        private const int LastMetaBlockTag = 10047;
        /// <summary>
        /// Raw tag values of audio and voice blocks, the only blocks ValidLength allows to end past
        /// the end of the stream.
        /// </summary>
        private const int AudioBlockTag = 15;
        private const int VoiceBlockTag = 11;

        #endregion Private Constants

        #region Public Constructors

        /// <summary>
        /// Every Got flag starts false; limitMeasHist is kept and handed to the block parser.
        /// </summary>
        public SlmTranslator(bool limitMeasHist = true)
        {
            DataRecords = new DataFileInfo();
            PropsOnly = false;
            GotMeasProps = false;
            GotUserProps = false;
            GotSysProps = false;
            GotOverallProps = false;
            GotSessionLog = false;
            GotEventTriggerProps = false;
            MaxRecordLength = 0;
            _limitFor32Bit = limitMeasHist;
            _blockParser = new SlmBlockParser(limitMeasHist);
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Same as a full translation with propsOnly set, so each record's block loop stops early
        /// once the property blocks are found.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName)
        {
            return TranslateFileComplete(fileName, true);
        }

        /// <summary>
        /// Full translation: every block of each record is parsed.
        /// </summary>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            return (TranslateFileComplete(fileName, false));
        }

        /// <summary>
        /// Opens the file with retries, splits it when it holds more than one record, translates
        /// each resulting file, and merges the records of successful translations into one
        /// DataFileInfo. The reply's response comes from the last file translated and is replaced
        /// by MultiRecord when there were several files; messages from all files are joined. A
        /// missing file returns BadFileName before any open attempt.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
        {
            ServiceReply serviceReply = new ServiceReply(ServiceResponse.Undefined, string.Empty);
            DataFileInfo info = new DataFileInfo();
            if (!File.Exists(fileName))
            {
                serviceReply.Response = ServiceResponse.BadFileName;
                serviceReply.Message = "Error: Input file [" + fileName + "] does not exist";
                return new Tuple<ServiceReply, IDataFileInfo>(serviceReply, info);
            }
            // LIA XT seems to have some issues with setting it's filesize, so trying mulitple times
            // otherwise trying to access a file while recording can crash LDReader
            int numTries = overallOnly ? 2 : 20;
            // canAccess turns true as soon as the open succeeds, so an exception later in the same
            // attempt still ends the retry loop after the sleep.
            bool canAccess = false;
            bool validFileHeader = false;
            IList<string> listOfFilestoTranslate = new List<string>();

            do
            {
                try
                {
                    // FileShare.ReadWrite lets the file be opened while another process still has
                    // it open for writing.
                    using (var fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        canAccess = true;
                        // Sets ActualEndPos and leaves the position after 12 bytes, where
                        // GetDataRecordCount reads the record count.
                        validFileHeader = ValidateFileHeader(fs);
                        if (validFileHeader)
                        {
                            // A fresh table on every attempt keeps a retry from adding records
                            // twice.
                            DataRecords = new DataFileInfo();
                            int dataRecordCount = GetDataRecordCount(fs);
                            // Fills DataRecords with each record's start and end positions, which
                            // ExtractDataRecords uses to copy the bytes.
                            GetDataRecords(fs, dataRecordCount);
                            // With one record, or a count of 0 or less, the original file is
                            // translated in place.
                            if (dataRecordCount > 1)
                            {
                                listOfFilestoTranslate = ExtractDataRecords(fs, fileName);
                            }
                            else
                            {
                                listOfFilestoTranslate.Add(fileName);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    Thread.Sleep(500);
                }

                // Leaves the loop on the first attempt that opened the file, whether or not the
                // header was valid.
                if (canAccess)
                    break;
            } while (--numTries >= 0);

            if (canAccess && validFileHeader)
            {
                // Each listed file is reopened and parsed from scratch by TranslateFile.
                foreach (string listFile in listOfFilestoTranslate)
                {
                    var dataFileData = TranslateFile(listFile, propsOnly, overallOnly, getOptionsFromUser);
                    // Overwritten for each file, so only the last file's response survives unless
                    // the MultiRecord step below replaces it.
                    serviceReply.Response = dataFileData.Item1.Response;
                    // Messages accumulate separated by newlines, and the trim removes a leading
                    // separator, so a first message A is stored as A, not as a newline followed by
                    // A.
                    serviceReply.Message += cr + dataFileData.Item1.Message;
                    while (serviceReply.Message.StartsWith(cr))
                    {
                        serviceReply.Message = serviceReply.Message.TrimStart('\r', '\n');
                    }
                    // Only the three success kinds copy records into the merged result;
                    // BadFileFormat and any other response, such as TranslationFail, drop that
                    // file's records.
                    switch(serviceReply.Response)
                    {
                        default :
                        case ServiceResponse.BadFileFormat :
                        {
                                break;
                        }
                        case ServiceResponse.Success :
                        case ServiceResponse.SuccessWithParseError :
                        case ServiceResponse.SuccessWithTruncation :
                        {
                            foreach (IDataRecordInfo dataRec in dataFileData.Item2.RecordList)
                            {
                                // Records from a split file point at that split file, not at the
                                // original multi-record file.
                                dataRec.Record.FilePath = listFile;
                                // The note receives the reply message accumulated so far, which
                                // includes the messages of files translated earlier.
                                dataRec.Record.GenInfoNote += !string.IsNullOrEmpty(dataRec.Record.GenInfoNote) ? cr + serviceReply.Message : serviceReply.Message;
                                info.RecordList.Add(dataRec);
                            }
                            break;
                        }
                    }
                }
                // More than one translated file reports MultiRecord in place of the last file's
                // response.
                if(listOfFilestoTranslate.Count > 1)
                {
                    serviceReply.Response = ServiceResponse.MultiRecord;
                }
            }
            else
            {
                // Reached when the file never opened (BadFileName) or opened with a bad header
                // (BadFileFormat).
                serviceReply.Response = canAccess ? ServiceResponse.BadFileFormat : ServiceResponse.BadFileName;
                serviceReply.Message = !canAccess ?
                                            "Error: Unable to open file: [" + fileName + "]. File may be in use by another process." :
                                            "Error: Bad file format: [" + fileName + "] is not a valid ldbin file.";
            }

            return new Tuple<ServiceReply, IDataFileInfo>(serviceReply, info);
        }

        /// <summary>
        /// Copies every record listed in DataRecords into a file next to the original, named
        /// name_suffix.ext, writes a five-int header in front of it, and returns the full paths of
        /// the files written without error. The header makes each output pass ValidateFileHeader,
        /// report a record count of 1 and carry that record's length in its table, so TranslateFile
        /// reads it as a one-record file. An exception outside the per-record copy ends the loop
        /// and returns the paths collected so far.
        /// </summary>
        private IList<string> ExtractDataRecords(FileStream fs, string fileName)
        {
            IList<string> fileList = new List<string>();
            try
            {
                string path = Path.GetDirectoryName(fileName) ?? String.Empty;
                string name = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);

                foreach (IDataRecordInfo rec in this.DataRecords.RecordList)
                {
                    // The suffix is the record name, or the 1-based index when the name is empty
                    // or holds a character not allowed in file names; an unnamed record of index 2
                    // from data.ldbin is written to data_3.ldbin.
                    string suffix = (!string.IsNullOrEmpty(rec.Name)) ? rec.Name : (rec.Index + 1).ToString();
                    if (suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        suffix = (rec.Index + 1).ToString();
                    }
                    string newFileName = name + "_" + suffix + ext;
                    string newFile = Path.Combine(path, newFileName);

                    FileInfo fi = new FileInfo(newFile);
                    // FileMode.Create replaces an existing file of the same name.
                    using (FileStream outStream = fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    using (BinaryWriter bw = new BinaryWriter(outStream))
                    {
                        // Header: file tag, binary tag, version, record count, record length
                        bw.Write(LdBinFileTag);
                        bw.Write(BinaryFileTag);
                        bw.Write((int)1);
                        bw.Write((int)1);
                        // The record length is written where GetDataRecords expects the single
                        // entry of the length table.
                        bw.Write((int)rec.Length);

                        // Copying starts at the record's offset in the source stream.
                        fs.Position = rec.StartPos;
                        long readSize = rec.Length;

                        int totalBytes = 0;
                        try
                        {
                            // Reads in chunks of at most _maxBufferSize, so a 180,000,000-byte
                            // record is copied as 75,000,000, 75,000,000 and 30,000,000 bytes.
                            while (totalBytes < rec.Length && totalBytes < fs.Length)
                            {
                                readSize = rec.Length - totalBytes;
                                readSize = (readSize > _maxBufferSize) ? _maxBufferSize : readSize;
                                byte[] buffer = new byte[readSize];
                                long bytesRead = fs.Read(buffer, 0, (int)readSize);
                                bw.Write(buffer);
                                totalBytes += (int)bytesRead;
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the copy throws, an empty file is created with _TOO_LARGE
                            // inserted before the extension, for example data_3_TOO_LARGE.ldbin,
                            // and continue leaves this record out of the returned list.
                            ex.ToFullExceptionString();
                            int extPoint = newFile.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                            newFile = (extPoint >= 0) ?
                                newFile.Insert(extPoint, "_TOO_LARGE")
                                : (newFile + "_TOO_LARGE");

                            var outStream2 = new FileInfo(newFile).Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                            BinaryWriter bw2 = new BinaryWriter(outStream2);
                            bw2.Close();
                            
                            continue;
                        }
                        fileList.Add(fi.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure returns the list built so far, possibly empty, and the caller
                // then translates only those files.
                ex.ToFullExceptionString();
            }

            return fileList;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Opens one file, reads its record table and parses every record into DataRecords, then
        /// turns the last record's ParseResult and the truncation flag into a ServiceReply.
        /// Exceptions become replies rather than being thrown: out-of-memory, record-size and
        /// obsolete-firmware exceptions each get their own response, and any other becomes
        /// TranslationFail. The finally block always pairs the reply with DataRecords, so records
        /// parsed before an exception are still returned.
        /// </summary>
        private Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
        {
            Tuple<ServiceReply, IDataFileInfo> dataFileData = null;
            ServiceReply serviceReply = new ServiceReply();
            ParseResult result = ParseResult.NoResult;
            bool badData = false;

            // A new table means the returned info holds only this file's records.
            DataRecords = new DataFileInfo();

            try
            {
                using (FileStream fs = OpenFile(fileName))
                {
                    string failMsg = string.Empty;
                    // An invalid header leaves the reply as constructed and the table empty.
                    if (ValidateFileHeader(fs))
                    {
                        // badData is true when a record length ran past the end of the file and
                        // was cut back.
                        badData = GetDataRecords(fs);
                        foreach (IDataRecordInfo dataRec in this.DataRecords.RecordList)
                        {
                            // The manifest is read from the trailer at the end of the file, so
                            // every record of one file gets the same manifest; only the positions
                            // stored in it come from this record.
                            var (manifestBlock, badManifestBlock) = GetManifestBlock(fs, dataRec);
                            if (dataRec.Record is SlmRecord slmRec)
                            {
                                // In overall-only mode no metadata parse or meta-block append is
                                // requested for the record.
                                bool parseData = !overallOnly;
                                slmRec.MetaRec.ManifestBlock = manifestBlock;
                                // Without a valid manifest, the general information comes from
                                // ReadMetaData, and a non-null result becomes the record's
                                // GeneralBlock.
                                if (badManifestBlock)
                                {
                                    var GeBlk = ReadMetaData(slmRec, fileName, parseData);
                                    if (GeBlk != null)
                                        slmRec.MetaRec.GeneralBlock = new GeneralMetaBlock() { GeneralInfo = GeBlk };
                                }
                                // result and failMsg are overwritten for each record, so the reply
                                // reflects the last record parsed.
                                var (test1, test2) = ParseRecord(fs, dataRec, propsOnly, overallOnly);
                                result = test1;
                                failMsg = test2;
                                // In the instrument mode equal to Rt60InstrumentMode, the RT60
                                // data is computed with posIndex -1 once the blocks are parsed.
                                if (Rt60InstrumentMode == slmRec.MeasProperties.InstrumentMode.data)
                                {
                                    Rt60CalcData(slmRec, -1);
                                }
                                // A bad record header stops the loop before meta blocks are
                                // appended or flags are reset for this record.
                                if (ParseResult.BadFileHeader == result)
                                    break;
                                // Meta blocks are appended from the stream only when no manifest
                                // was found and a full parse was asked for.
                                if (badManifestBlock && parseData)
                                    slmRec.MetaRec.AppendMetaBlocks(fs);
                                // The freshly read record starts unmodified, and it is marked
                                // read-only when the stream was opened without write access.
                                slmRec.MetaRec.IsModified = false;
                                slmRec.MetaRec.IsReadOnlyFile = !fs.CanWrite;
                            }
                        }

                        // NoResult, which remains when the file has no records, matches no case
                        // and leaves the reply as constructed.
                        switch (result)
                        {
                            case ParseResult.Success:
                                {
                                    serviceReply.Response = ServiceResponse.Success;
                                    serviceReply.Message = string.Empty;
                                    // A successful parse of a table that had to be cut back is
                                    // reported as SuccessWithTruncation, with the record's message
                                    // appended.
                                    if (badData)
                                    {
                                        serviceReply.Response = ServiceResponse.SuccessWithTruncation;
                                        serviceReply.Message = "Translate file: [" + fileName + "]: Success but file was truncated." + cr + failMsg;
                                    }
                                    break;
                                }
                            case ParseResult.ParseError:
                                {
                                    serviceReply.Response = ServiceResponse.SuccessWithParseError;
                                    serviceReply.Message = "Translate file: [" + fileName + "]: Success with parse error(s)." + cr + failMsg;
                                    break;
                                }
                            case ParseResult.CriticalError:
                                {
                                    serviceReply.Response = ServiceResponse.TranslationFail;
                                    serviceReply.Message = "Translate file: [" + fileName + "]: Fail - error(s) in critical section(s)." + cr + failMsg;
                                    break;
                                }
                            case ParseResult.BadFileHeader:
                                {
                                    serviceReply.Response = ServiceResponse.BadFileFormat;
                                    serviceReply.Message = "Translate file: [" + fileName + "]: Fail - invalid data file header." + cr + failMsg;
                                    break;
                                }
                        }
                    }
                }
            }
            catch (OutOfMemoryException ex)
            {
                string exText = ex.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.OutOfMemoryError;
                serviceReply.Message = "Translate file: [" + fileName + "]: OutOfMemoryException: " + exText;
            }
            catch (LDRecordSizeException ex)
            {
                string exText = ex.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.BadFileFormat;
                serviceReply.Message = "Translate file: [" + fileName + "]: LDRecordSizeException: " + exText + ".";
            }
            catch (LDObsoleteFirmwareException ex)
            {
                // Thrown by ParseRecord for a file whose IDtag is not TalkerFileTag and whose
                // firmware parses to a value above 0 and below 2.2.
                string exText = ex.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.ObsoleteFirmware;
                serviceReply.Message = "Translate file: [" + fileName + "]: LDObsoleteFirmwareException: " + exText + ".";
            }
            catch (Exception ex)
            {
                string exText = ex.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.TranslationFail;
                serviceReply.Message = "Translate file: [" + fileName + "]: Exception:" + cr + exText + ".";
            }
            finally
            {
                // Built in finally so the tuple exists on every path, including after a caught
                // exception.
                dataFileData = new Tuple<ServiceReply, IDataFileInfo>(serviceReply, DataRecords);
            }

            return dataFileData;
        }

        /// <summary>
        /// Truncates the file so that blocks of the five listed meta kinds named in the manifest,
        /// everything after them, the manifest and the trailer are removed. It returns false and
        /// leaves the file unchanged when there is no valid manifest or the token is absent.
        /// File.Open with only FileMode.Open asks for read/write access with no sharing, so the
        /// call fails while another process has the file open.
        /// </summary>
        public override bool ClearExistingMetadata(string filePath)
        {
            bool retVal = false;
            using (SlmRecord record = new SlmRecord())
            {
                IDataRecordInfo rec = new DataRecordInfo(record);
                using (FileStream fs = File.Open(filePath, FileMode.Open))
                {
                    var (manifestBlock, badManifestBlock) = GetManifestBlock(fs, rec);
                    if (!badManifestBlock)
                    {
                        int bhSize = Marshal.SizeOf(new BlockHeader_t());
                        byte[] data = new byte[4];
                        // Rereads the trailer to get the manifest offset, which is relative to the
                        // end of the file.
                        fs.Seek(_manifestTokenOffset, SeekOrigin.End);
                        fs.Read(data, 0, 4);
                        int chk1 = BitConverter.ToInt32(data, 0);
                        if (ManifestToken == chk1)
                        {
                            fs.Read(data, 0, 4);
                            int manifestPos = BitConverter.ToInt32(data, 0);
                            // Each GeneralInfo, ChartInfo, EditBands, Comments or Rt60Decay entry
                            // moves the cut point back by its length plus one block header; with a
                            // manifest offset of -500 and one 200-byte entry, the cut lands 700
                            // bytes plus one header before the end.
                            foreach (MetaBlockInfo mbi in manifestBlock.BlockList)
                            {
                                if (BlockTag.GeneralInfo == mbi.BlockTag || BlockTag.ChartInfo == mbi.BlockTag || BlockTag.EditBands == mbi.BlockTag || BlockTag.Comments == mbi.BlockTag || BlockTag.Rt60Decay == mbi.BlockTag)
                                {
                                    manifestPos -= (int)mbi.Length;
                                    manifestPos -= bhSize;
                                }
                            }
                            // SetLength at the current position discards everything from the cut
                            // point to the end.
                            fs.Seek(manifestPos, SeekOrigin.End);
                            fs.SetLength(fs.Position);
                            retVal = true;
                        }
                    }
                    return retVal;
                }
            }
        } // Clear MetaData

        /// <summary>
        /// Returns the manifest and a flag that stays true unless the JSON payload was read and
        /// deserialized. The trailer token is checked, the offset after it is used to seek from the
        /// end to the manifest block header, and a payload of header length minus header size is
        /// read as a string and deserialized. When the file is longer than 8 bytes, the record's
        /// end position is stored as both the end of meter data and the next meta-block position,
        /// even on the empty manifest created when none was found. Exceptions are swallowed and
        /// leave the current pair.
        /// </summary>
        private Tuple<ManifestMetaBlock, bool> GetManifestBlock(FileStream fs, IDataRecordInfo rec)
        {
            ManifestMetaBlock manifestBlock = new ManifestMetaBlock();
            bool badManifestBlock = true;
            try
            {
                BlockHeader_t blockHeader = new BlockHeader_t();
                int bhSize = Marshal.SizeOf(blockHeader);
                byte[] data = new byte[IntSize];
                // A file of 8 bytes or fewer cannot hold the trailer.
                if (fs.Length > (-_manifestTokenOffset))
                {
                    fs.Seek(_manifestTokenOffset, SeekOrigin.End);
                    fs.Read(data, 0, IntSize);
                    int chk1 = BitConverter.ToInt32(data, 0);
                    if (ManifestToken == chk1)
                    {
                        fs.Read(data, 0, IntSize);
                        int manifestPos = BitConverter.ToInt32(data, 0);
                        fs.Seek((int)manifestPos, SeekOrigin.End);
                        if (ValidateManifestHeader(fs, ref blockHeader, bhSize))
                        {
                            // The payload length excludes the block header already read.
                            int jsonLength = (int)blockHeader.length - bhSize;
                            data = new byte[jsonLength];
                            fs.Read(data, 0, jsonLength);
                            string blkData = data.ByteArrayToString();
                            manifestBlock = JsonConvert.DeserializeObject<ManifestMetaBlock>(blkData);
                            badManifestBlock = false;
                        }
                    }
                    manifestBlock.EndOfMeterDataPos = rec.EndPos;
                    manifestBlock.NextMetaBlockPos = rec.EndPos;
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return new Tuple<ManifestMetaBlock, bool>(manifestBlock, badManifestBlock);
        }

        /// <summary>
        /// Accepts the header only when ReadBlockHeader passes in the Manifest context, which
        /// limits the tag to Manifest or ManifestTokenTag, and when its this_prev equals
        /// ManifestToken.
        /// </summary>
        private bool ValidateManifestHeader(FileStream fs, ref BlockHeader_t bh, int siz)
        {
            bool retVal = ReadBlockHeader(fs, ref bh, siz, BlockTag.Manifest);
            retVal = retVal ? (uint)ManifestToken == bh.this_prev : retVal;
            return retVal;
        }

        /// <summary>
        /// Reads one int at the current position with no checks; after ValidateFileHeader that is
        /// bytes 12 to 15. A count of 0 or less makes GetDataRecords read no table entries.
        /// </summary>
        private int GetDataRecordCount(Stream fs)
        {
            byte[] data = new byte[IntSize];
            fs.Read(data, 0, IntSize);
            var numRecords = BitConverter.ToInt32(data, 0);
            return numRecords;
        }

        #region DataRecordExtraction

        /// <summary>
        /// Reads the count and then the table from the current position, for a stream that was just
        /// validated.
        /// </summary>
        private bool GetDataRecords(Stream fs)
        {
            var numRecords = GetDataRecordCount(fs);
            return GetDataRecords(fs, numRecords); 
        }

        /// <summary>
        /// Reads recCount length ints from the table, then gives each kept record consecutive start
        /// and end offsets beginning right after the table. It returns true when a length or a
        /// position had to be cut back to ActualEndPos. Table reading stops early once the current
        /// position plus the lengths kept so far reach ActualEndPos. Exceptions are logged and
        /// rethrown.
        /// </summary>
        private bool GetDataRecords(Stream fs, int recCount)
        {
            byte[] data = new byte[IntSize];
            long totalClen = 0;
            bool badData = false;

            try
            {
                // The guard stops reading table entries once the data they describe would already
                // fill the file.
                for (int i = 0; i < recCount && (fs.Position + totalClen) < ActualEndPos; i++)
                {
                    IDataRecordInfo rec = new DataRecordInfo(new SlmRecord()) { Index = i };
                    fs.Read(data, 0, IntSize);
                    rec.Length = BitConverter.ToInt32(data, 0);

                    // Lengths of 0 or less are skipped but still use a table slot, so the Index
                    // values of the kept records can have gaps.
                    if (rec.Length > 0)
                    {
                        // A length that overruns is cut to the bytes left: with the table entry
                        // ending at 20, no earlier records and ActualEndPos 1000, a stated length
                        // of 2000 becomes 980.
                        if (fs.Position + totalClen + rec.Length > this.ActualEndPos)
                        {
                            rec.Length = (int)(ActualEndPos - totalClen - fs.Position);
                            badData = true;
                        }
                        DataRecords.RecordList.Add(rec);
                        totalClen += rec.Length;
                        if (rec.Length > MaxRecordLength)
                        {
                            this.MaxRecordLength = rec.Length;
                        }
                    }
                }

                // Data begins right after the table.
                DataRecords.DataStart = fs.Position;

                // Records are laid end to end: lengths 100, 200 and 300 after a table ending at 28
                // give spans 28 to 128, 128 to 328 and 328 to 628.
                foreach (IDataRecordInfo rec in this.DataRecords.RecordList)
                {
                    rec.StartPos = fs.Position;
                    if (fs.Position + rec.Length <= this.ActualEndPos)
                    {
                        fs.Position += rec.Length;
                        rec.EndPos = fs.Position;
                    }
                    else
                    {
                        // A record that would pass ActualEndPos ends there and the loop stops, so
                        // later records keep unset start and end positions.
                        fs.Position = this.ActualEndPos;
                        rec.EndPos = fs.Position;
                        badData = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                throw;
            }
            return badData;
        }

        #endregion DataRecordExtraction

        #region Validate

        /// <summary>
        /// Records the stream length in ActualEndPos, reads 12 bytes from the start and accepts the
        /// stream only when they are LdBinFileTag, BinaryFileTag and version 1. A stream shorter
        /// than 12 bytes leaves zeros in the buffer and fails the tag test. Afterwards the position
        /// is 12, or the end of a shorter stream.
        /// </summary>
        private bool ValidateFileHeader(Stream fs)
        {
            ActualEndPos = fs.Length;
            fs.Seek(0, SeekOrigin.Begin);
            byte[] fileHdr = new byte[IntSize * 3];
            fs.Read(fileHdr, 0, fileHdr.Length);

            int pos = 0;
            int slm = (int)BitConverter.ToInt32(fileHdr, pos);
            pos += IntSize;
            int slmb = (int)BitConverter.ToInt32(fileHdr, pos);
            pos += IntSize;
            int version = (int)BitConverter.ToInt32(fileHdr, pos);

            return (LdBinFileTag == slm) && (BinaryFileTag == slmb) && (1 == version);
        }

        #endregion Validate

        /// <summary>
        /// Parses one record: it reads the record's data file header at StartPos, rejects obsolete
        /// firmware, and copies the header fields into the SlmRecord. It then reads block headers
        /// in a loop until the end, an unrecoverable bad header or an early stop. System, Prefer,
        /// Settings, Overall and Session blocks are parsed only the first time they appear, and
        /// most other known tags on every appearance. Errors caught in some blocks turn the result
        /// into ParseError. It returns the result and a message about sections that may be missing.
        /// </summary>
        private (ParseResult, string) ParseRecord(FileStream fs, IDataRecordInfo dataRec, bool propsOnly = false, bool overallOnly = false)
        {
            ParseResult result = ParseResult.NoResult;
            DataFileHeader_t dfh = new DataFileHeader_t();
            BlockHeader_t bh = new BlockHeader_t();
            BlockInfo bi = new BlockInfo();
            AudioBlockInfo audioProps = new AudioBlockInfo();
            string blockHeaderMsg = String.Empty;
            bool headerRead = false;
            bool badTimeHist = false;
            Dictionary<BlockTag, Tuple<int, string>> TagOrderDict = new Dictionary<BlockTag, Tuple<int, string>>();

            this.PropsOnly = propsOnly;
            GotMeasProps = GotUserProps = GotSysProps = GotOverallProps = GotSessionLog = GotEventTriggerProps = false;

            fs.Position = dataRec.StartPos;
            // A header that cannot be read returns BadFileHeader at once, and TranslateFile then
            // stops parsing further records.
            if (!ReadDataFileHeader(fs, dataRec.StartPos, ref dfh))
            {
                return (ParseResult.BadFileHeader, Resources.GIDS_foundBadFileHeader);
            }

            if (dataRec.Record is SlmRecord slmRec)
            {
                // The firmware version string is split on non-digits and rebuilt with a dot after
                // the first piece only, so 2.3.1 becomes 2.31. A string that does not parse leaves
                // FWvers at 0, which skips the obsolete check.
                string[] FwVersion = Regex.Split(dfh.version, @"[^\d]");
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                bool first = true;
                foreach (string s in FwVersion)
                {
                    builder.Append(s);
                    if (first)
                    {
                        first = false;
                        builder.Append(".");
                    }
                }
                float.TryParse(builder.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float FWvers);

                // Firmware above 0 and below 2.2 throws unless the header's IDtag is
                // TalkerFileTag.
                if ((dfh.IDtag != TalkerFileTag) && FWvers > 0 && FWvers < 2.2)
                {
                    throw new LDObsoleteFirmwareException("Firmware is obsolete. Unable to translate.");
                }
                else
                {
                    slmRec.FwVersion = dfh.version;

                    slmRec.SerialNumber = string.Format("{0:0000000}", dfh.serialnum);
                    // int.Parse throws for a serial number that is not a whole number, and
                    // TranslateFile reports that as TranslationFail.
                    slmRec.SerialNum = int.Parse(dfh.serialnum);
                    slmRec.StartTime = (uint)dfh.began;
                    slmRec.EndTime = (uint)dfh.ended;
                    slmRec.RunTime = (int)dfh.runtime;
                    slmRec.DataFileName = dfh.longname;
                    slmRec.Model = dfh.model;
                    slmRec.MeterType = slmRec.Model.GetMeterTypeFromModel();
                    slmRec.PurOptions = (uint)dfh.options;

                    if ((PropsOnly) && (!(slmRec.Is831C())))
                        GotEventTriggerProps = true;

                    slmRec.MetaRec.ManifestBlock.Version = slmRec.FwVersion;
                    bool continueParse = true;
                    // prevStart holds the start of the next expected block header; at first that
                    // is the byte right after the data file header.
                    long prevStart = fs.Position;
                    long prevEnd = 0;
                    long maxBytes = 0;
                    int bhSize = Marshal.SizeOf(bh);
                    BlockTag lastTag = BlockTag.System;
                    bool tagOrderSet = false;

                    bi.lastType = BlockTag.System;
                    bi.type = BlockTag.System;
                    bi.len = 0;
                    bi.dataLen = 0;
                    bi.numRecords = 0;
                    bi.ver = 0;
                    bi.start = 0;
                    bi.dataStart = 0;
                    bi.boundary = 0;

                    audioProps.firstRec = true;
                    audioProps.audioRecord = 0;
                    long recEnd = dataRec.EndPos;
                    // The walk may run past the record's end up to the start of the 8-byte
                    // trailer, so blocks appended after the meter data are reached; maxBytes is
                    // the larger of the two limits.
                    long manifestPos = fs.Length - Math.Abs(_manifestTokenOffset);
                    maxBytes = Math.Max(recEnd, manifestPos);
                    bool excessPrefTimeHist = false;

                    // The loop needs prevStart before maxBytes, data left in the stream and no
                    // stop request.
                    while (((prevStart < maxBytes) && (fs.Position < fs.Length)) && continueParse)
                    {
                        // Read in the default context, where any tag in range is accepted.
                        headerRead = ReadBlockHeader(fs, ref bh, bhSize);

                        if (headerRead)
                        {
                            bi.dataStart = fs.Position;
                            bi.start = bi.dataStart - bhSize;
                            bi.type = (BlockTag)bh.tag;
                            bi.len = (int)bh.length;
                            bi.dataLen = bi.len - bhSize;
                            bi.numRecords = (int)bh.records;
                            bi.ver = (int)bh.ver;
                            // boundary is the block end, clamped to maxBytes when the header
                            // claims more.
                            bi.boundary = ((bi.start + bi.len) <= maxBytes) ? (bi.start + bi.len) : maxBytes;

                            // A block with no payload skips dispatch, and the next header is
                            // expected right after it.
                            if (bi.len > bhSize)
                            {
                                switch (bi.type)
                                {
                                    case BlockTag.System:
                                        if (!this.GotSysProps)
                                        {
                                            _blockParser.ProcessBlockSystem(fs, slmRec, bi);
                                            this.GotSysProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        }
                                        break;

                                    case BlockTag.Prefer:
                                        if (!this.GotUserProps)
                                        {
                                            _blockParser.ProcessBlockPreference(fs, slmRec, bi);
                                            this.GotUserProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        }
                                        break;

                                    case BlockTag.Settings:
                                        if (!this.GotMeasProps)
                                        {
                                            _blockParser.ProcessBlockControls(fs, slmRec, bi);
                                            this.GotMeasProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        }
                                        break;

                                    case BlockTag.Cal:
                                        // Cal, Dose, LnTable and the other tags without a Got
                                        // guard are parsed on every appearance.
                                        _blockParser.ProcessBlockCal(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Overall:
                                        if (!this.GotOverallProps)
                                        {
                                            // FFT mode with the transducer flag equal to
                                            // XducerEnabled uses the FFT overall layout.
                                            if (InstrumentMode.Fft == ((SlmRecord)dataRec.Record).Mode && XducerEnabled == ((SlmRecord)dataRec.Record).SysProperties.XducerEnable.data)
                                            {
                                                _blockParser.ProcessBlockOverallFFT(fs, slmRec, bi);
                                            }
                                            else
                                            {
                                                _blockParser.ProcessBlockOverall(fs, slmRec, bi);
                                            }
                                            this.GotOverallProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        }
                                        break;

                                    case BlockTag.Dose:
                                        _blockParser.ProcessBlockDose(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.LnTable:
                                        // Version 1 blocks use the legacy layout.
                                        if (1 == bi.ver)
                                        {
                                            _blockParser.ProcessBlockLegacyLnTable(fs, slmRec, bi);
                                        }
                                        else
                                        {
                                            _blockParser.ProcessBlockLnTable(fs, slmRec, bi);
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Session:
                                        if (!this.GotSessionLog)
                                        {
                                            _blockParser.ProcessBlockSession(fs, slmRec, bi);
                                            this.GotSessionLog = true;
                                            _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        }
                                        break;

                                    case BlockTag.Voice:
                                        _blockParser.ProcessBlockVoice(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Audio:
                                        // valid is set before the call; if it is false afterwards,
                                        // the scan after the switch runs instead of the
                                        // length-based skip.
                                        audioProps.valid = true;
                                        try
                                        {
                                            _blockParser.ProcessBlockAudio(fs, slmRec, bi, ref audioProps);
                                        }
                                        catch (Exception ex)
                                        {
                                            ex.ToFullExceptionString();
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Audio";
                                            result = ParseResult.ParseError;
                                        }

                                        // Counts the audio blocks met, including ones whose parse
                                        // threw.
                                        audioProps.audioRecord++;
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Excd:
                                        try
                                        {
                                            _blockParser.ProcessBlockEvents(fs, slmRec, bi);
                                        }
                                        catch (Exception ex)
                                        {
                                            ex.ToFullExceptionString();
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Exceedances";
                                            result = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.TimeHist:
                                        try
                                        {
                                            // The parser call comes first in the OR, so every
                                            // time-history block is still parsed after one has
                                            // been flagged bad; once set, badTimeHist stays true
                                            // and keeps the result at ParseError.
                                            badTimeHist = _blockParser.ProcessBlockTimeHistory(fs, slmRec, bi) || badTimeHist;
                                            result = (badTimeHist) ? ParseResult.ParseError : result;
                                        }
                                        catch (Exception ex)
                                        {
                                            ex.ToFullExceptionString();
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Time History";
                                            result = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Interval:
                                    case BlockTag.MHSimple:
                                        _blockParser.ProcessBlockIntervals(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.ExcdRecord:
                                        try
                                        {
                                            _blockParser.ProcessBlockEventRecord(fs, slmRec, bi);
                                        }
                                        catch (Exception ex)
                                        {
                                            ex.ToFullExceptionString();
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Events";
                                            result = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.ExcdTH:
                                        try
                                        {
                                            // prevEnd is the total length of the ExcdTH blocks
                                            // before this one: with blocks of 400 and 600 bytes,
                                            // the first gets 0 and the second 400.
                                            _blockParser.ProcessBlockEventTimeHistory(fs, slmRec, bi, prevEnd);
                                        }
                                        catch (Exception ex)
                                        {
                                            ex.ToFullExceptionString();
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Event Time History";
                                            result = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        prevEnd += bi.len;
                                        break;

                                    case BlockTag.OverallOverload:
                                        _blockParser.ProcessBlockOverload(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.DailyNoise:
                                        _blockParser.ProcessBlockDailyNoise(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.GPS:
                                        _blockParser.ProcessBlockGPS(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.SpectralLn:
                                        if (1 == bi.ver)
                                        {
                                            _blockParser.ProcessBlockLegacySpectralLn(fs, slmRec, bi);
                                        }
                                        else
                                        {
                                            _blockParser.ProcessBlockSpectralLn(fs, slmRec, bi);
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.NoiseFloors:
                                        _blockParser.ProcessBlockNoiseFloor(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Weather:
                                        _blockParser.ProcessBlockWeather(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.CalHist:
                                        _blockParser.ProcessBlockCalHistory(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.CalCheck:
                                        _blockParser.ProcessBlockCalCheckHistory(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.EnvPreampInfo:
                                        _blockParser.ProcessBlockEnvPreampInfo(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.EnvPreampData:
                                        _blockParser.ProcessBlockEnvPreampData(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RaT2:
                                        _blockParser.ProcessBlockRaT2(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RaRT60Record:
                                        _blockParser.ProcessBlockRaRt60Record(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RaAbtsLevel:
                                        _blockParser.ProcessBlockRaAbtsLevel(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.FftOverallSpectraData:
                                        _blockParser.ProcessBlockFftOverallSpectraData(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.FftOverallTriggerData:
                                        _blockParser.ProcessBlockFftOverallTriggerData(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.FftMHData:
                                        // A false return sets excessPrefTimeHist, which adds a
                                        // note after the loop when ExcessFftHistories is positive.
                                        if (!_blockParser.ProcessBlockFftMeasurementHistoryData(fs, slmRec, bi))
                                        {
                                            excessPrefTimeHist = true;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.SystemMetrics:
                                        _blockParser.ProcessBlockSystemMetricsData(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.EventTriggers:
                                         _blockParser.ProcessBlockEventTriggers(fs, slmRec, bi);
                                        this.GotEventTriggerProps = true;
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;
                                    case BlockTag.PTBInfo:
                                        _blockParser.ProcessBlockPTBInfo(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;
                                    case BlockTag.LnConfig:
                                        _blockParser.ProcessBlockLnConfig(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RoomsOba:
                                        _blockParser.ProcessBlockRoomsOba(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RoomsNc:
                                        _blockParser.ProcessBlockRoomsNc(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.RoomsRc:
                                        _blockParser.ProcessBlockRoomsRc(fs, slmRec, bi);
                                        _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                        break;

                                    case BlockTag.Current:
                                    case BlockTag.VoiceComp:
                                    case BlockTag.AudioComp:
                                    case BlockTag.OverallProfile:
                                    case BlockTag.InternalOnly:
                                    case BlockTag.RaL1:
                                    case BlockTag.RaL2:
                                    case BlockTag.RaB2:
                                        // These tags are recognised but not parsed; the
                                        // length-based skip below steps over them.
                                        break;

                                    default:
                                        {
                                            // Other tags are parsed as metadata only in the 10042
                                            // to 10047 range, and any remaining tag is skipped by
                                            // its length.
                                            if ((int)bi.type >= FirstMetaBlockTag && (int)bi.type <= LastMetaBlockTag)
                                            {
                                                _blockParser.ProcessMetaBlock(fs, slmRec, bi);
                                                _blockParser.AddManifestMetaBlock(fs, slmRec, bi);
                                            }
                                            break;
                                        }
                                }  // end of switch

                                // After an invalid audio block, the next header is found by
                                // scanning instead of by the stated length, with the type of the
                                // block before this one as context. On success the stream steps
                                // back one header so the next pass reads it. continue skips the
                                // length skip and the tag-order and lastType updates.
                                if ((BlockTag.Audio == bi.type) && (!audioProps.valid))
                                {
                                    long desiredPos;
                                    var testPos = FindNextValidBlockHeader(fs, ref bh, bi.lastType, maxBytes, out desiredPos);
                                    if (testPos)
                                    {
                                        fs.Seek(-bhSize, SeekOrigin.Current);
                                    }
                                    prevStart = fs.Position;
                                    continue;
                                }

                                // The next header is taken at the start of this block plus its
                                // stated length, however much the parser consumed: a block
                                // starting at 1000 with length 256 is followed by a read at 1256.
                                long testBytes = prevStart + bi.len;
                                if (testBytes != fs.Position)
                                {
                                    fs.Seek(testBytes, SeekOrigin.Begin);
                                }
                                prevStart = fs.Position;
                            }
                            else
                            {
                                prevStart = fs.Position;
                            }

                            // The tag-order dictionary is built once, as soon as the system,
                            // preference and settings blocks are in, because it depends on their
                            // option masks and enable flags.
                            if (!tagOrderSet && this.GotMeasProps && this.GotSysProps && this.GotUserProps)
                            {
                                InitializeTagOrderDictionary(TagOrderDict, slmRec, dfh);
                                tagOrderSet = true;
                            }

                            // A lastTag other than System means an earlier header failed and the
                            // scan found this one; the failure is now described, logged with the
                            // file name, and lastTag is cleared.
                            if (lastTag != BlockTag.System)
                            {
                                blockHeaderMsg = AnalyzeBlockHeaderFailure(TagOrderDict, lastTag, blockHeaderMsg, bi.type);
                                LogFileStd.WriteLog("Error occurred while translating " + fs.Name + Environment.NewLine + blockHeaderMsg);
                                lastTag = BlockTag.System;
                            }
                            // lastType sets the context for the next header scan.
                            bi.lastType = bi.type;
                        } // headerRead
                        else
                        {
                            // On a bad header, the last good type is remembered and the scan moves
                            // forward from here one byte at a time, looking for a header that is
                            // valid after that type.
                            lastTag = bi.lastType;
                            long nextPos;
                            if (FindNextValidBlockHeader(fs, ref bh, bi.lastType, maxBytes, out nextPos))
                            {
                                fs.Seek(-bhSize, SeekOrigin.Current);
                                prevStart = fs.Position;
                            }
                            else if (BlockTag.Audio == bi.lastType || BlockTag.Voice == bi.lastType)
                            {
                                // After audio or voice, a failed scan has already reached maxBytes
                                // or beyond, so the loop ends without marking an error.
                                prevStart = fs.Position;
                            }
                            else
                            {
                                // Otherwise parsing stops, and the result becomes ParseError only
                                // if a message was produced; a failure after a ChartInfo block
                                // produces none.
                                continueParse = false;
                                blockHeaderMsg = AnalyzeBlockHeaderFailure(TagOrderDict, lastTag, blockHeaderMsg);
                                result = ((!String.IsNullOrEmpty(blockHeaderMsg))) ? ParseResult.ParseError : result;
                            }
                        }

                        // Props-only parsing ends once the three property blocks and the
                        // event-trigger flag are set.
                        if (PropsOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps)
                        {
                            continueParse = false;
                        }

                        // Overall-only parsing also waits for the Overall block.
                        if (overallOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps && GotOverallProps)
                        {
                            continueParse = false;
                        }
                    }   // End of While

                    if (excessPrefTimeHist && _blockParser.ExcessFftHistories > 0)
                    {
                        // The note reports 500 plus the excess count given by the parser.
                        dataRec.Record.GenInfoNote += Environment.NewLine + string.Format(Resources.GIDS_TOO_MANY_FFT_HISTORIES,(500 + _blockParser.ExcessFftHistories));
                    }

                    // Any set bit of AgencyOptionMask in PurOptions makes the masked value at
                    // least 1.
                    bool tmpAgency = ((slmRec.PurOptions & AgencyOptionMask) >= 1) ? true : false;

                    if (tmpAgency)
                    {
                        slmRec.AgencyInfo = new AgencyApprovalInfo(slmRec, tmpAgency);
                    }

                    switch (result)
                    {
                        case ParseResult.BadFileHeader:
                            return (result, blockHeaderMsg);

                        case ParseResult.ParseError:
                            {
                                // A parse error becomes critical when the preference, system,
                                // overall or session block was never parsed; the header count
                                // checks are appended to the message either way.
                                if (!this.GotUserProps || !this.GotSysProps || !this.GotOverallProps || !this.GotSessionLog)
                                {
                                    result = ParseResult.CriticalError;
                                }

                                var errMsg = CheckOtherParseErrorConditions(slmRec, dfh, badTimeHist);
                                blockHeaderMsg += errMsg;
                                return (result, blockHeaderMsg);
                            }

                        // No error seen means Success.
                        case ParseResult.NoResult:
                        case ParseResult.Success:
                            result = ParseResult.Success;
                            break;
                    }

                }
            }
            // Also reached when the record is not an SlmRecord, which returns NoResult with an
            // empty message.
            return (result, blockHeaderMsg);
        }

        /// <summary>
        /// Slides a header-sized window forward one byte per try: after each read of bhSize bytes
        /// that fails, it steps back bhSize - 1, so successive tries start one byte apart. Right
        /// after a failed header read, the first try starts one byte past that header's start. Each
        /// try uses lastTag as context for ValidTag. It returns true with the stream just past the
        /// found header, or false once the position reaches endPos; currPos gives the final
        /// position.
        /// </summary>
        private bool FindNextValidBlockHeader(Stream fs, ref BlockHeader_t bh, BlockTag lastTag, long endPos, out long currPos)
        {
            bool retVal = false;
            int bhSize = Marshal.SizeOf(bh);
            currPos = fs.Position;
            while (currPos < endPos && !retVal)
            {
                fs.Seek(1 - bhSize, SeekOrigin.Current);
                retVal = ReadBlockHeader(fs, ref bh, bhSize, lastTag);
                currPos = fs.Position;
            }
            return retVal;
        }

        /// <summary>
        /// Builds the sentence about sections that may be missing after a bad header, using the
        /// order numbers and labels in dict, with prevHdr as the last good block. A nextHdr other
        /// than System is replaced by the tag numbered one after prevHdr. So the passed value
        /// matters only when it is System and prevHdr is the last entry, which then names prevHdr's
        /// own section. After ChartInfo the message is cleared, and an empty msg first gets a
        /// general sentence. An exception, such as a lookup of a tag that was never added, replaces
        /// the message with the exception text.
        /// </summary>
        private string AnalyzeBlockHeaderFailure(Dictionary<BlockTag, Tuple<int, string>> dict, BlockTag prevHdr, string msg, BlockTag nextHdr = BlockTag.System)
        {
            string tmpMsg = String.Empty;
            try
            {
                if (BlockTag.ChartInfo != prevHdr)
                {
                    if (String.Empty == msg)
                    {
                        msg = "The downloaded file contained one or more bad blocks of data.";
                    }

                    if (dict.ContainsKey(prevHdr))
                    {
                        if (BlockTag.System == nextHdr && dict[prevHdr].Item1 == dict.Count)
                        {
                            nextHdr = prevHdr;
                        }
                        else
                        {
                            // FirstOrDefault yields the tag whose order number is one more than
                            // prevHdr's.
                            nextHdr = dict.FirstOrDefault(x => x.Value.Item1 == (dict[prevHdr].Item1 + 1)).Key;
                        }

                        //broken into 3 conditionals to help debug
                        if (BlockTag.System == nextHdr)
                        {
                            // When the failure follows the session log and the following section
                            // has the Voice or Audio label, the message points at the Session Log
                            // tab instead of at a section.
                            bool sessionTabMsg = false;
                            if (dict[prevHdr].Item2 == dict[BlockTag.Session].Item2)
                            {
                                if (dict[nextHdr].Item2 == dict[BlockTag.Voice].Item2 || dict[nextHdr].Item2 == dict[BlockTag.Audio].Item2)
                                {
                                    tmpMsg = Environment.NewLine + string.Format("There may be missing {0} data in the Session Log tab.", dict[nextHdr].Item2);
                                    msg = this.AppendIfUnique(msg, tmpMsg);
                                    sessionTabMsg = true;
                                }
                            }
                            if (!sessionTabMsg)
                            {
                                tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                                msg = this.AppendIfUnique(msg, tmpMsg);
                            }
                        }
                        else if (prevHdr == nextHdr)
                        {
                            tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                            msg = this.AppendIfUnique(msg, tmpMsg);
                        }
                        else
                        {
                            int prevIdt = dict[prevHdr].Item1;
                            int nextIdt = dict[nextHdr].Item1;
                            // Adjacent sections are named together in one or-sentence.
                            if ((nextIdt - prevIdt) == 1)
                            {
                                tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} or {1} sections.", dict[prevHdr].Item2, dict[nextHdr].Item2);
                                msg = this.AppendIfUnique(msg, tmpMsg);
                            }
                            else
                            {
                                tmpMsg = Environment.NewLine + "There may be missing data in the ";

                                // For a gap, every section numbered strictly between the two is
                                // listed: prevHdr at 5 and nextHdr at 8 give the labels of 6 and
                                // 7, comma separated.
                                for (int idx = prevIdt + 1; idx < nextIdt; idx++)
                                {
                                    BlockTag tmpTag = dict.FirstOrDefault(x => x.Value.Item1 == idx).Key;
                                    tmpMsg += string.Format("{0}, ", dict[tmpTag].Item2);
                                }

                                tmpMsg = tmpMsg.TrimEnd(',', ' ');
                                tmpMsg += " sections.";
                                msg = this.AppendIfUnique(msg, tmpMsg);
                            }
                        }
                    }
                    else
                    {
                        // A prevHdr missing from dict is only logged; this happens when the
                        // failure comes before the three property blocks are parsed and the
                        // dictionary is still empty.
                        LogFileStd.WriteLog(string.Format("SlmTranslator.cs: AnalyzeBlockHeaderFailure(): Missing BlockTag in TagOrderDictionary: BlockTag = '{0}'", prevHdr));
                    }
                }
                else
                {
                    msg = string.Empty;
                }
            }
            catch (Exception ex)
            {
                msg = ex.ToFullExceptionString();
            }
            LogFileStd.WriteLog("Issue with Block Headers occurred while translating");
            return msg;
        }

        /// <summary>
        /// Appends tmpMsg only if the same text, ignoring case, was never appended by this
        /// translator before.
        /// </summary>
        private string AppendIfUnique(string msg, string tmpMsg)
        {
            if (!blkHdrFailureMsgList.Exists(x => string.Equals(x, tmpMsg, StringComparison.OrdinalIgnoreCase)))
            {
                blkHdrFailureMsgList.Add(tmpMsg);
                msg += tmpMsg;
            }

            return msg;
        }

        /// <summary>
        /// Compares the counts in the data file header with what was parsed (voice, audio,
        /// time-history records, events and intervals) and adds a line for each mismatch, plus one
        /// when a time-history block was flagged bad. It is called only for records that ended with
        /// ParseError.
        /// </summary>
        private string CheckOtherParseErrorConditions(SlmRecord slmRec, DataFileHeader_t dfh, bool badTimeHist)
        {
            string errMsg = string.Empty;
            string cr = Environment.NewLine;
            //check count of data sections
            if ((uint)dfh.numvoice != slmRec.SessionLog.VoiceData.Count)
            {
                errMsg += cr + Resources.GIDS_voiceRecordsMayBeMissing;
            }

            if ((uint)dfh.numaudio != slmRec.SessionLog.AudioData.Count)
            {
                errMsg += cr + Resources.GIDS_audioRecordsMayBeMissing;
            }

            if ((uint)dfh.numtimehist != slmRec.THMngr.NumTHRecords)
            {
                errMsg += cr + Resources.GIDS_timeHistoriesMayBeMissing;
            }

            if ((uint)dfh.numexcd != slmRec.Events.Count)
            {
                errMsg += cr + Resources.GIDS_eventsMayBeMissing;
            }

            if ((uint)dfh.nummsmt != slmRec.Intervals.Count)
            {
                errMsg += cr + Resources.GIDS_measurementsMayBeMissing;
            }

            if (badTimeHist)
            {
                errMsg += cr + Resources.GIDS_corrupTimeHistoryDetected;
            }

            return errMsg;
        }

        /// <summary>
        /// Numbers the block types from 1 in the order they are expected in a record, each with a
        /// section label for messages. Optional types are added only when PurOptions and the user
        /// options mask both have the option and the matching enable is above 0, or, for voice and
        /// audio, when the header counts them. This keeps the numbering consecutive over the tags
        /// actually expected. Without events, System is 1, LnTable 12, OverallProfile 13 and
        /// Session 20. Add throws on a repeated tag, so this runs at most once per ParseRecord.
        /// </summary>
        private void InitializeTagOrderDictionary(Dictionary<BlockTag, Tuple<int, string>> dict, SlmRecord slmRec, DataFileHeader_t dfh)
        {
            PurchasedOption licenseOptions = (PurchasedOption)slmRec.PurOptions;
            PurchasedOption userOptions = (PurchasedOption)slmRec.UserProperties.OptionsMask.data;

            int index = 1;

            bool hasIntervals = licenseOptions.HasFlag(PurchasedOption.Intervals) && userOptions.HasFlag(PurchasedOption.Intervals) && slmRec.MeasProperties.MeasurementHistoryEnable.data > 0;
            // Time history counts when DataLogging or Fst appears in both masks.
            bool hasTimeHistory = (licenseOptions.HasFlag(PurchasedOption.DataLogging) || licenseOptions.HasFlag(PurchasedOption.Fst))
                                    && (userOptions.HasFlag(PurchasedOption.DataLogging) || userOptions.HasFlag(PurchasedOption.Fst))
                                    && slmRec.MeasProperties.TimeHistoryEnable.data > 0;
            bool doseEvents = licenseOptions.HasFlag(PurchasedOption.Events) && userOptions.HasFlag(PurchasedOption.Events) && slmRec.MeasProperties.ExceedanceHistoryEnable.data > 0;
            // Event time history needs events plus its own enable.
            bool doseTimeHist = doseEvents && slmRec.MeasProperties.ExceedanceTimeHistoryEnable.data > 0;

            dict.Add(BlockTag.System, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.Settings, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.Prefer, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.Cal, new Tuple<int, string>(index++, "Calibration"));
            dict.Add(BlockTag.Overall, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.OverallOverload, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.GPS, new Tuple<int, string>(index++, "GPS"));
            dict.Add(BlockTag.NoiseFloors, new Tuple<int, string>(index++, "Noise Floors"));
            dict.Add(BlockTag.CalHist, new Tuple<int, string>(index++, "Calibration History"));
            dict.Add(BlockTag.InternalOnly, new Tuple<int, string>(index++, "Summary"));
            dict.Add(BlockTag.Dose, new Tuple<int, string>(index++, "Dosimetry"));
            dict.Add(BlockTag.LnTable, new Tuple<int, string>(index++, "LN Table"));

            if (doseEvents)
            {
                dict.Add(BlockTag.Excd, new Tuple<int, string>(index++, "Events"));
            }
            dict.Add(BlockTag.OverallProfile, new Tuple<int, string>(index++, "Summary"));

            dict.Add(BlockTag.DailyNoise, new Tuple<int, string>(index++, "Daily Noise"));

            dict.Add(BlockTag.Weather, new Tuple<int, string>(index++, "Weather"));
            dict.Add(BlockTag.CalCheck, new Tuple<int, string>(index++, "Calibration Check"));

            dict.Add(BlockTag.EnvPreampInfo, new Tuple<int, string>(index++, "Preamplifier"));
            dict.Add(BlockTag.EnvPreampData, new Tuple<int, string>(index++, "SummaryPreamplifier"));

            dict.Add(BlockTag.SpectralLn, new Tuple<int, string>(index++, "Spectral LN"));
            dict.Add(BlockTag.Session, new Tuple<int, string>(index++, "Session Log"));
            if (dfh.numvoice > 0)
            {
                dict.Add(BlockTag.Voice, new Tuple<int, string>(index++, "Voice Record"));
            }

            if (hasTimeHistory)
            {
                dict.Add(BlockTag.TimeHist, new Tuple<int, string>(index++, "Time History"));
            }

            if (doseEvents)
            {
                dict.Add(BlockTag.ExcdRecord, new Tuple<int, string>(index++, "Events"));
            }

            if (hasIntervals)
            {
                dict.Add(BlockTag.Interval, new Tuple<int, string>(index++, "Measurement History"));
                // MHSimple is expected only for models whose name contains lxt, in any case.
                if (slmRec.Model.ToLower().Contains("lxt"))
                {
                    dict.Add(BlockTag.MHSimple, new Tuple<int, string>(index++, "Measurement History"));
                }
            }

            if (doseTimeHist)
            {
                dict.Add(BlockTag.ExcdTH, new Tuple<int, string>(index++, "Event Time History"));
            }

            if (dfh.numaudio > 0)
            {
                dict.Add(BlockTag.Audio, new Tuple<int, string>(index++, "Sound Record"));
            }

            if (InstrumentMode.Fft == slmRec.Mode)
            {
                dict.Add(BlockTag.FftOverallSpectraData, new Tuple<int, string>(index++, "FFT Overall Spectra"));
                dict.Add(BlockTag.FftOverallTriggerData, new Tuple<int, string>(index++, "FFT Overall Trigger"));
                dict.Add(BlockTag.FftMHData, new Tuple<int, string>(index++, "FFT Measurement History"));
            }

            // Metadata sections are numbered last.
            dict.Add(BlockTag.GeneralInfo, new Tuple<int, string>(index++, "General Information"));

            dict.Add(BlockTag.EditBands, new Tuple<int, string>(index++, "Edit Bands"));
            dict.Add(BlockTag.Comments, new Tuple<int, string>(index++, "Comments"));
            dict.Add(BlockTag.Rt60Decay, new Tuple<int, string>(index++, "Rt60Decay"));
            dict.Add(BlockTag.ChartInfo, new Tuple<int, string>(index++, "Chart Information"));
            dict.Add(BlockTag.SoundRecords, new Tuple<int, string>(index++, "Sound Records"));
        }

        #region Read
        /// <summary>
        /// The first int at startPos is the header's own size. The method reads that many bytes
        /// from startPos, capped at the struct size, and skips the rest, so the stream ends on the
        /// first block header; if the struct were 512 bytes, a stated size of 600 would read 512
        /// bytes and seek 88 more. A size of 0 or less fails at once, and a failed conversion to
        /// the struct returns false.
        /// </summary>
        private bool ReadDataFileHeader(Stream fs, long startPos, ref DataFileHeader_t dfh)
        {
            bool retVal = false;

            byte[] data = new byte[IntSize];
            fs.Position = startPos;
            fs.Read(data, 0, IntSize);
            var chk1 = BitConverter.ToInt32(data, 0);
            var bufSize = Math.Min(chk1, Marshal.SizeOf(dfh));
            if (bufSize <= 0)
                return false;
            byte[] buf = new byte[bufSize];
            fs.Position = startPos;
            fs.Read(buf, 0, bufSize);
            if (chk1 > bufSize)
                fs.Seek(chk1 - bufSize, SeekOrigin.Current);

            try
            {
                dfh = buf.ByteArrayToStruct<DataFileHeader_t>();
                retVal = true;
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Always consumes bhSize bytes, even when the header fails, which FindNextValidBlockHeader
        /// depends on. A header is valid when its tag fits the lastTag context and the length,
        /// record-count and version checks pass.
        /// </summary>
        private bool ReadBlockHeader(Stream fs, ref BlockHeader_t bh, int bhSize, BlockTag lastTag = BlockTag.System)
        {
            byte[] buf = new byte[bhSize];
            fs.Read(buf, 0, bhSize);
            bh = buf.ByteArrayToStruct<BlockHeader_t>();

            return (ValidTag((BlockTag)bh.tag, lastTag) && ValidLength(fs, bh) && ValidRecords(bh) && ValidVersion(bh.ver));
        }

        /// <summary>
        /// The check depends on the context. After Audio or Voice, only Audio or Voice is accepted;
        /// after ExcdTH, ExcdTH is accepted too; and in the Manifest context, Manifest or
        /// ManifestTokenTag. Otherwise the tag, or the tag minus BlockTagOffset when above
        /// MaxBlockTag, must lie in 0 to 53.
        /// </summary>
        private bool ValidTag(BlockTag tag, BlockTag lastTag)
        {
            BlockTag convertedTag = (int)tag > MaxBlockTag ? tag - BlockTagOffset : tag;

            switch (lastTag)
            {
                case BlockTag.Voice:
                case BlockTag.Audio:
                    return (BlockTag.Audio == tag || BlockTag.Voice == tag);

                case BlockTag.ExcdTH:
                    return (BlockTag.ExcdTH == tag || BlockTag.Audio == tag || BlockTag.Voice == tag);

                case BlockTag.Manifest:
                    return (BlockTag.Manifest == tag || ManifestTokenTag == (int)tag);

                default:
                    return ((int)tag >= 0 && (int)tag < MaxBlockTag) || ((int)convertedTag >= 0 && (int)convertedTag < MaxBlockTag);
            }
        }

        /// <summary>
        /// Called with the stream right after the header, so startOffset is where the block ends: a
        /// header at 1000 with length 500 ends at 1500. It requires this_prev to be non-negative as
        /// an int, the length to be at least one header, and the end to be at least one header from
        /// the stream start. The end must also lie inside the stream unless the raw tag is audio or
        /// voice.
        /// </summary>
        private bool ValidLength(Stream fs, BlockHeader_t bh)
        {
            var bhSize = Marshal.SizeOf(bh);
            long startOffset = fs.Position + bh.length - bhSize;
            int minAudioSize = bhSize;

            return (0 <= (int)bh.this_prev && bhSize <= (int)bh.length && minAudioSize <= startOffset && (startOffset <= fs.Length || AudioBlockTag == bh.tag || VoiceBlockTag == bh.tag));
        }

        /// <summary>
        /// records must be positive and below the block length.
        /// </summary>
        private bool ValidRecords(BlockHeader_t bh) { return (bh.records > 0 && bh.records < bh.length); }

        /// <summary>
        /// The version must be from 1 up to MaxStructVersion - 1.
        /// </summary>
        private bool ValidVersion(uint ver) { return (0 < (int)ver && (int)ver < SlmConstants.MaxStructVersion); }

        #endregion Read

        /// <summary>
        /// Merges any decays from the metadata into the record, then runs the record's RT60
        /// calculation when Rt60SaveAll is nonzero; posIndex is returned unchanged.
        /// </summary>
        public int Rt60CalcData(SlmRecord rec, int posIndex)
        {
            if (rec.MetaRec.Rt60DecayBlock.Decays.Count > 0)
            {
                rec.UpdateDecaysWithMetaData();
            }
            if (rec.Rt60SaveAll != 0)
                rec.Rt60CalcData(rec, posIndex);
            return posIndex;
        }

        /// <summary>
        /// Adds up the marshalled sizes of the listed setting structs in order, with NumMarkers
        /// string and enum entries in the middle; any change to these struct layouts or to
        /// NumMarkers changes the result.
        /// </summary>
        private long GetPercentileOffset()
        {
            long percentOffset = 0
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_String))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Float))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Float))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))

                + (Marshal.SizeOf(new set_String()) * SlmConstants.NumMarkers)
                + (Marshal.SizeOf(new set_Enum()) * SlmConstants.NumMarkers)

                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Float))
                + Marshal.SizeOf(default(set_Float))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_UnsignedInt))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_String))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Enum))
                + Marshal.SizeOf(default(set_Int));

            return percentOffset;
        }

        /// <summary>
        /// Matches by prefix, ignoring case, with the longer prefix tested first: 831C-1 gives
        /// M831C, 831 gives M831, LxT SE gives LxTse and LxT gives LxT; anything else stays
        /// Unknown.
        /// </summary>
        private MeterType GetMeterType(String val)
        {
            var retVal = MeterType.Unknown;

            if (val.StartsWith("831C", StringComparison.OrdinalIgnoreCase))
            {
                retVal = MeterType.M831C;
            }
            else if (val.StartsWith("831", StringComparison.OrdinalIgnoreCase))
            {
                retVal = MeterType.M831;
            }
            else if (val.StartsWith("LxT se", StringComparison.OrdinalIgnoreCase))
            {
                retVal = MeterType.LxTse;
            }
            else if (val.StartsWith("LxT", StringComparison.OrdinalIgnoreCase))
            {
                retVal = MeterType.LxT;
            }
            return retVal;
        }

        #region Add831cSupport

        /// <summary>
        /// Parses a byte array as one audio block by wrapping it in a MemoryStream and calling
        /// ProcessBlockAudio with a default BlockInfo and with audio properties marked as the
        /// first, valid record.
        /// </summary>
        public void InsertAudioIntoSlmRecord(SlmRecord slmRec, byte[] wavFileBytes)
        {
            MemoryStream memStrm = new MemoryStream(wavFileBytes);
            IDataRecordInfo dataRec = new DataRecordInfo(slmRec);
            BlockInfo bi = new BlockInfo();
            AudioBlockInfo audioProps = new AudioBlockInfo();
            audioProps.firstRec = true;
            audioProps.audioRecord = 0;
            audioProps.valid = true;
            this._blockParser.ProcessBlockAudio(memStrm, slmRec, bi, ref audioProps);
        }

        #endregion Add831cSupport

        #endregion Private Methods
    }
}

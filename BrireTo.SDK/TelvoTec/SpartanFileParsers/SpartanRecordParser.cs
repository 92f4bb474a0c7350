/*
 * Reads a binary file laid out as tagged blocks whose offsets and lengths are listed in a
 * manifest, and fills an ISpartanRecord from it. The static constructor scans the executing
 * assembly once for ISpartanRecordParser types and files a factory for each under its section and
 * version attributes, in the shared registry s_parsers. Translate reads the stored meta record,
 * walks the selected manifest sections, and hands each to TranslateSection. TranslateSection seeks
 * to the block, reads its header to find the version, and runs the matching parser. Translate then
 * merges general info, calibration, notes and markers into the meta record and writes it back to
 * the same stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    public partial class SpartanRecordParser : ISpartanRecordParser
    {
        /// <summary>
        /// Registry mapping section to version to a factory that builds a fresh parser on each
        /// call. It is filled only by the static constructor and read by Translate and
        /// TranslateSection.
        /// </summary>
        private static Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>> s_parsers = new Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>>();

        /// <summary>
        /// Byte sizes of the marshalled header and footer structs, set once in the static
        /// constructor. TranslateSection reads the larger of FileHeaderSize and BlockHeaderSize
        /// into one buffer so the same bytes can be viewed as either header.
        /// </summary>
        public static int FileHeaderSize { get; }
        public static int BlockHeaderSize { get; }
        public static int BlockFooterSize { get; }

        static SpartanRecordParser()
        {
            Type interfaceType = typeof (ISpartanRecordParser);
            // Scans only the executing assembly and keeps every type assignable to the interface.
            // Types without a FileVersionAttribute are skipped by the check below.
            List<Type> interfaceImplClasses = Assembly.GetExecutingAssembly().GetTypes().Where(t => interfaceType.IsAssignableFrom(t)).ToList();

            foreach (Type t in interfaceImplClasses)
            {
                IEnumerable<FileVersionAttribute> attributes = t.GetCustomAttributes<FileVersionAttribute>();
                FileSectionAttribute sectionAttribute = t.GetCustomAttribute<FileSectionAttribute>();

                // A type that carries at least one version attribute is expected to carry a
                // FileSectionAttribute too, because its Section is read directly.
                if (attributes != null && attributes.Any())
                {
                    if (!s_parsers.ContainsKey(sectionAttribute.Section))
                    {
                        s_parsers.Add(sectionAttribute.Section, new Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>());
                    }

                    if (s_parsers.TryGetValue(sectionAttribute.Section, out Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>> versions))
                    {
                        var ctor = t.GetConstructor(Type.EmptyTypes);
                        // The constructor lookup happens once per type, but the lambda invokes it
                        // on every call. Every version attribute on the type shares this single
                        // factory.
                        Func<ISpartanRecordParser> constructor = () => (ISpartanRecordParser)ctor?.Invoke(null);

                        foreach (FileVersionAttribute attribute in attributes)
                        {
                            // Dictionary.Add throws on a duplicate key. Two types claiming the
                            // same section and version therefore make the static constructor
                            // throw, and the class cannot then be used.
                            versions.Add(attribute.Version, constructor);
                        }
                    }
                }
            }

            // The get-only properties still hold 0 here, so the sizes are taken once from the
            // marshalled layouts of the three structs.
            if (FileHeaderSize == 0)
            {
                FileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>();
                BlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>();
                BlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>();
            }
        }

        /// <summary>
        /// The base implementation parses nothing. TranslateSection turns a NoResult from a
        /// registered parser into ParseError, so registered types are expected to override this.
        /// </summary>
        public virtual (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest, ISpartanRecord record)
        {
            return (ParseResult.NoResult, ParseError.None);
        }

        public virtual (bool, string) VerifyBlockHeader(BlockHeaderSpartan_t header, ISpartanRecord rec, BlockTagSpartan tag)
        {
            // Swaps the argument order and checks with minimum length 1, version 0 and
            // GreaterOrEqual. The version test therefore only rejects a negative header version.
            return VerifyBlockHeader(rec, header, tag, 1, 0);
        }

        public virtual (bool, string) VerifyBlockHeader(ISpartanRecord rec, BlockHeaderSpartan_t header, BlockTagSpartan tag, int minLen = 1, int ver = 1, VerCompare compare = VerCompare.GreaterOrEqual)
        {
            // The header must carry the start-tag value of the expected block and be at least
            // minLen long.
            bool starttag = (header.starttag == this.GetBlockStartTag(tag));
            bool length = (header.length >= minLen);

            bool version;
            // Chooses how header.ver is compared with ver, and an unknown compare value falls back
            // to GreaterOrEqual. For example, with ver 2 and Greater, a header version of 2 fails
            // but 3 passes.
            switch (compare)
            {
                case VerCompare.GreaterOrEqual:
                    version = (header.ver >= ver);
                    break;
                case VerCompare.Greater:
                    version = (header.ver > ver);
                    break;
                case VerCompare.Same:
                    version = (header.ver == ver);
                    break;
                case VerCompare.LessOrEqual:
                    version = (header.ver <= ver);
                    break;
                case VerCompare.Less:
                    version = (header.ver < ver);
                    break;
                default:
                    version = (header.ver >= ver);
                    break;
            }

            bool result = starttag && length && version;
            string errors = string.Empty;
            // Messages are built only on failure and only when a record is given. With a null rec
            // the caller gets false and an empty string. Each failing check adds its own message,
            // so a header failing all three checks yields three messages.
            if (!result && (rec != null))
            {
                if (!starttag)
                {
                    // Decodes the tag actually found in the header, so the message names both the
                    // expected block and the found one. An unrecognized value shows as Invalid.
                    errors = errors.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_HEADER, tag.GetLocalizedDisplayString(), this.GetBlockTagFromStartTag(header.starttag).GetLocalizedDisplayString()));
                }
                if (!length)
                {
                    errors = errors.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_LENGTH, tag.GetLocalizedDisplayString()));
                }
                if (!version)
                {
                    errors = errors.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_VERSION, ver, header.ver));
                }
            }

            return (result, errors);
        }

        public virtual (bool, string) VerifyBlockFooter(ISpartanRecord rec, BlockFooterSpartan_t footer, BlockTagSpartan tag, uint crc)
        {
            // The caller computes the CRC over the block body and passes it in. It must match the
            // footer exactly, together with the end-tag value of the expected block.
            bool crcMatches = (footer.crc == crc);
            bool tagEndMatches = (footer.endtag == this.GetBlockEndTag(tag));
            bool result = crcMatches && tagEndMatches;
            string errors = string.Empty;

            if (!result && (rec != null))
            {
                if (!crcMatches)
                {
                    errors = errors.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_CRC, crc, footer.crc));
                }
                if (!tagEndMatches)
                {
                    errors = errors.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_FOOTER, tag.GetLocalizedDisplayString(), this.GetBlockTagFromEndTag(footer.endtag).GetLocalizedDisplayString()));
                }
            }

            return (result, errors);
        }

        public virtual int GetBlockStartTag(BlockTagSpartan tag)
        {
            // Values outside the enum return the sentinel -1 instead of an offset value.
            if (!Enum.IsDefined(typeof(BlockTagSpartan), tag))
            {
                return -1;
            }
            // The start tag is the enum value plus a fixed offset, and the end tag is the value
            // minus it. For example, tag value 5 gives a start of 730000005 and an end of
            // -729999995.
            return (int)tag + 730_000_000;
        }

        public virtual int GetBlockEndTag(BlockTagSpartan tag)
        {
            if (!Enum.IsDefined(typeof(BlockTagSpartan), tag))
            {
                return -1;
            }
            return (int)tag - 730_000_000;
        }

        public virtual BlockTagSpartan GetBlockTagFromStartTag(int tag)
        {
            // Reverses GetBlockStartTag, so 730000005 gives 5. The enum check turns any header
            // value that is not a defined tag into Invalid rather than casting an arbitrary
            // integer.
            int bt = tag - 730_000_000;

            if (!Enum.IsDefined(typeof(BlockTagSpartan), bt))
            {
                return BlockTagSpartan.Invalid;
            }

            return (BlockTagSpartan)bt;
        }

        public virtual BlockTagSpartan GetBlockTagFromEndTag(int tag)
        {
            // Reverses GetBlockEndTag, so -729999995 gives 5, and undefined results become
            // Invalid.
            int bt = tag + 730_000_000;

            if (!Enum.IsDefined(typeof(BlockTagSpartan), bt))
            {
                return BlockTagSpartan.Invalid;
            }

            return (BlockTagSpartan)bt;
        }

        public string GetUniqueFileId(ILDRecord record)
        {
            // Builds the id from the record's meter type, serial number, start time and sequence
            // id through the overload below.
            return GetUniqueFileId(record.MeterType, record.SerialNumber, record.StartTimeSeconds, record.SequenceId);
        }

        public string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId)
        {
            // A new AgencyApproval is created on each call and does the actual id construction.
            AgencyApproval agency = new AgencyApproval();
            return agency.GetUniqueFileId(type, serial, timeStamp, sequenceId);
        }

        /// <summary>
        /// Converts a manifest section flag to its block tag. Any value not listed, including a
        /// combination of flags, falls through to the Overall default.
        /// </summary>
        public BlockTagSpartan ManifestTagToBlockTag(SpartanFileBlock manifestTag)
        {
            BlockTagSpartan tag = BlockTagSpartan.Overall;
            switch (manifestTag)
            {
                case SpartanFileBlock.Overall:
                    tag = BlockTagSpartan.Overall;
                    break;
                case SpartanFileBlock.SessionLog:
                    tag = BlockTagSpartan.SessionLog;
                    break;
                case SpartanFileBlock.Note:
                    tag = BlockTagSpartan.Notes;
                    break;
                case SpartanFileBlock.TimeHistory:
                    tag = BlockTagSpartan.TimeHist;
                    break;
                case SpartanFileBlock.SoundRecords:
                    tag = BlockTagSpartan.SoundRecords;
                    break;
                case SpartanFileBlock.MeasHist:
                    tag = BlockTagSpartan.MeasHistData;
                    break;
            }

            return tag;
        }

        /// <summary>
        /// Short block names per section. Overall and any unlisted value give an empty string.
        /// </summary>
        public string ManifestTagToBlockName(SpartanFileBlock manifestTag)
        {
            string name = string.Empty;
            switch (manifestTag)
            {
                case SpartanFileBlock.Overall:
                    name = "";
                    break;
                case SpartanFileBlock.SessionLog:
                    name = "SLOG";
                    break;
                case SpartanFileBlock.Note:
                    name = "NOTE";
                    break;
                case SpartanFileBlock.TimeHistory:
                    name = "TIMEHIST";
                    break;
                case SpartanFileBlock.SoundRecords:
                    name = "SREC";
                    break;
                case SpartanFileBlock.MeasHist:
                    name = "Meas";
                    break;
            }

            return name;
        }

        /// <summary>
        /// The overall result is the highest-ranking ParseResult among the parsed sections, by enum
        /// value, and the error flags of all sections are OR-ed together. Post-processing runs only
        /// if some section got as far as parsing.
        /// </summary>
        public (ParseResult, ParseError) Translate(Stream source, ISpartanRecord record, ManifestBlockSpartan_t manifest, SpartanFileBlock blockSelection)
        {
            int pos = 0;
            ParseResult result = ParseResult.NoResult;
            ParseError parseErrors = ParseError.None;
            bool parsedFileOverall = false;

            if (record is SpartanRecord rec)
            {
                SpartanMetaRecord metaData = new SpartanMetaRecord();
                // The stored meta record is read from the stream first. When none is found, a
                // fresh one is used, so rec.MetaRec is set in both cases.
                SpartanMetaRecord metaRecFromFile = metaData.ReadFromStream(source);
                rec.MetaRec = metaRecFromFile ?? metaData;
                // Each public manifest field tagged with FileSectionAttribute describes one
                // section. Untagged fields are filtered out.
                foreach ((FileSectionAttribute Attribute, FieldInfo field) t in manifest.GetType().GetFields().Select(field => (field.GetCustomAttribute<FileSectionAttribute>(), field)).Where(t => t.Item1 != null))
                {
                    // Only sections whose flag is set in blockSelection are handled.
                    if (blockSelection.HasFlag(t.Attribute.Section))
                    {
                        // A selected section with no registered parser marks the result ParseError
                        // and records an issue. The loop still goes on to the remaining sections.
                        if (s_parsers.TryGetValue(t.Attribute.Section, out Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>> sectionParsers))
                        {
                            object blockManifestObj = t.field.GetValue(manifest);
                            // An entry with zero length means the block is absent, and it is
                            // skipped without affecting the result.
                            if (blockManifestObj is ManifestEntrySpartan_t manifestEntry && manifestEntry.length > 0)
                            {
                                (ParseResult sectionResult, ParseError sectionParseErrors) = TranslateSection(pos + 1, source, rec, t, sectionParsers, ref manifestEntry);
                                // OR-ing keeps error flags from earlier sections when later ones
                                // succeed.
                                parseErrors |= sectionParseErrors;

                                if (sectionResult == ParseResult.Success)
                                {
                                    // Only a successful section moves pos. The next section's
                                    // TranslateSection receives pos + 1 as its start.
                                    pos = manifestEntry.startOffset;
                                }

                                // Relies on the ParseResult values being ordered by severity, so
                                // the worst outcome seen is kept.
                                if (sectionResult > result)
                                {
                                    result = sectionResult;
                                }

                                // The Overall section counts as parsed even when its parser
                                // reported ParseError. This lets post-processing run when other
                                // sections returned less.
                                if (t.Attribute.Section == SpartanFileBlock.Overall && (sectionResult == ParseResult.Success || sectionResult == ParseResult.ParseError))
                                {
                                    parsedFileOverall = true;
                                }
                            }
                        }
                        else
                        {
                            result = ParseResult.ParseError;
                            rec.Issues.Add(Resources.GIDS_COULD_NOT_PARSE_UPDATE_G4);
                        }
                    }
                }

                // NoResult, or any other result without an Overall parse, skips post-processing
                // and leaves the meta record unwritten.
                if (((result == ParseResult.Success) || (result == ParseResult.ParseError)) || parsedFileOverall)
                {
                    rec.SetOverloadInfo();

                    // A stored deviation of exactly 0 is treated as not yet derived. It becomes
                    // the calibration offset minus the pre-cal sensitivity; for example, an offset
                    // of 94.2 and a sensitivity of 94.0 give 0.2.
                    if ((metaRecFromFile != null) && (metaRecFromFile.PostCal != null) && (0 == metaRecFromFile.PostCal.Deviation))
                    {
                        metaRecFromFile.PostCal.Deviation = metaRecFromFile.PostCal.CalibrationOffset - rec.PreCal.sensitivity;
                    }

                    // Captured before the fallback below, so the flag reflects whether the file
                    // itself held a meta record.
                    bool hadMetaRecord = metaRecFromFile != null;
                    rec.SetFileHadMetaRecordProp(hadMetaRecord);

                    // From here on the variable is never null. It is the same object that was
                    // assigned to rec.MetaRec above, so the edits below end up in what is written
                    // back.
                    metaRecFromFile = metaRecFromFile ?? metaData;

                    metaRecFromFile.FileName = rec.FilePath;
                    metaRecFromFile.UniqueFileId = this.GetUniqueFileId(rec);
                    rec.UniqueFileId = metaRecFromFile.UniqueFileId;

                    // Values already in the meta record win, and parsed values only fill blanks.
                    // The same rule applies to the job description, location and note below.
                    if (string.IsNullOrEmpty(metaRecFromFile.GeneralBlock.GeneralInfo.User) && !string.IsNullOrEmpty(rec.User))
                    {
                        metaRecFromFile.GeneralBlock.GeneralInfo.User = rec.User;
                    }

                    if (string.IsNullOrEmpty(metaRecFromFile.GeneralBlock.GeneralInfo.JobDescription) && !string.IsNullOrEmpty(rec.JobDescription))
                    {
                        metaRecFromFile.GeneralBlock.GeneralInfo.JobDescription = rec.JobDescription;
                    }

                    if (string.IsNullOrEmpty(metaRecFromFile.GeneralBlock.GeneralInfo.Location) && !string.IsNullOrEmpty(rec.Location))
                    {
                        metaRecFromFile.GeneralBlock.GeneralInfo.Location = rec.Location;
                    }

                    if (string.IsNullOrEmpty(metaRecFromFile.GeneralBlock.GeneralInfo.Note) && !string.IsNullOrEmpty(rec.GenInfoNote))
                    {
                        metaRecFromFile.GeneralBlock.GeneralInfo.Note = rec.GenInfoNote;
                    }

                    // Get most current cal info
                    if (rec.PostCal.date == 0)
                    {
                        // The first choice is a post-cal in the meta record with a positive date.
                        // Sensitivity is stored as -20·log10(scale); for example, a scale of 0.5
                        // gives about 6.02 and a scale of 1 gives 0.
                        if (metaRecFromFile?.PostCal?.CalibrationDate > 0)
                        {
                            rec.PostCal = new PrePostCalSpartan_v2_t
                            {
                                date = metaRecFromFile.PostCal.CalibrationDate,
                                cal_level = metaRecFromFile.PostCal.CalibrationLevel,
                                sensitivity = -(float)(20 * Math.Log10(metaRecFromFile.PostCal.CalibrationScale)),
                                deviation = metaRecFromFile.PostCal.Deviation
                            };
                        }
                        else
                        {
                            // Otherwise the calibration history is searched. Any exception here is
                            // caught, leaving PostCal as it was, so the history lookup cannot
                            // abort the translation.
                            try
                            {
                                // A null model becomes an empty string, so such a record only
                                // matches history entries whose model is empty.
                                string model = rec.Model ?? string.Empty;
                                CalHistoryAccessor.CalculateDeviations();
                                // Takes the last entry in list order for this serial number and
                                // model that is dated after the overall stop time.
                                Calibration postCal = CalHistoryAccessor.CalHistory.LastOrDefault(d => (d.SerialNumber == rec.SerialNumber) && (d.MeterModel == model) && (d.CalibrationDate > rec.OverallData.stopTime));
                                if (postCal != null)
                                {
                                    rec.PostCal = new PrePostCalSpartan_v2_t
                                    {
                                        date = postCal.CalibrationDate,
                                        cal_level = postCal.CalibrationLevel,
                                        sensitivity = -(float)(20 * Math.Log10(postCal.CalibrationScale)),
                                        deviation = postCal.Deviation
                                    };

                                    // The found calibration is also stored in the meta record, so
                                    // it is written back with the file.
                                    metaRecFromFile.PostCal = postCal;
                                }
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                            }
                        }
                    }

                    // HasFlag requires every bit of All, so notes and markers are rebuilt only
                    // when all sections were selected.
                    if (blockSelection.HasFlag(SpartanFileBlock.All))
                    {
                        ExtractNotesAndMarkers(rec);
                    }

                    // The meta record is written into the same source stream that was just parsed,
                    // so Translate modifies its input.
                    rec.MetaRec.ApplyModifiedSettings(rec);
                    rec.MetaRec.WriteToStream(source);

                    // Once post-processing has run, any outcome other than Success is reported as
                    // ParseError.
                    if (result != ParseResult.Success)
                    {
                        result = ParseResult.ParseError;
                    }
                }
            }

            return (result, parseErrors);
        }

        /// <summary>
        /// Loops until some result is set. Each pass checks the entry's offset, reads the header
        /// bytes there, and picks a parser from whichever header names this section. When neither
        /// header matches, PanicInTheParser decides whether to retry with the entry, which it
        /// receives by ref.
        /// </summary>
        public (ParseResult, ParseError) TranslateSection(int start, Stream source, ISpartanRecord record, (FileSectionAttribute Attribute, FieldInfo field) section, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>> sectionParsers, ref ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError parseErrors = ParseError.None;
            if (record is SpartanRecord rec)
            {
                while (result == ParseResult.NoResult)
                {
                    // An offset outside the stream ends the loop with ParseError.
                    if ((manifestEntry.startOffset >= 0) && (manifestEntry.startOffset < source.Length))
                    {
                        bool sameFile = false;
                        SpartanFileBlockVersion ver = SpartanFileBlockVersion.Unknown;

                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        byte[] buffer = new byte[Math.Max(FileHeaderSize, BlockHeaderSize)];
                        source.Read(buffer, 0, buffer.Length);

                        // The same bytes are viewed both as a file header and as a block header,
                        // because a section may begin the file or sit after it.
                        FileInfoHeaderSpartan_t fileHeader = buffer.ByteArrayToStruct<FileInfoHeaderSpartan_t>();
                        BlockHeaderSpartan_t blockHeader = buffer.ByteArrayToStruct<BlockHeaderSpartan_t>();

                        BlockTagSpartan tag = ManifestTagToBlockTag(section.Attribute.Section);
                        // The file-header tag is tried first. The block header only decides the
                        // version when the file header does not name this section.
                        if ( // check if file registers block as being the start of the file
                            (tag == this.GetBlockTagFromStartTag(fileHeader.tag)))
                        {
                            sameFile = true;
                            ver = (SpartanFileBlockVersion)fileHeader.ver;
                        }
                        else if ( // if versions are mismatched base the parsing on the block's version instead
                            (tag == this.GetBlockTagFromStartTag(blockHeader.starttag)))
                        {
                            sameFile = true;
                            ver = (SpartanFileBlockVersion)blockHeader.ver;
                        }

                        if (sameFile)
                        {
                            // Without an exact version match, the highest registered version at or
                            // below the file's is used. For example, with parsers for 1 and 3, a
                            // file at version 2 gets the parser for 1. If none is at or below, the
                            // default pair's null Value leads to ParseError.
                            if (!sectionParsers.TryGetValue(ver, out Func<ISpartanRecordParser> parseConstructor))
                            {
                                // if no parser found for specific version then fallback to last version
                                parseConstructor = sectionParsers.Where(p => p.Key <= ver).OrderBy(p => p.Key).LastOrDefault().Value;
                            }

                            if (parseConstructor != null)
                            {
                                // Overall always records the file header's version, even when the
                                // block header supplied the matched version.
                                if (section.Attribute.Section == SpartanFileBlock.Overall) rec.OverallDataVer = fileHeader.ver;

                                (ParseResult sectionResult, ParseError sectionParseErrors) = parseConstructor().Parse(source, ver, manifestEntry, rec);
                                result = sectionResult;
                                parseErrors = sectionParseErrors;
                                // A parser returning NoResult is turned into ParseError so the
                                // while loop ends.
                                if (result == ParseResult.NoResult)
                                {
                                    result = ParseResult.ParseError;
                                }
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                rec.Issues.Add(Resources.GIDS_COULD_NOT_PARSE_UPDATE_G4);
                            }
                        }
                        else
                        {
                            // When PanicInTheParser returns false the section fails with
                            // BadFileHeader. When it returns true the loop retries with
                            // manifestEntry as it now stands.
                            if (!PanicInTheParser(start, section.Attribute.Section, source, ref manifestEntry))
                            {
                                result = ParseResult.BadFileHeader;
                            }
                        }
                    }
                    else
                    {
                        result = ParseResult.ParseError;
                    }
                }
            }

            return (result, parseErrors);
        }

        /// <summary>
        /// A stricter check than VerifyBlockHeader: the version must match exactly, the length must
        /// be positive and the CRC must match. Short-circuiting skips the CRC when the header or
        /// footer fails.
        /// </summary>
        public virtual bool ValidateBlock(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, IEnumerable<byte> body, BlockTagSpartan tag, int version)
        {
            return (ValidateHeaderFooter(header, footer, tag, version) && ValidateCrc(footer, body));
        }

        public virtual bool ValidateHeaderFooter(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, BlockTagSpartan tag, int version)
        {
            // Uses the same offset scheme as GetBlockStartTag and GetBlockEndTag, but without the
            // enum check.
            return (header.starttag == (int)tag + 730_000_000)
                && (footer.endtag == ((int)tag - 730_000_000))
                && (header.ver == version)
                && (header.length > 0);
        }

        public virtual bool ValidateCrc(BlockFooterSpartan_t footer, IEnumerable<byte> body)
        {
            // CRC-16 over the body with seed 0, compared with the footer's stored value.
            return (footer.crc == Crc.Crc16(0, body));
        }

        protected int GetIncrement<T>(T block)
        {
            // The bytes one block takes: its marshalled payload plus one header and one footer.
            return (Marshal.SizeOf(block)) + (Marshal.SizeOf<BlockHeaderSpartan_t>()) + (Marshal.SizeOf<BlockFooterSpartan_t>());
        }

        /// <summary>
        /// Runs at most once per meta record. OverrideNotes is set at the end, and later calls skip
        /// all of this.
        /// </summary>
        private void ExtractNotesAndMarkers(SpartanRecord rec)
        {
            if (!rec.MetaRec.OverrideNotes)
            {
                string limitedNote = string.Empty;
                // Starts from the summary note's lines and adds each individual note, trimmed,
                // that is not already present.
                List<string> notesLst = SplitSummaryNote(rec.GenInfoNote, rec.MeterType);
                foreach (string note in rec.Notes)
                {
                    string trimmedNote = note.Trim();
                    if (!notesLst.Contains(trimmedNote))
                    {
                        notesLst.Add(trimmedNote);
                    }
                }

                // Distinct removes duplicates that came from the summary lines themselves.
                notesLst = notesLst.Distinct().ToList();
                foreach (string item in notesLst)
                {
                    // Marker lines and the could-not-parse message are left out of the summary
                    // note. Markers stay in notesLst so they can be turned into markers below.
                    if (!item.Contains(@"] "+GalneRo.X21_MARKER_CHAR) && (item != Resources.GIDS_COULD_NOT_PARSE))
                    {
                        limitedNote = limitedNote.AppendMessage(item);
                    }
                }

                rec.GenInfoNote = limitedNote;
                // Markers are attached only when there is a time history. They must fall between
                // its first and last timestamps, which are taken as the range bounds.
                if (rec.TimeHistory.Count>0)
                {
                    List<(ulong ms, string content)> orderedMarkerList =
                        ExtractMarkersFromNoteItems(rec, notesLst).OrderBy(o => o.ms).ToList();
                    foreach ((ulong ms, string content) item in orderedMarkerList)
                    {
                        int lastThIndex = rec.TimeHistory.Count - 1;
                        if (item.ms >= rec.TimeHistory[0].TimestampMs &&
                            item.ms <= rec.TimeHistory[lastThIndex].TimestampMs)
                        {
                            // Seconds come from integer division of milliseconds, so 5500 ms gives
                            // 5.
                            MarkerInfo mi = new MarkerInfo(item.content, -1, -1, (uint)(item.ms / 1000), item.ms, "Time History");
                            int foundX = -1;

                            // A marker at the same worksheet and millisecond timestamp is merged
                            // by appending its text after a comma unless the text is identical.
                            // Otherwise it is added as new.
                            foundX = rec.MetaRec.MarkersBlock.Markers.FindIndex(0, rec.MetaRec.MarkersBlock.Markers.Count,
                                x => (x.Worksheet == mi.Worksheet) && (x.UnixTimeStampMs == mi.UnixTimeStampMs));
                            if (foundX >= 0)
                            {
                                if (rec.MetaRec.MarkersBlock.Markers[foundX].Content != mi.Content)
                                {
                                    rec.MetaRec.MarkersBlock.Markers[foundX].Content += ", " + mi.Content;
                                }
                            }
                            else
                            {
                                rec.MetaRec.MarkersBlock.Markers.Add(mi);
                            }
                        }

                    }
                    // Fills in the seconds timestamp for any marker that only had milliseconds.
                    foreach (MarkerInfo m in rec.MetaRec.MarkersBlock.Markers)
                    {
                        if (m.UnixTimeStamp == 0)
                        {
                            m.UnixTimeStamp = (uint)(m.UnixTimeStampMs / 1000);
                        }
                    }

                }
                rec.MetaRec.OverrideNotes = true;
            }
        }

        public static List<string> SplitSummaryNote(string summaryNote, MeterType model)
        {
            List<string> list = new List<string>();
            // Carriage returns are dropped, the text is split on line feeds, empty lines are
            // removed and each line is trimmed.
            string limitedNote = summaryNote.Replace("\r", "");
            string[] delimiter = {"\n"};
            string[] lines = limitedNote.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            list = lines.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = list[i].Trim();
            }

            // For these models, each line starting with a bracketed date is added a second time
            // with "^" inserted two characters after the closing bracket. The untrimmed lines are
            // scanned, so a line with leading spaces does not match.
            if (model.Is730())
            {
                //let's treat the date time marker in summary note specially!!!
                string tempStr = string.Empty;
                foreach (string item in lines)
                {
                    //Thu, [4/20/2006 1:05:25 AM] This text was entered at the factory!  Also could be a holiday note!
                    int posStart = item.IndexOf(@"[");
                    int posEnd = item.IndexOf(@"]");
                    if ((posStart == 0) && (posEnd > -1))
                    {
                        // DateTime.TryParse uses the current culture, so which bracketed dates are
                        // accepted depends on the machine's culture settings.
                        bool matchDateAndTime = DateTime.TryParse(item.Substring(1, posEnd - 1), out _);
                        if (matchDateAndTime && (item.Length >= posEnd + 2))
                        {
                            // For "[d] text", posEnd points at "]", and inserting at posEnd + 2
                            // places "^" right after the space, giving "[d] ^text".
                            tempStr = item.Insert(posEnd + 2, @"^");
                            list.Add(tempStr.Trim());
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Adds the error flag only when the step failed and otherwise returns the flags unchanged.
        /// For example, prior flags with success false gain the new flag.
        /// </summary>
        public ParseError SetParseErrors(ParseError parseErrors, ParseError error, bool success)
        {
            if (!success)
            {
                parseErrors |= (error);
            }

            return parseErrors;
        }

        private List<(ulong ms, string content)> ExtractMarkersFromNoteItems(ISpartanRecord rec, List<string> noteItems)
        {
            // Reused across iterations; both slots are reassigned on every pass.
            string[] noteParts = new string[2];
            string[] separator = { "] " };
            List<(ulong ms, string content)> list = new List<(ulong ms, string content)>();
            bool tmsEnabled = (rec is SpartanRecord) && rec.TmsEnabled;

            for (int i = 0; i < noteItems.Count; i++)
            {
                // Splits on "] ". With two or more parts, the first is the date and the second the
                // text, and any further parts are ignored. A single part is treated as text with
                // no date.
                string[] splitNote = noteItems[i].Split(separator, StringSplitOptions.RemoveEmptyEntries);
                if (splitNote.Length == 0)
                {
                    continue;
                }
                if (splitNote.Length >= 2)
                {
                    // Removes the bracket and turns "/" into "-" so the date can match the
                    // yyyy-MM-dd format used in ConvertDateTimeStringToLong.
                    noteParts[0] = splitNote[0].Replace("[", "").Replace("/", "-").Trim();
                    noteParts[1] = splitNote[1].Trim();
                }
                else
                {
                    noteParts[0] = "";
                    noteParts[1] = splitNote[0];
                }
                // Only text starting with the marker character becomes a marker, and that first
                // character is stripped. A marker without a date gets timestamp 0, which only
                // survives the range check if the time history starts at 0.
                if (noteParts[1].StartsWith(GalneRo.X21_MARKER_CHAR))
                {
                    ulong timestampMs = 0L;
                    if (!string.IsNullOrEmpty(noteParts[0]))
                    {
                        timestampMs = this.ConvertDateTimeStringToLong(noteParts[0], tmsEnabled);
                    }
                    list.Add((timestampMs, noteParts[1].Substring(1)));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns Unix milliseconds, or 0 when the text is empty or cannot be parsed.
        /// </summary>
        private ulong ConvertDateTimeStringToLong(string dateTimeStr, bool tmsEnabled)
        {
            ulong unixTimeMilliseconds = 0UL;
            dateTimeStr = dateTimeStr.Replace("[", "").Replace("]", "");
            if (!string.IsNullOrEmpty(dateTimeStr))
            {
                string format = "yyyy-MM-dd H:mm:ss";
                if (tmsEnabled)
                {
                    format = "yyyy-MM-dd H:mm:ss.fff";
                    int seconds = dateTimeStr.LastIndexOf(":");
                    // A string whose last colon is within 3 characters of the end has whole
                    // seconds only; for example, one ending in ":05" gives 3. It gets ".000" so it
                    // fits the millisecond format.
                    if ((dateTimeStr.Length - seconds) <= 3)
                    {
                        dateTimeStr += @".000";
                    }
                }
                else
                {
                    // Without TMS, any fraction from the last "." onward is dropped to fit the
                    // whole-second format.
                    int millisec = dateTimeStr.LastIndexOf(".");
                    if (millisec > 0)
                    {
                        dateTimeStr = dateTimeStr.Substring(0, millisec);
                    }
                }

                dateTimeStr = dateTimeStr.Trim();
                // The exact invariant-culture format is tried first, then a culture-dependent
                // TryParse. An exact parse with DateTimeStyles.None has Kind Unspecified, which
                // ToLocalTime treats as UTC, so such text is read as a UTC time.
                if (DateTime.TryParseExact(dateTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) || DateTime.TryParse(dateTimeStr, out parsed))
                {
                    unixTimeMilliseconds =
                        (ulong) (new DateTimeOffset(parsed.ToLocalTime())).ToUnixTimeMilliseconds();
                }
            }
            return unixTimeMilliseconds;
        }

        /// <summary>
        /// Swaps the Twa3 and Twa5 values for 730 meters with firmware below "1.118". Metric index
        /// n is stored at position n + 1 in X21MetricsList, which is why both writes add one.
        /// </summary>
        protected void SwapTwaOn730DueToThemBeingBackwards(ISpartanRecord record, TimeHistoryEntry_t entry, int indexTwa3, int indexTwa5)
        {
            if (record.MeterType.Is730() && (entry.X21MetricsList.Count > (indexTwa5 + 1)) && (indexTwa5 > 0) && !record.FwVersion.VersionGreaterOrEqualTo("1.118"))
            {
                TimeHistoryEntry_t tempEntry = entry;
                tempEntry.Twa3 = entry.Twa5;
                tempEntry.Twa5 = entry.Twa3;
                entry.X21MetricsList[indexTwa3 + 1] = tempEntry.Twa3;
                entry.X21MetricsList[indexTwa5 + 1] = tempEntry.Twa5;
            }
        }
    }
}

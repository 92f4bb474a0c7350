/*
 * Merges two recordings from disk into one new file, but only if both parse as SpartanRecord,
 * cover time spans that do not overlap, and agree on the measurement settings that
 * CheckMatchingSettings compares. MergeFiles parses both inputs and keeps them, and their
 * translators, in fields. It then runs the in-memory Combine steps that fill the combined record's
 * overall, exceedance, OBA and calibration data. Next it writes a placeholder manifest, appends
 * the overall block and the sections copied from each input while noting every section's offset
 * and length, and finally rewrites the manifest with those entries and a CRC. Wherever order
 * matters, file1 goes first only when it starts strictly earlier. The outcome is returned as a
 * JSON object with a Result flag and a Message.
 */
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec.Utilities
{
	/// <summary>
	/// All helpers work on the fields below rather than on parameters, so they only give meaningful
	/// results after MergeFiles has set those fields for the current merge.
	/// </summary>
	public class SpartanFileMerger
	{
		/// <summary>
		/// Parsed inputs, assigned only after both parse as SpartanRecord. Every Combine helper
		/// reads them for data and for the start time that decides which input is placed first.
		/// </summary>
		private SpartanRecord file1;
		private SpartanRecord file2;
		/// <summary>
		/// Record being built. MergeFiles sets its settings, device info and path, the Combine
		/// helpers fill its data blocks, and WriteCombinedOverallData serializes it.
		/// </summary>
		private SpartanRecord combined;
		/// <summary>
		/// The translators are kept after parsing because their FileManifest gives the start offset
		/// and length of each section in the input files, which the section-copying helpers use to
		/// read raw bytes.
		/// </summary>
		private SpartanTranslator trans1;
		private SpartanTranslator trans2;
		/// <summary>
		/// Returns a JObject whose "Result" is true on success. On failure "Message" says why: a
		/// missing input, an existing output, a parse failure, overlapping spans or mismatched
		/// settings. The output file is created only on the success path.
		/// </summary>
		public JObject MergeFiles(string file1Path, string file2Path, string outFilePath)
		{
			JObject returnVal = new JObject();
			bool fileExists1 = File.Exists(file1Path);
			bool fileExists2 = File.Exists(file2Path);
			bool fileExists3 = File.Exists(outFilePath);
			// Both inputs must exist and the output must not, so an existing file is never
			// replaced.
			if (fileExists1 && fileExists2 && !fileExists3)
            {
				trans1 = new SpartanTranslator();
				trans2 = new SpartanTranslator();
				Tuple<ServiceReply, IDataFileInfo> parseResult1 = trans1.TranslateFileComplete(file1Path, SpartanFileBlock.Overall, 0, 1);
				Tuple<ServiceReply, IDataFileInfo> parseResult2 = trans2.TranslateFileComplete(file2Path, SpartanFileBlock.Overall, 0, 1);
				// The "as" cast yields null when the first record is not a SpartanRecord, which
				// leads to the "Unable to parse input files" result instead of an exception.
				SpartanRecord parsedFile1 = parseResult1.Item2.RecordList[0].Record as SpartanRecord;
				if (parsedFile1 != null)
				{
					SpartanRecord parsedFile2 = parseResult2.Item2.RecordList[0].Record as SpartanRecord;
					if (parsedFile2 != null)
					{
						file1 = parsedFile1;
						file2 = parsedFile2;
						bool matchSettings = CheckMatchingSettings(file1, file2);
						// The spans must be disjoint, with file1 wholly after file2 or wholly
						// before it. Example: file2 runs from 100 to 200 and file1 from 150 to
						// 300; both tests fail, so the files count as overlapping. File1 from 201
						// to 300 passes. Because both tests are strict, equal boundary times count
						// as overlap.
						if ((((file1.OverallData.startTime > file2.OverallData.stopTime) || (file1.OverallData.stopTime < file2.OverallData.startTime)) && (matchSettings)))
						{
							//Files can be merged
							ManifestBlockSpartan_t manifest = new ManifestBlockSpartan_t();
							// The header fields are set before the first write, so the placeholder
							// already carries the tags and version; only the entries and the CRC
							// change before the final rewrite.
							manifest.manifestHeader.name = SpartanConstants.ManifestString;
							manifest.blockHeader.starttag = 730000011;
							manifest.blockFooter.endtag = -729999989;
							manifest.blockHeader.ver = SpartanConstants.ManifestVersion;
							// Five entries are filled: overall, session log, notes, time history and
							// sound records; the measurement history entry stays zero. This length
							// and the CRC range further down cover all entries of the manifest.
							int manifestSize = Marshal.SizeOf(manifest.overallManifestEntry) * SpartanConstants.NumManifestEntries;
							manifest.blockHeader.length = manifestSize;

							combined = new SpartanRecord();
							// Settings and device info come from file1 alone. Of file2's settings,
							// only those compared in CheckMatchingSettings are known to match.
							combined.MeasSettings = file1.MeasSettings;
							combined.SysSettings = file1.SysSettings;
							combined.FilePath = outFilePath;
							combined.DataFileName = Path.GetFileName(outFilePath);
							combined.DeviceInfo = file1.DeviceInfo;

							// These fill combined's data in memory and must run before
							// WriteCombinedOverallData, which serializes whatever combined holds
							// at that time.
							CombineOverallData();
							CombineExceedances();
							CombineOBA();
							CombinePrePostCal();

							// FileMode.Create makes a new file here, since the earlier check
							// refused an existing output path.
							FileStream outFile = new FileStream(outFilePath, FileMode.Create);
							// This first write reserves the manifest's bytes at offset 0 and
							// leaves the stream positioned just after them, so the sections below
							// start there.
							WriteManifest(outFile, manifest);
							// Each entry records the stream position before its section and, after
							// it, the length as the difference. A section whose helper writes
							// nothing gets length zero at the current offset.
							manifest.overallManifestEntry.startOffset = (int)outFile.Position;
							manifest.overallManifestEntry.tag = 0;
							WriteCombinedOverallData(outFile);
							manifest.overallManifestEntry.length = (int)outFile.Position - manifest.overallManifestEntry.startOffset;

							manifest.sessionLogManifestEntry.startOffset = (int)outFile.Position;
							manifest.sessionLogManifestEntry.tag = 1;
							CombineSessionLogData(outFile);
							manifest.sessionLogManifestEntry.length = (int)outFile.Position - manifest.sessionLogManifestEntry.startOffset;

							manifest.notesManifestEntry.startOffset = (int)outFile.Position;
							manifest.notesManifestEntry.tag = 2;
							CombineNotes(outFile);
							manifest.notesManifestEntry.length = (int)outFile.Position - manifest.notesManifestEntry.startOffset;

							manifest.timeHistManifestEntry.startOffset = (int)outFile.Position;
							manifest.timeHistManifestEntry.tag = 3;
							CombineTimeHistoryData(outFile);
							manifest.timeHistManifestEntry.length = (int)outFile.Position - manifest.timeHistManifestEntry.startOffset;

							manifest.soundRecordsManifestEntry.startOffset = (int)outFile.Position;
							manifest.soundRecordsManifestEntry.tag = 4;
							CombineSoundRecords(outFile);
							manifest.soundRecordsManifestEntry.length = (int)outFile.Position - manifest.soundRecordsManifestEntry.startOffset;

							// The manifest is serialized after all entries are set but before the
							// CRC is assigned, so the CRC covers the final offsets and lengths.
							byte[] manifestArray = LDConvert.StructToByteArray(manifest);
							// The CRC starts from 0 and covers manifestSize bytes that begin right
							// after the block header and manifest header, which is the range of
							// the entries.
							manifest.blockFooter.crc = Crc.Crc16(0, manifestArray, Marshal.SizeOf(manifest.blockHeader) + Marshal.SizeOf(manifest.manifestHeader), manifestSize);

							// WriteManifest seeks back to offset 0, so this overwrites the
							// placeholder in place with the same number of bytes and leaves the
							// appended sections untouched.
							WriteManifest(outFile, manifest);

							outFile.Close();
							returnVal["Result"] = true;
							returnVal["Message"] = "Files merged successfully";
						}
						else
                        {
							returnVal["Result"] = false;
							// When the settings match, only the time test can have failed. When
							// they differ, the settings message is returned even if the files also
							// overlap.
							if (matchSettings)
                            {
								returnVal["Message"] = "Files overlap";
                            } else
                            {
								returnVal["Message"] = "No virtual dosimeter settings match";

							}
						}
					}
					else
					{
						returnVal["Result"] = false;
						returnVal["Message"] = "Unable to parse input files";
					}
				}
				else
				{
					returnVal["Result"] = false;
					returnVal["Message"] = "Unable to parse input files";
				}
			}
			else
            {
				// This one message covers three cases: either input missing, or the output already
				// present.
				returnVal["Result"] = false;
				returnVal["Message"] = "Input files do not exist or output file already exists";
			}
			return returnVal;
		}
		private void CombineSoundRecords(FileStream outFile)
        {
			// This runs when either input has sound records. An input without them has length zero
			// and gives an empty buffer, so only the other input's bytes are written.
			if ((trans1.FileManifest.soundRecordsManifestEntry.length > 0) || (trans2.FileManifest.soundRecordsManifestEntry.length > 0))
			{
				int sr1Size = trans1.FileManifest.soundRecordsManifestEntry.length;
				int sr2Size = trans2.FileManifest.soundRecordsManifestEntry.length;
				byte[] sr1 = new byte[sr1Size];
				byte[] sr2 = new byte[sr2Size];

				//Read sound records in from first file
				Stream f1Stream = File.OpenRead(file1.FilePath);
				// The whole section is read from its manifest offset, headers included. Unlike the
				// other sections, no new header is written for the merged file.
				f1Stream.Seek(trans1.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
				f1Stream.Read(sr1, 0, sr1Size);
				f1Stream.Close();

				//Read sound records in from second file
				Stream f2Stream = File.OpenRead(file2.FilePath);
				f2Stream.Seek(trans2.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
				f2Stream.Read(sr2, 0, sr2Size);
				f2Stream.Close();

				//Write records to output file with earlier records first
				if (file1.OverallData.startTime < file2.OverallData.startTime)
                {
					// The two sections are concatenated as they are. File1 goes first only when
					// its start time is strictly earlier; otherwise file2's bytes come first.
					outFile.Write(sr1, 0, sr1Size);
					outFile.Write(sr2, 0, sr2Size);
                } else
                {
					outFile.Write(sr2, 0, sr2Size);
					outFile.Write(sr1, 0, sr1Size);
				}
				outFile.Flush();
			}
		}

		private void CombineNotes(FileStream outFile)
        {
			// The section is written when at least one input has notes, so a merged file gets a
			// notes section even if only one input had one.
			if ((trans1.FileManifest.notesManifestEntry.length > 0) || (trans2.FileManifest.notesManifestEntry.length > 0))
			{
				//Create file header for our merged file
				FileInfoHeaderSpartan_t fileHeader = new FileInfoHeaderSpartan_t();
				fileHeader.name = "NOTE";
				fileHeader.tag = 730000010;
				fileHeader.ver = SpartanConstants.NotesVersion;
				// The new header's size stays 0. The merged notes are the two inputs' blocks laid
				// end to end after it.
				fileHeader.size = 0;

				// Each input's note blocks, all that follows its file header, are copied after the
				// one new file header, so every note stays a block of its own. An input without
				// notes has a manifest length of zero and adds nothing.
				int notesSize1 = Math.Max(0, trans1.FileManifest.notesManifestEntry.length - Marshal.SizeOf(fileHeader));
				int notesSize2 = Math.Max(0, trans2.FileManifest.notesManifestEntry.length - Marshal.SizeOf(fileHeader));
				byte[] notesData1 = new byte[notesSize1];
				byte[] notesData2 = new byte[notesSize2];
				//Read notes in from first file
				Stream f1Stream = File.OpenRead(file1.FilePath);
				// The seek skips the input's own file header, so only its note blocks are read.
				// Example: with a manifest length of 300 and a header of H bytes, 300 − H bytes
				// are copied.
				f1Stream.Seek((trans1.FileManifest.notesManifestEntry.startOffset + Marshal.SizeOf(fileHeader)), SeekOrigin.Begin);
				f1Stream.Read(notesData1, 0, notesSize1);
				f1Stream.Close();

				//Read notes in from second file
				Stream f2Stream = File.OpenRead(file2.FilePath);
				f2Stream.Seek((trans2.FileManifest.notesManifestEntry.startOffset + Marshal.SizeOf(fileHeader)), SeekOrigin.Begin);
				f2Stream.Read(notesData2, 0, notesSize2);
				f2Stream.Close();

				//Write outfile header to output file
				outFile.Write(LDConvert.StructToByteArray(fileHeader), 0, Marshal.SizeOf(fileHeader));
				//Write notes to output file with earlier notes first
				if (file1.OverallData.startTime < file2.OverallData.startTime)
				{
					// File1's notes are written first only when it starts strictly earlier,
					// keeping the notes in time order.
					outFile.Write(notesData1, 0, notesSize1);
					outFile.Write(notesData2, 0, notesSize2);
				}
				else
				{
					outFile.Write(notesData2, 0, notesSize2);
					outFile.Write(notesData1, 0, notesSize1);
				}
				outFile.Flush();
			}
		}

		private void CombineSessionLogData(FileStream outFile)
        {
			// The section is written when either input has a session log. Otherwise nothing is
			// written and the manifest entry keeps length zero.
			if ((trans1.FileManifest.sessionLogManifestEntry.length > 0) || (trans2.FileManifest.sessionLogManifestEntry.length > 0))
			{
				//Create file header for our merged file
				FileInfoHeaderSpartan_t fileHeader = new FileInfoHeaderSpartan_t();
				fileHeader.name = "SLOG";
				fileHeader.tag = 730000009;
				fileHeader.ver = SpartanConstants.SLogVersion;
				fileHeader.size = 0;

				//Create block header for our merged file
				BlockHeaderSpartan_t blockHeader = new BlockHeaderSpartan_t();
				// The block header reuses the same tag as the file header above. Its length is
				// filled in below, before it is written.
				blockHeader.starttag = 730000009;
				blockHeader.ver = SpartanConstants.SLogVersion;
				blockHeader.length = 0;

				//Create block footer for our merged file
				BlockFooterSpartan_t blockEnd = new BlockFooterSpartan_t();
				// The footer's CRC is set only after both bodies have been written, because it is
				// built from their bytes in output order.
				blockEnd.endtag = -729999991;

				// This is the same layout as the notes: headers and footer are removed from each
				// input's section, and the bodies are joined under a new header with a chained
				// CRC. An input without a session log adds nothing.
				int sessionLogSize1 = Math.Max(0, trans1.FileManifest.sessionLogManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockEnd));
				int sessionLogSize2 = Math.Max(0, trans2.FileManifest.sessionLogManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockEnd));
				byte[] slog1 = new byte[sessionLogSize1];
				byte[] slog2 = new byte[sessionLogSize2];
				// The header length is the sum of the two stripped bodies. Example: bodies of 100
				// and 60 bytes give 160. The header is written before the bodies, so its length
				// must be known now.
				blockHeader.length = sessionLogSize1 + sessionLogSize2;
				//Read logs in from first file
				Stream f1Stream = File.OpenRead(file1.FilePath);
				// The read skips the input's file header and block header. The size computed above
				// also leaves out its footer, so only the log body is read.
				f1Stream.Seek((trans1.FileManifest.sessionLogManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader)), SeekOrigin.Begin);
				f1Stream.Read(slog1, 0, sessionLogSize1);
				f1Stream.Close();

				//Read logs in from second file
				Stream f2Stream = File.OpenRead(file2.FilePath);
				f2Stream.Seek((trans2.FileManifest.sessionLogManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader)), SeekOrigin.Begin);
				f2Stream.Read(slog2, 0, sessionLogSize2);
				f2Stream.Close();

				//Write outfile header to output file
				outFile.Write(LDConvert.StructToByteArray(fileHeader), 0, Marshal.SizeOf(fileHeader));
				//Write new block header out
				outFile.Write(LDConvert.StructToByteArray(blockHeader), 0, Marshal.SizeOf(blockHeader));
				// Each Crc16 call takes the previous result as its first argument. Because of
				// this, the CRC calls must follow the same order as the writes in each branch, or
				// the footer would not match the bytes on disk.
				ushort tempCrc = 0;
				//Write log data to output file with earlier log data first
				if (file1.OverallData.startTime < file2.OverallData.startTime)
				{
					outFile.Write(slog1, 0, sessionLogSize1);
					tempCrc = Crc.Crc16(tempCrc, slog1, 0, sessionLogSize1);
					outFile.Write(slog2, 0, sessionLogSize2);
					tempCrc = Crc.Crc16(tempCrc, slog2, 0, sessionLogSize2);
				}
				else
				{
					outFile.Write(slog2, 0, sessionLogSize2);
					tempCrc = Crc.Crc16(tempCrc, slog2, 0, sessionLogSize2);
					outFile.Write(slog1, 0, sessionLogSize1);
					tempCrc = Crc.Crc16(tempCrc, slog1, 0, sessionLogSize1);
				}
				//Set our CRC
				blockEnd.crc = tempCrc;
				//Write block end
				outFile.Write(LDConvert.StructToByteArray(blockEnd), 0, Marshal.SizeOf(blockEnd));
				// The layout is the new file header, the new block header, the earlier body, the
				// later body, and then the footer with the combined CRC.
				outFile.Flush();
			}
		}

		private void CombineTimeHistoryData(FileStream outFile)
        {
			// The section is written when either input has time history. An input without it
			// contributes a zero-length buffer.
			if ((trans1.FileManifest.timeHistManifestEntry.length > 0) || (trans2.FileManifest.timeHistManifestEntry.length > 0))
			{
				//Create file header for our merged file
				FileInfoHeaderSpartan_t fileHeader1 = new FileInfoHeaderSpartan_t();
				fileHeader1.name = "TIMEHIST";
				fileHeader1.tag = 730000007;
				fileHeader1.ver = SpartanConstants.THVersion;
				// As with notes, the new header's size stays 0, and the copied data directly
				// follows it.
				fileHeader1.size = 0;

				// Time history has only a file header to strip. The block data that follows it is
				// copied as is, in start-time order. An input without time history adds nothing.
				int thSize1 = Math.Max(0, trans1.FileManifest.timeHistManifestEntry.length - Marshal.SizeOf(fileHeader1));
				int thSize2 = Math.Max(0, trans2.FileManifest.timeHistManifestEntry.length - Marshal.SizeOf(fileHeader1));
				byte[] th1 = new byte[thSize1];
				byte[] th2 = new byte[thSize2];
				//Read time history in from first file
				Stream f1Stream = File.OpenRead(file1.FilePath);
				// The seek skips only the file header. Everything after it is taken as it is,
				// since no block header or footer is rebuilt for time history.
				f1Stream.Seek((trans1.FileManifest.timeHistManifestEntry.startOffset + Marshal.SizeOf(fileHeader1)), SeekOrigin.Begin);
				f1Stream.Read(th1, 0, thSize1);
				f1Stream.Close();

				//Read time history in from second file
				Stream f2Stream = File.OpenRead(file2.FilePath);
				f2Stream.Seek((trans2.FileManifest.timeHistManifestEntry.startOffset + Marshal.SizeOf(fileHeader1)), SeekOrigin.Begin);
				f2Stream.Read(th2, 0, thSize2);
				f2Stream.Close();

				//Write outfile header to output file
				outFile.Write(LDConvert.StructToByteArray(fileHeader1), 0, Marshal.SizeOf(fileHeader1));
				//Write time history data to output file with earlier data first
				if (file1.OverallData.startTime < file2.OverallData.startTime)
                {
					outFile.Write(th1, 0, thSize1);
					outFile.Write(th2, 0, thSize2);
				} else
                {
					outFile.Write(th2, 0, thSize2);
					outFile.Write(th1, 0, thSize1);
				}
				outFile.Flush();
			}
		}
		private void WriteManifest(FileStream file, ManifestBlockSpartan_t manifest)
        {
			// It always seeks to offset 0. This is why the first call reserves room for the
			// sections and the second call overwrites the same bytes with the finished manifest.
			file.Seek(0, SeekOrigin.Begin);
			byte[] manifestArray = LDConvert.StructToByteArray(manifest);
			file.Write(manifestArray, 0, manifestArray.Length);
			file.Flush();
		}
		private void WriteCombinedOverallData(FileStream file)
		{
			// It builds one overall struct from combined, gives every sub-block a header and a
			// footer, and writes the serialized struct at the stream's current position, just
			// after the manifest.
			OverallDataFileSpartan_t thisOverall = new OverallDataFileSpartan_t();

			thisOverall.fileHeader.tag = 730000004;
			thisOverall.fileHeader.ver = SpartanConstants.OverallFileVersion;
			thisOverall.fileHeader.name = combined.DataFileName;
			// The file header's size counts every byte of the struct after the file header itself.
			thisOverall.fileHeader.size = Marshal.SizeOf(thisOverall) - Marshal.SizeOf(thisOverall.fileHeader);

			//Copy over Device Info
			thisOverall.deviceInfoHeader.starttag = 730000012;
			thisOverall.deviceInfoHeader.ver = SpartanConstants.DeviceInfoVersion;
			thisOverall.deviceInfo = combined.DeviceInfo;
			thisOverall.deviceInfoHeader.length = Marshal.SizeOf(thisOverall.deviceInfo);
			// Each footer CRC is computed from 0 over the serialized bytes of that sub-block's
			// data alone, with its length taken from Marshal.SizeOf of the same data.
			thisOverall.deviceInfoFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(combined.DeviceInfo), 0, Marshal.SizeOf(thisOverall.deviceInfo));
			thisOverall.deviceInfoFooter.endtag = -729999988;

			//Copy Over System Settings
			thisOverall.systemSettingsHeader.starttag = 730000001;
			thisOverall.systemSettingsHeader.ver = SpartanConstants.SystemSettingsVersion;
			// System settings are rebuilt field by field from combined (copied from file1), with
			// AdminFlags set to 0. Any other fields of the struct keep their default values.
			thisOverall.systemSettings = new SysSettingsSpartan_t()
			{
				AutoOffTime = combined.SysSettings.AutoOffTime,
				BLEAuthKey = combined.SysSettings.BLEAuthKey,
				CalLevel = combined.SysSettings.CalLevel,
				DateFormat = combined.SysSettings.DateFormat,
				dBReference = combined.SysSettings.dBReference,
				DecimalChar = combined.SysSettings.DecimalChar,
				Language = combined.SysSettings.Language,
				NoiseLevel = combined.SysSettings.NoiseLevel,
				UserDefinedName = combined.SysSettings.UserDefinedName,
				AdminFlags = 0
			};
			thisOverall.systemSettingsHeader.length = Marshal.SizeOf(thisOverall.systemSettings);
			// This CRC is taken over the rebuilt struct, not over combined.SysSettings, so it
			// matches the bytes that are actually written, including the zeroed AdminFlags.
			thisOverall.systemSettingsFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.systemSettings), 0, Marshal.SizeOf(thisOverall.systemSettings));
			thisOverall.systemSettingsFooter.endtag = -729999999;

			//Copy Over Measurement Settings
			thisOverall.measurementSettingsHeader.starttag = 730000002;
			thisOverall.measurementSettingsHeader.ver = SpartanConstants.MeasSettingsVersion;
			thisOverall.measurementSettings = combined.MeasSettings;
			thisOverall.measurementSettingsHeader.length = Marshal.SizeOf(thisOverall.measurementSettings);
			thisOverall.measurementSettingsFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(combined.MeasSettings), 0, Marshal.SizeOf(thisOverall.measurementSettings));
			thisOverall.measurementSettingsFooter.endtag = -729999998;

			//Copy Over Overall Data
			thisOverall.overallDataHeader.starttag = 730000004;
			thisOverall.overallDataHeader.ver = SpartanConstants.OverallDataVersion;
			thisOverall.overallDataHeader.length = Marshal.SizeOf(thisOverall.overallData);
			thisOverall.overallData = combined.OverallData;
			thisOverall.overallDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.overallData), 0, Marshal.SizeOf(thisOverall.overallData));
			thisOverall.overallDataFooter.endtag = -729999996;

			//Copy Over OBA Data
			thisOverall.obaDataHeader.starttag = 730000006;
			thisOverall.obaDataHeader.ver = SpartanConstants.ObaDataVersion;
			thisOverall.obaData = combined.ObaData;
			thisOverall.obaDataHeader.length = Marshal.SizeOf(thisOverall.obaData);
			thisOverall.obaDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.obaData), 0, Marshal.SizeOf(thisOverall.obaData));
			thisOverall.obaDataFooter.endtag = -729999994;

			//Copy Over Exceedance Data
			thisOverall.excdDataHeader.starttag = 730000015;
			thisOverall.excdDataHeader.ver = SpartanConstants.ExcdDataVersion;
			thisOverall.excdData = combined.ExcdData;
			thisOverall.excdDataHeader.length = Marshal.SizeOf(thisOverall.excdData);
			thisOverall.excdDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.excdData), 0, Marshal.SizeOf(thisOverall.excdData));
			thisOverall.excdDataFooter.endtag = -729999985;

			//Copy Over Pre-Cal Data
			thisOverall.preCalDataHeader.starttag = 730000013;
			thisOverall.preCalDataHeader.ver = SpartanConstants.PrePostCalVersion;
			thisOverall.preCalData = combined.PreCal;
			thisOverall.preCalDataHeader.length = Marshal.SizeOf(thisOverall.preCalData);
			thisOverall.preCalDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.preCalData), 0, Marshal.SizeOf(thisOverall.preCalData));
			thisOverall.preCalDataFooter.endtag = -729999987;

			//Copy Over Post-Cal Data
			thisOverall.postCalDataHeader.starttag = 730000014;
			thisOverall.postCalDataHeader.ver = SpartanConstants.PrePostCalVersion;
			thisOverall.postCalData = combined.PostCal;
			thisOverall.postCalDataHeader.length = Marshal.SizeOf(thisOverall.postCalData);
			thisOverall.postCalDataFooter.crc = Crc.Crc16(0, LDConvert.StructToByteArray(thisOverall.postCalData), 0, Marshal.SizeOf(thisOverall.postCalData));
			thisOverall.postCalDataFooter.endtag = -729999986;

			// The whole struct, headers, data and footers, goes out in a single write.
			byte[] buffer = LDConvert.StructToByteArray(thisOverall);

			file.Write(buffer, 0, buffer.Length);
			file.Flush();
		}
		private void CombineOverallData()
		{
			// Builds fresh arrays sized by NumWeightings and NumVirtDos and fills them from both
			// inputs. Both inputs' arrays must be at least that long.
			OverallDataSpartan_t overallDat = new OverallDataSpartan_t();
			overallDat.detectors = new DetectorTs_t[SpartanConstants.NumWeightings];
			overallDat.twa = new Twa_t[SpartanConstants.NumVirtDos];

			if (file1.OverallData.startTime < file2.OverallData.startTime)
            {
				// The merged span starts at the earlier input's start and ends at the later
				// input's stop, and each battery estimate is taken from the same side as its time.
				// Example: file1 runs from 100 to 200 and file2 from 300 to 400, which gives 100
				// to 400.
				overallDat.startTime = file1.OverallData.startTime;
				overallDat.startBattRunTimeEst = file1.OverallData.startBattRunTimeEst;
				overallDat.stopTime = file2.OverallData.stopTime;
				overallDat.stopBattRunTimeEst = file2.OverallData.stopBattRunTimeEst;
			} else
            {
				overallDat.startTime = file2.OverallData.startTime;
				overallDat.startBattRunTimeEst = file2.OverallData.startBattRunTimeEst;
				overallDat.stopTime = file1.OverallData.stopTime;
				overallDat.stopBattRunTimeEst = file1.OverallData.stopBattRunTimeEst;
			}

			// Counts and the overload duration are simple sums, so the gap between the recordings
			// adds nothing to them.
			overallDat.overallBumpCount = file1.OverallData.overallBumpCount + file2.OverallData.overallBumpCount;
			overallDat.overallMotionCount = file1.OverallData.overallMotionCount + file2.OverallData.overallMotionCount;
			overallDat.overallCount = file1.OverallData.overallCount + file2.OverallData.overallCount;
			// Flags are ORed, so a flag set in either input stays set in the merged data.
			overallDat.overallFlags = file1.OverallData.overallFlags | file2.OverallData.overallFlags;
			overallDat.overloadCount = file1.OverallData.overloadCount + file2.OverallData.overloadCount;
			overallDat.overloadDuration  = file1.OverallData.overloadDuration + file2.OverallData.overloadDuration;

			//Combine detector data
			for (int i = 0; i < SpartanConstants.NumWeightings; i++ )
            {
				// Each weighting's detectors are merged pairwise by index through
				// CombineDetectors.
				CombineDetectors(ref overallDat.detectors[i], file1.OverallData.detectors[i], file2.OverallData.detectors[i]);
			}
			//Combine dosimeter data
			for (int i = 0; i < SpartanConstants.NumVirtDos; i++)
            {
				// The dose is kept as a whole part plus a ulong fraction. The fractions are added
				// first, and the whole parts after them.
				overallDat.twa[i].dosefract = file1.OverallData.twa[i].dosefract + file2.OverallData.twa[i].dosefract;
				overallDat.twa[i].dose = file1.OverallData.twa[i].dose + file2.OverallData.twa[i].dose;
				// This test is true exactly when adding the two fractions overflowed ulong.
				// Unchecked arithmetic wraps the sum, and one is carried into the whole part.
				// Example: fractions of MaxValue and 2 wrap to 1 and add a carry of 1.
				if (ulong.MaxValue-file1.OverallData.twa[i].dosefract < file2.OverallData.twa[i].dosefract)
                {
					overallDat.twa[i].dose++;
                }
				overallDat.twa[i].count = file1.OverallData.twa[i].count + file2.OverallData.twa[i].count;
				// The running sum weights each input's level by its count, so the merged level is
				// a count-weighted mean.
				double runningSum = (double)file1.OverallData.twa[i].level * (double)file1.OverallData.twa[i].count;
				runningSum += (double)file2.OverallData.twa[i].level * (double)file2.OverallData.twa[i].count;
				overallDat.twa[i].time = file1.OverallData.twa[i].time + file2.OverallData.twa[i].time;
				// Example: a level of 85 over count 100 and a level of 90 over count 300 give
				// (8500 + 27000) / 400 = 88.75. When both counts are 0, the division 0.0 / 0
				// yields NaN.
				overallDat.twa[i].level = (float)(runningSum / overallDat.twa[i].count);
				// The final time comes from the merged count multiplied by OverallUpdateTime, not
				// from the inputs' times.
				overallDat.twa[i].time = overallDat.twa[i].count * SpartanConstants.OverallUpdateTime;
			}
			// The result is stored in combined only after all fields are computed.
			// WriteCombinedOverallData reads it from there.
			combined.OverallData = overallDat;
		}
		/// <summary>
		/// Merge in1 and in2 into outDet
		/// </summary>
		private void CombineDetectors(ref DetectorTs_t outDet, DetectorTs_t in1, DetectorTs_t in2)
        {
			//Fast
			if (in1.fast.max >= in2.fast.max)
            {
				// For each of fast, slow, impulse and peak, the larger max and the smaller min are
				// kept, each together with its own time field. Ties go to in1 because of >= and
				// <=. Linear levels are summed, not compared.
				outDet.fast.max = in1.fast.max;
				outDet.fast.tmax = in1.fast.tmax;
			} else
            {
				outDet.fast.max = in2.fast.max;
				outDet.fast.tmax = in2.fast.tmax;
			}
			if (in1.fast.min <= in2.fast.min)
			{
				outDet.fast.min = in1.fast.min;
				outDet.fast.tmin = in1.fast.tmin;
			}
			else
			{
				outDet.fast.min = in2.fast.min;
				outDet.fast.tmin = in2.fast.tmin;
			}

			//Slow
			if (in1.slow.max >= in2.slow.max)
			{
				outDet.slow.max = in1.slow.max;
				outDet.slow.tmax = in1.slow.tmax;
			}
			else
			{
				outDet.slow.max = in2.slow.max;
				outDet.slow.tmax = in2.slow.tmax;
			}
			if (in1.slow.min <= in2.slow.min)
			{
				outDet.slow.min = in1.slow.min;
				outDet.slow.tmin = in1.slow.tmin;
			}
			else
			{
				outDet.slow.min = in2.slow.min;
				outDet.slow.tmin = in2.slow.tmin;
			}

			//Impulse
			if (in1.impulse.max >= in2.impulse.max)
			{
				outDet.impulse.max = in1.impulse.max;
				outDet.impulse.tmax = in1.impulse.tmax;
			}
			else
			{
				outDet.impulse.max = in2.impulse.max;
				outDet.impulse.tmax = in2.impulse.tmax;
			}
			if (in1.impulse.min <= in2.impulse.min)
			{
				outDet.impulse.min = in1.impulse.min;
				outDet.impulse.tmin = in1.impulse.tmin;
			}
			else
			{
				outDet.impulse.min = in2.impulse.min;
				outDet.impulse.tmin = in2.impulse.tmin;
			}

			//Peak
			if (in1.peak.max >= in2.peak.max)
			{
				outDet.peak.max = in1.peak.max;
				outDet.peak.tmax = in1.peak.tmax;
			}
			else
			{
				outDet.peak.max = in2.peak.max;
				outDet.peak.tmax = in2.peak.tmax;
			}
			if (in1.peak.min <= in2.peak.min)
			{
				outDet.peak.min = in1.peak.min;
				outDet.peak.tmin = in1.peak.tmin;
			}
			else
			{
				outDet.peak.min = in2.peak.min;
				outDet.peak.tmin = in2.peak.tmin;
			}
			//Linear
			outDet.linear.level = in1.linear.level + in2.linear.level;
		}
		private void CombinePrePostCal()
        {
			// The pre-calibration comes from the input that starts strictly earlier, and the
			// post-calibration from the other input. This brackets the merged span with the first
			// and last calibrations.
			PrePostCalSpartan_v2_t pre = new PrePostCalSpartan_v2_t();
			PrePostCalSpartan_v2_t post = new PrePostCalSpartan_v2_t();
			if (file1.OverallData.startTime < file2.OverallData.startTime)
            {
				pre = file1.PreCal;
				post = file2.PostCal;
			} else
            {
				pre = file2.PreCal;
				post = file1.PostCal;
			}
			combined.PreCal = pre;
			combined.PostCal = post;
        }
		private void CombineExceedances()
        {
			// A new array of NumExcd default records is always stored. If either input lacks its
			// exceedance array, every record stays zero.
			ExcdDataSpartan_t excd = new ExcdDataSpartan_t();
			excd.excd = new ExceedanceDataRecordSpartan_t[SpartanConstants.NumExcd];
			if ((file1.ExcdData.excd != null) && (file2.ExcdData.excd != null))
            {
				for (int i = 0; i < SpartanConstants.NumExcd; i++)
				{
					// Count and duration are summed index by index, so each index must stand for
					// the same exceedance in both inputs.
					excd.excd[i].count = file1.ExcdData.excd[i].count + file2.ExcdData.excd[i].count;
					excd.excd[i].duration = file1.ExcdData.excd[i].duration + file2.ExcdData.excd[i].duration;
				}
			}
			combined.ExcdData = excd;
        }
		private void CombineOBA()
        {
			// For every OBA bin index up to NumObaAllBins, the bins from both inputs are merged
			// with the same max/min/sum rules as the overall detectors.
			ObaData48Bins_t oba = new ObaData48Bins_t();
			oba.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
			for (int i = 0; i < SpartanConstants.NumObaAllBins; i++)
			{
				CombineDetectors(ref oba.oba[i], file1.ObaData.oba[i], file2.ObaData.oba[i]);
			}
			combined.ObaData = oba;
        }
		private bool CheckMatchingSettings(SpartanRecord file1, SpartanRecord file2)
        {
			// Every group below is checked, with no early return. Any mismatch clears the flag,
			// and nothing sets it back to true.
			bool settingsMatch = true;
			//Check that frequency weightings and time weightings match
			if ((file1.MeasSettings.FrequencyWeighting != file2.MeasSettings.FrequencyWeighting) || (file1.MeasSettings.TimeWeighting != file2.MeasSettings.TimeWeighting) || (file1.MeasSettings.PeakWeighting != file2.MeasSettings.PeakWeighting))
            {
				settingsMatch = false;
            }

			//Check OBA settings match
			if ((file1.MeasSettings.OBAEnable != file2.MeasSettings.OBAEnable) || (file1.MeasSettings.OBAEnable != 0 && file1.MeasSettings.OBAFreqWeight != file2.MeasSettings.OBAFreqWeight))
            {
				// The OBA frequency weighting is compared only when OBA is enabled in both files.
				// Their enable values are already known to be equal at that point.
				settingsMatch = false;
            }
			//Check Time History Settings match
			if ((file1.MeasSettings.TimeHistoryEnable != file2.MeasSettings.TimeHistoryEnable) || (file1.MeasSettings.TimeHistoryEnable == PropOnOff_t.PROP_ON && (file1.MeasSettings.TimeHistoryFlags != file2.MeasSettings.TimeHistoryFlags ||file1.MeasSettings.TimeHistoryPeriod != file2.MeasSettings.TimeHistoryPeriod)))
            {
				// Flags and period are compared only when time history is PROP_ON in both files.
				settingsMatch = false;
            }

			//Check that alarm levels match
			if ((file1.MeasSettings.SPL1 != file2.MeasSettings.SPL1) || (file1.MeasSettings.SPL2 != file2.MeasSettings.SPL2) || (file1.MeasSettings.Peak1 != file2.MeasSettings.Peak1) || (file1.MeasSettings.Peak2 != file2.MeasSettings.Peak2) || (file1.MeasSettings.Peak3 != file2.MeasSettings.Peak3))
            {
				settingsMatch = false;
            }

			//Check that Sound Record settings match
			if((file1.MeasSettings.EventSoundRecEnable != file2.MeasSettings.EventSoundRecEnable) || (file1.MeasSettings.EventSoundRecEnable == PropOnOff_t.PROP_ON && ((file1.MeasSettings.SoundRecEventPeriod != file2.MeasSettings.SoundRecEventPeriod) || (file1.MeasSettings.SoundRecPreEventPeriod != file2.MeasSettings.SoundRecPreEventPeriod) || (file1.MeasSettings.SoundRecMinInterval != file2.MeasSettings.SoundRecMinInterval) || (file1.MeasSettings.SoundRecTrigLvl != file2.MeasSettings.SoundRecTrigLvl) || (file1.MeasSettings.SoundRecTrigSrc != file2.MeasSettings.SoundRecTrigSrc))))
            {
				// The sound record parameters are compared only when event sound recording is
				// PROP_ON in both files.
				settingsMatch = false;
            }

			//Check that dosimter settings match
			for (int i = 0; i<SpartanConstants.NumVirtDos; i++)
            {
				// The defaults are overwritten by the switch on every pass. Each index is mapped
				// to that dosimeter's config, exchange rate, threshold and criterion fields.
				int file1Config = 0, file2Config = 0;
				ExchangeRateId_t file1Rate = ExchangeRateId_t.dose_ex_rate_3dB, file2Rate = ExchangeRateId_t.dose_ex_rate_3dB;
				float file1ThresholdLevel = 0, file2ThresholdLevel = 0, file1CriterionLevel = 0, file2CriterionLevel = 0;
				switch(i)
                {
					case (int)(DoseIdSpartan_t.Cfg1):
						file1Config = file1.MeasSettings.Dos1ConfigSelect;
						file2Config = file2.MeasSettings.Dos1ConfigSelect;
						file1Rate = file1.MeasSettings.Dos1ExchangeRate;
						file2Rate = file2.MeasSettings.Dos1ExchangeRate;
						file1ThresholdLevel = file1.MeasSettings.Dos1ThresholdLevel;
						file2ThresholdLevel = file2.MeasSettings.Dos1ThresholdLevel;
						file1CriterionLevel = file1.MeasSettings.Dos1CriterionLevel;
						file2CriterionLevel = file2.MeasSettings.Dos1CriterionLevel;
						break;
					case (int)(DoseIdSpartan_t.Cfg2):
						file1Config = file1.MeasSettings.Dos2ConfigSelect;
						file2Config = file2.MeasSettings.Dos2ConfigSelect;
						file1Rate = file1.MeasSettings.Dos2ExchangeRate;
						file2Rate = file2.MeasSettings.Dos2ExchangeRate;
						file1ThresholdLevel = file1.MeasSettings.Dos2ThresholdLevel;
						file2ThresholdLevel = file2.MeasSettings.Dos2ThresholdLevel;
						file1CriterionLevel = file1.MeasSettings.Dos2CriterionLevel;
						file2CriterionLevel = file2.MeasSettings.Dos2CriterionLevel;
						break;
					case (int)(DoseIdSpartan_t.Cfg3):
						file1Config = file1.MeasSettings.Dos3ConfigSelect;
						file2Config = file2.MeasSettings.Dos3ConfigSelect;
						file1Rate = file1.MeasSettings.Dos3ExchangeRate;
						file2Rate = file2.MeasSettings.Dos3ExchangeRate;
						file1ThresholdLevel = file1.MeasSettings.Dos3ThresholdLevel;
						file2ThresholdLevel = file2.MeasSettings.Dos3ThresholdLevel;
						file1CriterionLevel = file1.MeasSettings.Dos3CriterionLevel;
						file2CriterionLevel = file2.MeasSettings.Dos3CriterionLevel;
						break;
					case (int)(DoseIdSpartan_t.Cfg4):
					// Any index that is not Cfg1, Cfg2 or Cfg3 falls to default and is compared
					// using the Dos4 fields.
					default:
						file1Config = file1.MeasSettings.Dos4ConfigSelect;
						file2Config = file2.MeasSettings.Dos4ConfigSelect;
						file1Rate = file1.MeasSettings.Dos4ExchangeRate;
						file2Rate = file2.MeasSettings.Dos4ExchangeRate;
						file1ThresholdLevel = file1.MeasSettings.Dos4ThresholdLevel;
						file2ThresholdLevel = file2.MeasSettings.Dos4ThresholdLevel;
						file1CriterionLevel = file1.MeasSettings.Dos4CriterionLevel;
						file2CriterionLevel = file2.MeasSettings.Dos4CriterionLevel;
						break;
				}
				// Threshold and criterion levels are floats compared with !=, so they must be
				// exactly equal to match.
				if((file1Config != file2Config) || (file1Rate != file2Rate) || (file1ThresholdLevel != file2ThresholdLevel) || (file1CriterionLevel != file2CriterionLevel))
                {
					settingsMatch = false;
                }
			}
			// The method returns true only when every group above matched for both files.
			return settingsMatch;
        }
	}
}

/*
 * Reads the overall section of a Spartan record file (layout version 738) from a stream into a
 * SpartanRecord. Parse seeks to the section named by the manifest entry, reads the file info
 * header, and then walks a run of tagged blocks. Each block is sent by its tag to a private
 * parser. Every block parser checks the block header, reads the body into one shared scratch
 * buffer, computes a CRC16 over the body, and checks it against the block footer. Valid data is
 * copied into the record, and problems are added to its Issues list. The running count of valid
 * blocks, together with the accumulated error flags, decides the overall ParseResult.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Numerics;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.ZennoFenStd;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// Tags the parser with the block version and the file section it handles.
	/// </summary>
	[FileVersion(Version = SpartanFileBlockVersion.Overall738)]
	[FileSection(Section = SpartanFileBlock.Overall)]
	public class SpartanOverallParserV738 : SpartanOverallParserBase
	{
		#region Data members to hold overall data file values

		/// <summary>
		/// Snapshot of every block header, body and footer seen during the last Parse, kept even
		/// when a block's CRC check fails. It is reset at the start of each Parse, so one instance
		/// only holds the most recent parse.
		/// </summary>
		OverallDataFileSpartan_t _overallFile;
		/// <summary>
		/// Companion snapshot holding the versioned structs (V1, V2, V3) for the blocks whose
		/// layout differs from the base struct kept in _overallFile. The file header is shared with
		/// _overallFile.
		/// </summary>
		OverallDataFileSpartanV7_t _overallV7;

		#endregion Data members to hold overall data file values

		/// <summary>
		/// Number of valid blocks needed before Parse reports Success or PartialSuccess rather than
		/// an error result.
		/// </summary>
		const int ExpectedSuccesses = 8;

		/// <summary>
		/// Returns (NoResult, None) without touching the stream when record is not a SpartanRecord
		/// or the manifest entry has zero length. Otherwise each block parser receives the running
		/// success count and returns it updated. Failures set one ParseError flag per block kind;
		/// flags are never cleared, so one failed block keeps the result at PartialSuccess at best.
		/// </summary>
		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
			ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			var parseResult = ParseResult.NoResult;

			var overallError = ParseError.None;

			var dataRec = record as SpartanRecord;
			if (dataRec != null && manifestEntry.length > 0)
			{
				// Everything in the section is located relative to the manifest start offset, and
				// the loop stops once it passes start plus length.
				source.Position = manifestEntry.startOffset;
				long endOfOverall = source.Position + manifestEntry.length;
				// One buffer sized to the whole section is reused for every header, body and
				// footer read below. Any block body longer than the section cannot fit in it.
				var overallBytes = new byte[manifestEntry.length];
				int idx = 0;
				var parseSuccesses = 0;

				// Both snapshots are rebuilt from the newly allocated buffer before any bytes are
				// read into it, which clears data left from a previous Parse.
				_overallFile = overallBytes.ByteArrayToStruct<OverallDataFileSpartan_t>(0);
				_overallV7 = overallBytes.ByteArrayToStruct<OverallDataFileSpartanV7_t>(0);
				// The file info header sits before the first block and is read directly from the
				// stream. Its name becomes the record's data file name.
				_overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
				_overallV7.fileHeader = _overallFile.fileHeader;

				dataRec.DataFileName = _overallFile.fileHeader.name;

				// Each pass consumes one block header and then, through the chosen parser or the
				// default branch, the block body and footer. A parser whose header check fails
				// reads nothing further, so the next header is read from just past the rejected
				// one.
				while (source.Position < endOfOverall)
				{
					// Only the first BlockHeaderSize bytes of the scratch buffer are filled here
					// and then decoded as the header.
					source.Read(overallBytes, 0, SpartanRecordParser.BlockHeaderSize);
					var blockHeader = overallBytes.ByteArrayToStruct<BlockHeaderSpartan_t>(0);
					// A declared body longer than the scratch buffer cannot be a real block here.
					// The header bytes are already consumed, so the stream moves one more byte on
					// and the loop tries again from there.
					if (blockHeader.length > overallBytes.Length)
					{
						source.Seek(1, SeekOrigin.Current);
						continue;
					}
					// Every case below follows the same pattern: call the matching parser with the
					// running count, take back the new count, and set that block's error flag when
					// the parser reports failure. A tag that appears twice is parsed twice and
					// counted twice.
					switch(GetBlockTagFromStartTag(blockHeader.starttag))
					{
						case BlockTagSpartan.DeviceInfo:
							{ (idx, var success) = ParseDeviceInfo(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.DeviceInfo;
								}
								break;
							}
						case BlockTagSpartan.SystemSettings:
							{ (idx, var success) = ParseSysSettings(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.SystemSettings;
								}
								break;
							}
						case BlockTagSpartan.MeasSettings:
							{ (idx, var success) = ParseMeasSettings(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.MeasSettings;
								}
								break;
							}
						case BlockTagSpartan.CustomReportSettings:
							{ (idx, var success) = ParseCustomReportSettings(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.CustomReportSettings;
								}
								break;
							}
						case BlockTagSpartan.Overall:
							{ (idx, var success) = ParseOverallData(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.Overall;
								}
								break;
							}
						case BlockTagSpartan.OBA:
							{ (idx, var success) = ParseOba(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.OBA;
								}
								break;
							}
						case BlockTagSpartan.Excd:
							{ (idx, var success) = ParseExcd(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.Excd;
								}
								break;
							}
						case BlockTagSpartan.LnConfig:
							{ (idx, var success) = ParseLnConfigData(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.LnConfig;
								}
								break;
							}
						case BlockTagSpartan.Ln:
							{ (idx, var success) = ParseLnData(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.Ln;
								}
								break;
							}
						case BlockTagSpartan.Daily:
							{ (idx, var success) = ParseDaily(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.Daily;
								}
								break;
							}
						case BlockTagSpartan.ProfileData:
							{ (idx, var success) = ParseProfile(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.ProfileData;
								}
								break;
							}
						case BlockTagSpartan.PreCal:
							{ (idx, var success) = ParsePreCal(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.PreCal;
								}
								break;
							}
						case BlockTagSpartan.PostCal:
							{ (idx, var success) = ParsePostCal(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.PostCal;
								}
								break;
							}
						case BlockTagSpartan.RangeData:
							{ (idx, var success) = ParseRange(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.RangeData;
								}
								break;
							}
						case BlockTagSpartan.DeviceDesc:
							{ (idx, var success) = ParseDeviceDesc(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.DeviceDesc;
								}
								break;
							}
						case BlockTagSpartan.AgencyApproval:
							{ (idx, var success) = ParseAgencyApproval(source, dataRec, overallBytes, idx, blockHeader);
								parseSuccesses = idx;
								if (!success)
								{
									overallError |= ParseError.AgencyApproval;
								}
								break;
							}
						// Unknown tags are skipped without parsing. If the length looks plausible,
						// the body and one footer are skipped together; otherwise the stream
						// advances a single byte to search for the next header.
						default:
							{
								if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
								{
									// The footer size is taken from the snapshot's
									// deviceInfoFooter field, which has the block footer struct
									// type used by every block. For example, a 20-byte body skips
									// 20 bytes plus the footer size.
									source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
								}
								else
								{
									source.Seek(1, SeekOrigin.Current);
								}
								break;
							}
					}
				}

				// Runs after all blocks have been read because it needs both the meter type and
				// the preamp type from the overall data block.
				dataRec.PreampName = SlmLegacy.GetPreampName(dataRec.MeterType, dataRec.OverallData.preampType, false);
				if (dataRec.MeterType.IsSoundExpertX21())
				{
					// The approval flag comes from the first options bank, which is filled by
					// ParseDeviceInfo. With no options recorded, the meter counts as not approved.
					var isApproved = record.Options.Count > 0 && ((SpartanOption)record.Options[0]).HasFlag(SpartanOption.Approval);
                    dataRec.AgencyInfo = new AgencyApprovalInfo(dataRec, isApproved);
				}

				// Thresholds on the count of valid blocks. For example, 9 blocks with one CRC
				// failure give 8 successes and a set flag, which is PartialSuccess. Counts of 4 to
				// 7 give ParseError, and 0 to 3 give CriticalError.
				if (parseSuccesses >= ExpectedSuccesses)
				{
					parseResult = overallError == ParseError.None ? ParseResult.Success : ParseResult.PartialSuccess;
				}
				else if (parseSuccesses > 3)
				{
					parseResult = ParseResult.ParseError;
				}
				else
				{
					parseResult = ParseResult.CriticalError;
				}
			}

			// The error flags are returned beside the result so that callers can see which block
			// kinds failed.
			return (parseResult, overallError);
		}

		/// <summary>
		/// Reads a plain-text device descriptor block. Unlike the other blocks, it is checked with
		/// 0 as the fourth argument of VerifyBlockHeader.
		/// </summary>
		private (int, bool) ParseDeviceDesc(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(
				dataRec,
				blockHeader,
				BlockTagSpartan.DeviceDesc,
				0,
				SpartanConstants.DeviceDescVersion,
				VerCompare.GreaterOrEqual);
			if (valid)
			{
				// Read the (1 byte per char) Device Descriptor and make a string
				source.Read(overallBytes, 0, blockHeader.length);
				// Decodes the body as UTF-8, one byte per character as the layout stores it, using
				// exactly the declared length.
				var deviceDesc = Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);
				// The CRC must be computed now, because the footer read below overwrites the start
				// of the same scratch buffer.
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var blockFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceDesc, calcOvCrc);
				if (valid)
				{
					// The descriptor is only stored when the footer and CRC match; on failure the
					// record keeps its previous value.
					dataRec.DeviceDesc = deviceDesc;

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.deviceDescHeader = blockHeader;
				_overallFile.deviceDescFooter = blockFooter;
			}
			else
			{
				// A rejected header leaves the stream just after the header, with the body and
				// footer unread.
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);

		}

		/// <summary>
		/// Reads the range block, which is a series of entries, each a pair of ushorts followed by
		/// a payload whose size depends on the control word. The raw bytes are kept on the record,
		/// and the known entries are unpacked into noise-floor and range-limit fields.
		/// </summary>
		private (int, bool) ParseRange(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RangeData, 1,
				SpartanConstants.RangeDataVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				// Fill a temporary buffer with the proper amount of data to be read in, to ensure we don't read too much
				var rangeBuffer = new byte[blockHeader.length];
				// Unpacking never goes past RangeDataSize floats, even when the block declares a
				// longer body.
				var numBytesToRead = Math.Min(SpartanConstants.RangeDataSize * sizeof(float), rangeBuffer.Length);
				source.Read(overallBytes, 0, blockHeader.length);
				// A separate copy is needed because the scratch buffer is overwritten by the
				// footer read and by later blocks, while the record keeps this array.
				Buffer.BlockCopy(overallBytes, 0, rangeBuffer, 0, rangeBuffer.Length);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var rangeFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, rangeFooter, BlockTagSpartan.RangeData, calcOvCrc);
				if (valid)
				{
					// The raw bytes are stored before unpacking, and only when the CRC matches.
					dataRec.RangeData = rangeBuffer;

					// Unpack the range buffer
					var idx = 0;
					// Each entry needs at least its 4-byte ushort pair. For example, with 12
					// bytes, a control word of 1 at offset 0 reads a float at 4, leaving idx at 8.
					// The check 8 + 4 <= 12 then allows one more pair, after which the loop ends
					// at idx 12.
					while (idx + 2 * sizeof(ushort) <= numBytesToRead)
					{
						var sourceSize = BitConverter.ToUInt16(rangeBuffer, idx);
						idx += 2;
						// The control word selects how many floats follow the pair.
						var controlWord = BitConverter.ToUInt16(rangeBuffer, idx);
						idx += 2;
						// A control word not listed below reads no payload, so the loop goes
						// straight on to the next 4-byte pair.
						switch (controlWord)
						{
							case 1:
								{
									// Every case checks that its whole payload fits first. If it
									// does not, idx is set to the limit, which ends the while loop
									// without partial reads.
									if (idx + sizeof(float) > numBytesToRead)
									{
										idx = numBytesToRead;
										break;
									}
									dataRec.NFOverload = BitConverter.ToSingle(rangeBuffer, idx);
									idx += 4;
									break;
								}
							case 2:
								{
									// Payload is one float per weighting.
									if (idx + SpartanConstants.NumWeightings * sizeof(float) > numBytesToRead)
									{
										idx = numBytesToRead;
										break;
									}
									dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
									for (var i = 0; i < SpartanConstants.NumWeightings; ++i)
									{
										dataRec.NFUnderNoiseFloor[i] = BitConverter.ToSingle(rangeBuffer, idx);
										idx += 4;
									}
									break;
								}
							case 3:
								{
									// Payload is two runs of NumWeightings floats: the RMS limits
									// first, then the peak limits.
									if (idx + 2 * SpartanConstants.NumWeightings * sizeof(float) > numBytesToRead)
									{
										idx = numBytesToRead;
										break;
									}
									dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
									for (var i = 0; i < SpartanConstants.NumWeightings; ++i)
									{
										dataRec.NFUnderRangeLimitsRms[i] = BitConverter.ToSingle(rangeBuffer, idx);
										idx += 4;
									}
									dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
									for (var i = 0; i < SpartanConstants.NumWeightings; ++i)
									{
										dataRec.NFUnderRangeLimitsPeak[i] = BitConverter.ToSingle(rangeBuffer, idx);
										idx += 4;
									}
									break;
								}
							case 4:
								{
									// Payload is the octave bins followed by the third-octave
									// bins, one float each.
									if (idx + (SpartanConstants.Num821OctaveBins + SpartanConstants.Num821ThirdBins) * sizeof(float) > numBytesToRead)
									{
										idx = numBytesToRead;
										break;
									}
									dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
									dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
									dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
									dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
									for (var i = 0; i < SpartanConstants.Num821OctaveBins; ++i)
									{
										var dVal = BitConverter.ToSingle(rangeBuffer, idx);
										// The same stored value is used twice: the noise floor is
										// the value minus the offset, and the under-range limit is
										// the raw value.
										dataRec.NoiseFloorOctave[i] = dVal - 6.94f; // NF Offset is applied here
										dataRec.UnderRangeLimitsOctave[i] = dVal;
										idx += 4;
									}
									for (var i = 0; i < SpartanConstants.Num821ThirdBins; ++i)
									{
										var dVal = BitConverter.ToSingle(rangeBuffer, idx);
										dataRec.NoiseFloorThirdOctave[i] = dVal - 6.94f; // NF Offset is applied here
										dataRec.UnderRangeLimitsThirdOctave[i] = dVal;
										idx += 4;
									}
									break;
								}
						}
					}

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Reinterprets the raw bytes as floats for the snapshot, dropping any trailing
				// partial float. For example, a 10-byte body gives 2 floats covering 8 bytes. This
				// runs whether or not the CRC matched.
				var rangeData = new float[rangeBuffer.Length / 4];
				Buffer.BlockCopy(rangeBuffer, 0, rangeData, 0, rangeData.Length * sizeof(float));
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.rangeDataHeader = blockHeader;
				_overallFile.rangeData = rangeData;
				_overallFile.rangeDataFooter = rangeFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the post-calibration block. It depends on ParsePreCal having run earlier in the
		/// same Parse, because the deviation is checked against the pre-calibration sensitivity
		/// held in the _overallFile snapshot.
		/// </summary>
		private (int, bool) ParsePostCal(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PostCal, 1,
				SpartanConstants.PrePostCalVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var postCal = new PrePostCalSpartan_v2_t();
				var postCalSize = Marshal.SizeOf(postCal);
				// The struct is decoded from the body before the footer read overwrites the
				// buffer.
				source.Read(overallBytes, 0, blockHeader.length);
				postCal = overallBytes.ByteArrayToStruct<PrePostCalSpartan_v2_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var calFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, calFooter, BlockTagSpartan.PostCal, calcOvCrc);
				if (valid)
				{
					// If the stored deviation disagrees with the difference between post and pre
					// sensitivities by more than the tolerance, the difference replaces it. For
					// example, with post -26.1 and pre -26.0, a stored 0.0 becomes -0.1 whenever
					// the tolerance is below 0.1.
					if (Math.Abs(postCal.deviation - (postCal.sensitivity - _overallFile.preCalData.sensitivity)) > GalneRo.FloatFudgeFactor)
					{
						postCal.deviation = postCal.sensitivity - _overallFile.preCalData.sensitivity;
					}
					dataRec.PostCal = postCal;

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}

				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.postCalDataHeader = blockHeader;
				// The snapshot keeps the deviation-corrected struct when the CRC matched, and the
				// uncorrected one otherwise.
				_overallFile.postCalData = postCal;
				_overallV7.postCalData = postCal;
				_overallFile.postCalDataFooter = calFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);

		}

		/// <summary>
		/// Reads the pre-calibration block. Its snapshot copy is what ParsePostCal later compares
		/// against.
		/// </summary>
		private (int, bool) ParsePreCal(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PreCal, 1,
				SpartanConstants.PrePostCalVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var preCal = new PrePostCalSpartan_v2_t();
				var preCalSize = Marshal.SizeOf(preCal);
				source.Read(overallBytes, 0, blockHeader.length);
				preCal = overallBytes.ByteArrayToStruct<PrePostCalSpartan_v2_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var calFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, calFooter, BlockTagSpartan.PreCal, calcOvCrc);
				if (valid)
				{
					dataRec.PreCal = preCal;

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.preCalDataHeader = blockHeader;
				// The snapshot is written even when the CRC fails, so a later PostCal block still
				// compares against these values.
				_overallFile.preCalData = preCal;
				_overallV7.preCalData = preCal;
				_overallFile.preCalDataFooter = calFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);

		}

		/// <summary>
		/// Reads a block of float samples into an array of ProfileGraphPoints entries.
		/// </summary>
		private (int, bool) ParseProfile(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.ProfileData, 1,
				SpartanConstants.ProfileDataVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				// The array has a fixed size. Points the block does not supply keep their default
				// value of zero.
				var profile = new float[SpartanConstants.ProfileGraphPoints];
				source.Read(overallBytes, 0, blockHeader.length);
				// Only whole floats are counted. For example, a 40-byte body gives 10 values, and
				// extra points beyond ProfileGraphPoints are ignored.
				var valsRead = blockHeader.length / sizeof(float);
				for (var pIdx = 0; pIdx < SpartanConstants.ProfileGraphPoints && pIdx < valsRead; ++pIdx)
				{
					profile[pIdx] = BitConverter.ToSingle(overallBytes, pIdx * sizeof(float));
				}
				// The CRC still covers the full declared body, including any bytes past the copied
				// points.
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var profileFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, profileFooter, BlockTagSpartan.ProfileData, calcOvCrc);
				if (valid)
				{
					dataRec.ProfileData = profile;

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.profileDataHeader = blockHeader;
				_overallFile.profileData = profile;
				_overallFile.profileDataFooter = profileFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the daily noise block and, when its CRC matches, copies its fields onto the
		/// record.
		/// </summary>
		private (int, bool) ParseDaily(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Daily, 1,
				SpartanConstants.DailyDataVersion, VerCompare.GreaterOrEqual);
			if (valid)
			{
				var dailyData = new DailyNoise_t();
				var dailyDataSize = Marshal.SizeOf(dailyData);
				source.Read(overallBytes, 0, blockHeader.length);
				dailyData = overallBytes.ByteArrayToStruct<DailyNoise_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var dailyFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, dailyFooter, BlockTagSpartan.Daily, calcOvCrc);
				if (valid)
				{
					// The record takes matching properties from the decoded struct. Nothing is
					// copied when the CRC check fails.
					dataRec.AssignPropertiesFromStruct(dailyData);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.dailyDataHeader = blockHeader;
				_overallFile.dailyData = dailyData;
				_overallFile.dailyDataFooter = dailyFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the Ln statistics configuration block and copies its fields onto the record when
		/// the CRC matches.
		/// </summary>
		private (int, bool) ParseLnConfigData(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.LnConfig, 1,
				SpartanConstants.LnConfigVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var lnConfig = new LnStatConfig_t();
				var lnConfigSize = Marshal.SizeOf(lnConfig);
				source.Read(overallBytes, 0, blockHeader.length);
				lnConfig = overallBytes.ByteArrayToStruct<LnStatConfig_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var lnConfigFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, lnConfigFooter, BlockTagSpartan.LnConfig, calcOvCrc);
				if (valid)
				{
					dataRec.AssignPropertiesFromStruct(lnConfig);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.lnConfigHeader = blockHeader;
				_overallFile.lnConfig = lnConfig;
				_overallFile.lnConfigFooter = lnConfigFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the Ln data block, following the same header, body, CRC and footer sequence as the
		/// other struct blocks.
		/// </summary>
		private (int, bool) ParseLnData(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Ln, 1,
				SpartanConstants.LnDataVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var lnData = new LnDataSpartan_t();
				var lnDataSize = Marshal.SizeOf(lnData);
				source.Read(overallBytes, 0, blockHeader.length);
				lnData = overallBytes.ByteArrayToStruct<LnDataSpartan_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var lnFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, lnFooter, BlockTagSpartan.Ln, calcOvCrc);
				if (valid)
				{
					dataRec.AssignPropertiesFromStruct(lnData);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.lnDataHeader = blockHeader;
				_overallFile.lnData = lnData;
				_overallFile.lnDataFooter = lnFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the exceedance block. The same struct is stored in both snapshots because its
		/// layout is shared by the two versions.
		/// </summary>
		private (int, bool) ParseExcd(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Excd, 1,
				SpartanConstants.ExcdDataVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var excdData = new ExcdDataSpartan_t();
				var excdDataSize = Marshal.SizeOf(excdData);
				source.Read(overallBytes, 0, blockHeader.length);
				excdData = overallBytes.ByteArrayToStruct<ExcdDataSpartan_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var excdFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, excdFooter, BlockTagSpartan.Excd, calcOvCrc);
				if (valid)
				{
					dataRec.AssignPropertiesFromStruct(excdData);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.excdDataHeader = blockHeader;
				_overallFile.excdData = excdData;
				// The V7 snapshot holds the same exceedance struct as the base snapshot.
				_overallV7.excdData = excdData;
				_overallFile.excdDataFooter = excdFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the octave band block and widens it into the larger bin struct the record and
		/// snapshot use.
		/// </summary>
		private (int, bool) ParseOba(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.OBA, 1,
				SpartanConstants.ObaDataVersion1, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var obaData = new ObaDataSpartan_t();
				var obaDataSize = Marshal.SizeOf(obaData);
				source.Read(overallBytes, 0, blockHeader.length);
				obaData = overallBytes.ByteArrayToStruct<ObaDataSpartan_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var obaFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, obaFooter, BlockTagSpartan.OBA, calcOvCrc);
				// Only the success count depends on the CRC here. The widened data below is
				// assigned to the record in both cases.
				if (valid)
				{
					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Only the first NumOba entries are copied. The remaining slots up to
				// NumObaAllBins keep their default values.
				var obaData48 = new ObaData48Bins_t();
				obaData48.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
				for (var i = 0; i < SpartanConstants.NumOba; ++i)
				{
					obaData48.oba[i] = obaData.oba[i];
				}
				// The record gets the widened struct even when the footer check failed.
				dataRec.ObaData = obaData48;
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.obaDataHeader = blockHeader;
				_overallFile.obaData = obaData48;
				_overallV7.obaData = obaData;
				_overallFile.obaDataFooter = obaFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the overall measurement data as the V1 struct. The record and base snapshot get
		/// the struct cast to the base layout, and the V7 snapshot keeps the full V1 struct.
		/// </summary>
		private (int, bool) ParseOverallData(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Overall, 1,
				SpartanConstants.OverallDataVersionV1, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var overallData = new OverallDataSpartanv1_t();
				var overallDataSize = Marshal.SizeOf(overallData);
				source.Read(overallBytes, 0, blockHeader.length);
				overallData = overallBytes.ByteArrayToStruct<OverallDataSpartanv1_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var overallFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, overallFooter, BlockTagSpartan.Overall, calcOvCrc);
				if (valid)
				{
					// The cast to the base struct is what the record takes its properties from.
					// Fields found only in V1 reach only _overallV7.
					dataRec.AssignPropertiesFromStruct((OverallDataSpartan_t)overallData);
            
					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.overallDataHeader = blockHeader;
				_overallFile.overallData = (OverallDataSpartan_t)overallData;
				_overallV7.overallData = overallData;
				_overallFile.overallDataFooter = overallFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the custom report settings and, when Ln statistics are enabled on the record, sets
		/// the Ln percentiles from them.
		/// </summary>
		private (int, bool) ParseCustomReportSettings(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.CustomReportSettings,
				1, SpartanConstants.CustomReportSettingsVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var reportSettings = new CustomReportSettingsSpartan_t();

				var crSize = Marshal.SizeOf(reportSettings);

				source.Read(overallBytes, 0, blockHeader.length);
				reportSettings = overallBytes.ByteArrayToStruct<CustomReportSettingsSpartan_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
            
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var reportFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, reportFooter, BlockTagSpartan.CustomReportSettings, calcOvCrc);
				if (valid)
				{
					dataRec.CustomReportSettings = reportSettings;

					// The percentile setup runs only after the new settings are stored, and only
					// when the record reports Ln as enabled.
					if (dataRec.IsLnEnabled())
					{
						dataRec.SetLnPercentiles();
					}

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.customReportSettingsHeader = blockHeader;
				_overallFile.customReportSettings = reportSettings;
				_overallFile.customReportSettingsFooter = reportFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads measurement settings in the V2 layout. The record and the base snapshot use the
		/// base struct cast from it.
		/// </summary>
		private (int, bool) ParseMeasSettings(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1,
				SpartanConstants.MeasSettingsVersion2, VerCompare.GreaterOrEqual);
			if (valid)
			{
				var measSettings = new MeasSettingsSpartan_t();
				var measSettingsV2 = new MeasSettingsSpartanV2_t();
				var measSettingsSize = Marshal.SizeOf(measSettingsV2);
				source.Read(overallBytes, 0, blockHeader.length);
				measSettingsV2 = overallBytes.ByteArrayToStruct<MeasSettingsSpartanV2_t>(0);
				// The cast is made before the footer read, while the decoded V2 struct is still
				// intact.
				measSettings = (MeasSettingsSpartan_t)measSettingsV2;
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var measSettingsFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, measSettingsFooter, BlockTagSpartan.MeasSettings, calcOvCrc);
				if (valid)
				{
					dataRec.MeasSettings = measSettings;
					CopyOptionsToMeasProps(dataRec);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}

				// Adjust any known bad settings data
				AdjustOddballSettings(dataRec);
				// These corrections and the property copy run even when the CRC check failed. In
				// that case they work on whatever MeasSettings the record already held, because
				// the new settings were only stored on success.
				ApplyCorrectOshaStandards(dataRec);
				dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.measurementSettingsHeader = blockHeader;
				_overallFile.measurementSettings = measSettings;
				// The V7 snapshot keeps the full V2 struct, and the base snapshot keeps the cast
				// form.
				_overallV7.measurementSettings = measSettingsV2;
				_overallFile.measurementSettingsFooter = measSettingsFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads system settings in the V3 layout and applies the base-struct form to the record.
		/// </summary>
		private (int, bool) ParseSysSettings(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.SystemSettings, 1,
				SpartanConstants.SystemSettingsVersion3, VerCompare.GreaterOrEqual);
			if (valid)
			{
				var sysSettings = new SysSettingsSpartanV3_t();
				var sysSettingsSize = Marshal.SizeOf(sysSettings);
				source.Read(overallBytes, 0, blockHeader.length);
				sysSettings = overallBytes.ByteArrayToStruct<SysSettingsSpartanV3_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var sysSettingsFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, sysSettingsFooter, BlockTagSpartan.SystemSettings, calcOvCrc);
				if (valid)
				{
					// Unlike the other blocks, the settings snapshots are only updated when the
					// CRC matches. Only the header and footer are tracked regardless.
					_overallFile.systemSettings = (SysSettingsSpartan_t)sysSettings;
					_overallV7.systemSettings = sysSettings;
					dataRec.AssignPropertiesFromStruct((SysSettingsSpartan_t)sysSettings);
            
					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.systemSettingsHeader = blockHeader;
				_overallFile.systemSettingsFooter = sysSettingsFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the device info block. It is decoded in both the V1 and the base layouts, and the
		/// options banks are appended to the record only when the block is long enough to contain
		/// them.
		/// </summary>
		private (int, bool) ParseDeviceInfo(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceInfo, 1,
				SpartanConstants.DeviceInfoVersion1, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var devInfo = new DeviceInfoSpartan_t();
				DeviceInfoSpartanV1_t devInfoV1 = default(DeviceInfoSpartanV1_t);
				var devInfoSize = Marshal.SizeOf(devInfo);

				source.Read(overallBytes, 0, blockHeader.length);
				// Needed to determine if Options fields are included or not
				devInfoV1 = overallBytes.ByteArrayToStruct<DeviceInfoSpartanV1_t>(0);    
				// Both structs come from the same body bytes. The base layout supplies the record
				// and the options, and V1 goes only to the V7 snapshot.
				devInfo = overallBytes.ByteArrayToStruct<DeviceInfoSpartan_t>(0);

				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var devInfoFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, devInfoFooter, BlockTagSpartan.DeviceInfo, calcOvCrc);
				if (valid)
				{
					// Because 0 can be a valid CRC, we need a valid flag for Options bit flag fields
					dataRec.IsOptionsValid = false;
					// The byte offset of the Options field in the base struct serves as the
					// minimum body length for options to be present.
					var optionsPosition = Marshal.OffsetOf<DeviceInfoSpartan_t>(nameof(DeviceInfoSpartan_t.Options));
					var optionsOffsetInt = optionsPosition.ToInt32();
					// Were the Options fields included in the data?  If not set the related properties to false
					if (blockHeader.length > optionsOffsetInt)
					{
						// For example, if Options starts at offset 40, a 40-byte body does not
						// include it and IsOptionsValid stays false.
						for (var i = 0; i < SpartanConstants.NumOptionsBanks; ++i)
						{
							// Options are appended rather than replaced, so a second valid device
							// info block adds a further set of banks. Parse reads bank 0 for the
							// approval flag.
							dataRec.Options.Add(devInfo.Options[i]);
						}
						dataRec.IsOptionsValid = true;
					}

					dataRec.AssignPropertiesFromStruct(devInfo);

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.deviceInfoHeader = blockHeader;
				_overallFile.deviceInfo = devInfo;
				_overallV7.deviceInfo = devInfoV1;
				_overallFile.deviceInfoFooter = devInfoFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}

		/// <summary>
		/// Reads the agency approval block into the PTB info struct and updates the record's preamp
		/// name from it.
		/// </summary>
		private (int, bool) ParseAgencyApproval(Stream source, SpartanRecord dataRec,
			byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			bool parseSuccessful = false;
			var (valid, errorResponse) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.AgencyApproval, 1,
				SpartanConstants.AgencyApprovalParserVersion, VerCompare.GreaterOrEqual);

			if (valid)
			{
				var ptbInfo = new PTBInfo_t();
				var ptbInfoSize = Marshal.SizeOf(ptbInfo);
				source.Read(overallBytes, 0, blockHeader.length);
				ptbInfo = overallBytes.ByteArrayToStruct<PTBInfo_t>(0);
				var calcOvCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				// Verify the Block Footer and CRC
				source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
				var ptbInfoFooter = overallBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

				(valid, errorResponse) = VerifyBlockFooter(dataRec, ptbInfoFooter, BlockTagSpartan.AgencyApproval, calcOvCrc);
				if (valid)
				{
					// SetPreampName runs only after the approval data is stored on the record, and
					// only when the CRC matches.
					dataRec.PTBInfo = ptbInfo;
					dataRec.SetPreampName();

					parseSuccesses++;
					parseSuccessful = true;
				}
				else
				{
					dataRec.Issues.Add(errorResponse);
				}
				// Still track structures for Debug purposes, even if CRC fails
				_overallFile.agencyApprovalHeader = blockHeader;
				_overallFile.agencyApprovalData = ptbInfo;
				_overallFile.agencyApprovalFooter = ptbInfoFooter;
			}
			else
			{
				dataRec.Issues.Add(errorResponse);
			}
			return (parseSuccesses, parseSuccessful);
		}
	}
}

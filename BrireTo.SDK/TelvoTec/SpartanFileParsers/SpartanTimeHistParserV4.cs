/*
 * Reads the time history section of a Spartan file into record.TimeHistory, accepting block
 * versions 4 and 5. Parse seeks to the manifest entry and checks that the section starts with a
 * time history file header, or failing that a valid block header. It then walks block after block
 * until the section length is used up. Each block is header-verified, read as raw bytes,
 * CRC-checked through its footer, and decoded from an in-memory stream as an overhead struct
 * followed by up to numRecords samples. CalculateRecordSize runs once, on the first good block,
 * and fixes the per-sample size used for all later blocks.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// These attributes bind the parser to both the TimeHist4 and TimeHist5 block versions of the
	/// TimeHistory section; both versions share the Parse path below and differ only in the
	/// overhead struct and the sample width.
	/// </summary>
	[FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]
	[FileVersion(Version = SpartanFileBlockVersion.TimeHist5)]
	[FileSection(Section = SpartanFileBlock.TimeHistory)]
	public class SpartanTimeHistParserV4 : SpartanRecordParser
	{
		/// <inheritdoc />
		/// <summary>
		/// Parse the time history section of the Spartan file.
		/// </summary>
		/// <param name="source">Spartan file stream</param>
		/// <param name="blockVersion">Revision of this section of the file</param>
		/// <param name="manifestEntry">Start position and size of the section (seek to this position)</param>
		/// <param name="record">Record (meter data) object to fill in</param>
		/// <returns>1st parameter: parsing status, 2nd parameter: completion tag</returns>
		public override unsafe (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			// parseResult follows the most recent block, so a later good block sets Success again
			// after an earlier error, while parseComplete keeps the TimeHistory error once any
			// block has set it.
			var parseResult = ParseResult.NoResult;
			var parseComplete = ParseError.None;
			// An empty or negative-length section is left untouched and reports NoResult with no
			// issue.
			if (manifestEntry.length <= 0)
			{
				return (parseResult, parseComplete);
			}

			source.Position = manifestEntry.startOffset;
			var startPosition = source.Position;
			var expectedBlockTag = GetBlockStartTag(BlockTagSpartan.TimeHist);
			GetBlockEndTag(BlockTagSpartan.TimeHist);
			// The same start bytes are read twice, first as a block header and then, after
			// rewinding, as a file info header, so either form can be recognised at the section
			// start.
			var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
			source.Position = startPosition;
			var fileStartData = source.ReadStruct<FileInfoHeaderSpartan_t>();
			// When this check passes, the stream stays just past the file info header and the
			// loop's first block header is read from there.
			var isCorrectBlock = fileStartData.tag == expectedBlockTag && fileStartData.name.StartsWith("TIMEHIST");
			if (false == isCorrectBlock)
			{
				// Fallback for a section that opens directly with a block: a valid block header is
				// accepted with an issue logged, and the stream is rewound so the loop rereads
				// that header as the first block.
				var (result, issue) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.TimeHist);
				if (result)
				{
					isCorrectBlock = true;
					var blockIssue = string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header", GetBlockTagFromStartTag(blockHeader.starttag).GetLocalizedDisplayString() + " Block Header");
					record.Issues.Add(blockIssue);
					source.Position = startPosition;
				}
				else
				{
					record.Issues.Add(issue);
				}
			}

			if (isCorrectBlock)
			{
				// Any time history from an earlier parse is replaced, not appended to.
				record.TimeHistory = new System.Collections.Generic.List<TimeHistoryEntry_t>();
				record.UsesTimeHistoryPeriodEnum = false;
				var header = new TimeHistoryBlockOverheadV5_t();
				var recordSize = 0;
				var initializedSize = false;
				var previousWasPaused = false;
				// Positions of the TWA3 and TWA5 metrics in the metric mapping, used by the swap
				// after each sample; FindIndex leaves -1 when a metric is absent.
				var thIndexTwa3 = 0;
				var thIndexTwa5 = 0;

				while (source.Position < startPosition + manifestEntry.length)
				{
					blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
					var (result, issue) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.TimeHist);
					if (result)
					{
						var dataLength = blockHeader.length;
						// A negative length, or one larger than what remains in the stream, ends
						// the whole section with error suffix 2 instead of reading past the end.
						if (dataLength < 0 || dataLength > source.Length - source.Position)
						{
							parseResult = ParseResult.ParseError;
							parseComplete = ParseError.TimeHistory;
							record.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION + " 2", BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
							break;
						}

						// A zero-length block still yields an empty buffer, so the CRC and footer
						// reads below run the same way.
						var blockData = new byte[dataLength];
						if (dataLength > 0)
						{
							source.Read(blockData, 0, dataLength);
						}

						// The CRC covers the payload only; VerifyBlockFooter receives it alongside
						// the footer to judge the block.
						var crc = Crc.Crc16(0, blockData); // This should be zero with a good block.
						var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
						(result, issue) = VerifyBlockFooter(record, blockFooter, BlockTagSpartan.TimeHist, crc);
						if (result)
						{
							var ms = new MemoryStream(blockData);
							switch (blockVersion)
							{
								case SpartanFileBlockVersion.TimeHist4:
									// Version 4 overhead is copied field by field into the version
									// 5 shape, so the rest of the loop handles one header type.
									var ohv4 = ms.ReadStruct<TimeHistoryBlockOverheadV4_t>();
									header = new TimeHistoryBlockOverheadV5_t
									{
										blockTimeStamp = ohv4.blockTimeStamp,
										tmsOffset = ohv4.tmsOffset,
										startStopFlags = ohv4.startStopFlags,
										period = ohv4.period,
										metricEnabledFlags = ohv4.metricEnabledFlags,
										metricEnabledFlags2 = ohv4.metricEnabledFlags2,
										metricEnabledFlags3 = ohv4.metricEnabledFlags3,
										metricEnabledFlags4 = ohv4.metricEnabledFlags4,
										numRecords = ohv4.numRecords
									};
									break;
								case SpartanFileBlockVersion.TimeHist5:
									// Version 5 reads its overhead directly, then repairs bad
									// periods: NaN, or a positive value under 5e-40, which lies in
									// the float subnormal range.
									header = ms.ReadStruct<TimeHistoryBlockOverheadV5_t>();

									// Check for time history period data validity
									#region time history period validity check
									if (float.IsNaN(header.period) || (header.period > 0 && header.period < 5e-40)) // ex: NaN or OF
									{
										// Reinterprets the float's raw bits as an int, and the
										// assignment below converts that int back to float; this
										// is why the method is marked unsafe. For a NaN with its
										// sign bit set the int is negative, so the next check
										// turns the period into 0.1.
										var normalZero = *((int*)&header.period);

										header.period = normalZero;
									}

									// Negative periods fall back to 0.1 seconds; an exact zero is
									// logged as error 1 and replaced by 1.0, so this path never
									// leaves a zero period.
									if (header.period < 0)
									{
										header.period = 0.1f;
									}
									else if (header.period <= 0)
									{
										parseResult = ParseResult.ParseError;
										parseComplete = ParseError.TimeHistory;
										record.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION + " 1", BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
										header.period = 1.0f;
									}
									#endregion time history period validity check

									break;
							}

							// Assigned for every good block, so the record keeps the period of the
							// last block parsed.
							record.ThPeriod = header.period;
							if (false == initializedSize)
							{
								initializedSize = true;
								recordSize = CalculateRecordSize(header, blockVersion);
								// Only the first good block's flag words are stored, each masked
								// against the listed set.
								record.TimeHistoryMetricFlags = header.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields;
								record.TimeHistoryMetricFlags_B2 = header.metricEnabledFlags2 & TimeHistoryMetricFlags_B2.MeasurementMetrics;
								record.TimeHistoryMetricFlags_B3 = header.metricEnabledFlags3 & TimeHistoryMetricFlags_B3.None;
								record.TimeHistoryMetricFlags_B4 = header.metricEnabledFlags4 & TimeHistoryMetricFlags_B4.None;
							}

							// Periods under one second set this flag, which is passed both to the
							// mapping and to each sample decode.
							var decimationFactor1 = header.period < 1.0; // Means any period below 1.0 second is a decimation factor of 1.0
							var recordIndex = 0u;
							if (null == record.MetricMetaMapping)
							{
								// Record's metric meta map, as an IList of index to X21MetricMeta
								var metricMap = TimeHistoryEntry_t.MapMetricData(header.metricEnabledFlags, header.metricEnabledFlags2, header.metricEnabledFlags3, header.metricEnabledFlags4, decimationFactor1, blockVersion);
								record.MetricMetaMapping = metricMap;
								thIndexTwa3 = metricMap.FindIndex(m => m.Id == MetricId.TWA3);
								thIndexTwa5 = metricMap.FindIndex(m => m.Id == MetricId.TWA5);
							}

							// Block start time in units of 1/MilliPerSecond seconds; each sample
							// later splits it back into whole seconds by division and a remainder
							// in ds.
							var dsTimeStamp = (long)header.blockTimeStamp * GalneRo.MilliPerSecond + header.tmsOffset;
							// The period is scaled the same way and truncated to uint, so a period
							// shorter than one unit gives an increment of zero.
							var tsIncrement = (uint)(header.period * GalneRo.MilliPerSecond);
							// Stops at whichever comes first: the end of the payload or numRecords
							// samples.
							while (ms.Position < ms.Length && recordIndex++ < header.numRecords)
							{
								TimeHistoryEntry_t tmpHistory = null;
								var ds = (uint)(dsTimeStamp % GalneRo.MilliPerSecond);
								// Version 4 samples are 16-bit values and version 5 samples are
								// 32-bit, both decoded into the same entry type.
								if (blockVersion == SpartanFileBlockVersion.TimeHist4)
								{
									// Parsing the Time History records which are of form 
									// uint16_t record[metricCount]
									// but write it as uint32_t
									tmpHistory = TimeHistoryEntry_t.Deserialize_v4<ushort>((uint)(dsTimeStamp / GalneRo.MilliPerSecond), ms, record.MetricMetaMapping, recordSize, decimationFactor1, ds);
								}
								else
								{
									tmpHistory = TimeHistoryEntry_t.Deserialize_v4<uint>((uint)(dsTimeStamp / GalneRo.MilliPerSecond), ms, record.MetricMetaMapping, recordSize, decimationFactor1, ds);
								}

								SwapTwaOn730DueToThemBeingBackwards(record, tmpHistory, thIndexTwa3, thIndexTwa5);
								// A normal sample advances by the full increment, while a PARTIAL
								// sample snaps the clock to the next multiple of the increment.
								// For example, with an increment of 1000 and dsTimeStamp 12345,
								// 1000 - 345 = 655 is added, giving 13000.
								dsTimeStamp += (long)(!tmpHistory.Flags.HasFlag(TimeHistoryFlags.PARTIAL) || tsIncrement == 0 ? tsIncrement : tsIncrement - dsTimeStamp % tsIncrement); // adjust the time stamp when PARTIAL flag is set
								// Only the first of a run of PAUSED samples is kept; later ones
								// are skipped, but the timestamp has already advanced for them, so
								// the next kept sample keeps its time.
								if (tmpHistory.Flags.HasFlag(TimeHistoryFlags.PAUSED))
								{
									if (previousWasPaused)
									{
										continue;
									}

									previousWasPaused = true;
								}
								else
								{
									previousWasPaused = false;
								}

								record.TimeHistory.Add(tmpHistory);
							}

							// Success is set only when the payload had bytes.
							if (ms.Length > 0 && ms.Position <= ms.Length)
							{
								parseResult = ParseResult.Success;
							}
						}
						else
						{
							parseResult = ParseResult.ParseError;
							parseComplete = ParseError.TimeHistory;
							record.Issues.Add(issue);
						}
					}
					else
					{
						record.Issues.Add(issue);
						parseResult = ParseResult.ParseError;
						parseComplete = ParseError.TimeHistory;
						// PanicInTheParser may update manifestEntry through ref; on true the
						// stream moves to its startOffset and the loop goes on, otherwise the
						// section ends.
						if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
						{
							break;
						}

						source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
					}
				}
			}

			return (parseResult, parseComplete);
		}

		/// <summary>
		/// Calculate the disk size of one structure of each time history metric sample
		/// </summary>
		/// <param name="overhead">Time History block header</param>
		/// <param name="blockVersion">Version of this block</param>
		/// <returns></returns>
		private int CalculateRecordSize(TimeHistoryBlockOverheadV5_t overhead, SpartanFileBlockVersion blockVersion)
		{
			// Each metric value counts as two bytes here; version 5 records start at 4 bytes for
			// their timestamp, version 4 records at 2.
			const int recordSize = 2;
			// There is a 4-byte timestamp at the beginning of the record in version 5
			var recordSizeOnDisk = SpartanFileBlockVersion.TimeHist4 == blockVersion ? recordSize : 4;
			try
			{
				// B1
				for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
				{
					// The enclosing loop walks single bits from 1 up to the highest enum value,
					// and the i > 0 test stops it if the shift overflows to zero; each set bit
					// adds one 2-byte slot.
					var en = (TimeHistoryMetricFlags)i;
					if (overhead.metricEnabledFlags.HasFlag(en))
					{
						recordSizeOnDisk += recordSize;
					}
				}

				// B2
				for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B2, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
				{
					var en = (TimeHistoryMetricFlags_B2)i;
					if (overhead.metricEnabledFlags2.HasFlag(en))
					{
						recordSizeOnDisk += recordSize;
					}
				}

				// B3
				for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B3, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
				{
					var en = (TimeHistoryMetricFlags_B3)i;
					if (overhead.metricEnabledFlags3.HasFlag(en))
					{
						recordSizeOnDisk += recordSize;
					}
				}

				// B4
				for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B4, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
				{
					var en = (TimeHistoryMetricFlags_B4)i;
					if (overhead.metricEnabledFlags4.HasFlag(en))
					{
						recordSizeOnDisk += recordSize;
					}
				}
			}
			catch (Exception e)
			{
				// An exception here is swallowed, so the size counted up to that point is used.
				_ = e.ToFullExceptionString();
			}

			// Oba 1/1
			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
			{
				// Band metrics were counted as one slot above, and each is swapped for one slot
				// per bin. For example, version 5 with two plain metrics plus Oba11 gives 4 + 3 ×
				// 2 = 10, then 10 - 2 + 2 × Num821OctaveBins.
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821OctaveBins;
			}

			// Obb 1/3
			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
			{
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821ThirdBins;
			}

			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMin))
			{
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821OctaveBins;
			}

			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMax))
			{
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821OctaveBins;
			}

			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMin))
			{
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821ThirdBins;
			}

			if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMax))
			{
				recordSizeOnDisk -= recordSize;
				recordSizeOnDisk += recordSize * SpartanConstants.Num821ThirdBins;
			}

			return recordSizeOnDisk;
		}
	}
}

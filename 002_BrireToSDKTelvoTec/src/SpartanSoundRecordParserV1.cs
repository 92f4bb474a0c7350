/*
 * Reads consecutive sound-record blocks into record.SoundRecords, starting at the manifest entry's
 * offset. It continues while each file header is named SREC and carries the expected tag. The
 * number in each name sets the record's list position, and skipped numbers and failed blocks are
 * stored as null so positions stay aligned. Each payload is passed to SpartanSoundRecord as a
 * SubStream of the source.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec
{
	[FileVersion(Version = (SpartanFileBlockVersion) 1)]
	[FileSection(Section = SpartanFileBlock.SOUND_RECORD)]
	public class SpartanSoundRecordParserV1 : SpartanFileParsers.SpartanRecordParser
	{
		private readonly string []      _splitTokens     = {"SREC", "."};
		/// <summary>
		/// Captures the digits after SREC in a header name, so for SREC12 group 1 is 12.
		/// </summary>
		private readonly Regex          _srecNumPattern  = new Regex (@"SREC(\d+)\D*", RegexOptions.Compiled);

		public override (ParseResult, ParseError) Parse (Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			var outResult = ParseResult.NoResult;
			ParseError parseError = ParseError.NoError;

			if (manifestEntry.length > 0)
			{
				var prevIndex = 0;
				source.Seek (manifestEntry.startOffset, SeekOrigin.Begin);

				var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t> ();

				while (fileHeader.name.StartsWith ("SREC") && fileHeader.tag == 730000008)
				{
					var oneMaybe = _srecNumPattern.Match (fileHeader.name);

					int fileIndex;
					// A name without a number, a number that fails to parse, or a gap larger than
					// the stream length gives index 0, which adds no padding.
					if (oneMaybe.Success && oneMaybe.Groups.Count > 1 && int.TryParse (oneMaybe.Groups [1].Value, out fileIndex) && (long) fileIndex - prevIndex <= source.Length) { }
					else
					{
						fileIndex = 0;
					}

					// Pads with nulls so the record lands at position fileIndex - 1. For example,
					// with prevIndex 0 and name SREC3, two nulls are added and the record becomes
					// the third entry.
					for (; fileIndex > prevIndex + 1; prevIndex++)
						record.SoundRecords.Add (null);
					prevIndex = fileIndex;

					var blockHeader = source.ReadStruct<BlockHeaderSpartan_t> ();

					var hdrResult = VerifyBlockHeader (blockHeader, record, BlockTagSpartan.SOUND_RECORD);

					if (hdrResult.IsValid)
					{
						var srecOffset = source.Position;
						var srecLength = blockHeader.length;

						var rawSubStream = new SubStream (source, srecOffset, srecLength);

						source.Seek (srecOffset + srecLength, SeekOrigin.Begin);

						var blockFooter = source.ReadStruct<BlockFooterSpartan_t> ();

						if (blockFooter.endtag == -729999992)
						{
							record.SoundRecords.Add (new SpartanSoundRecord (rawSubStream));

							// Success only replaces NoResult, so an earlier error remains the
							// outcome even when later blocks parse.
							if (outResult == ParseResult.NoResult)
								outResult = ParseResult.Success;
						}
						else
						{
							// PanicInTheParser may change manifestEntry through ref, and when it
							// returns true, reading resumes at the new start offset.
							if (PanicInTheParser ((int) source.Position, SpartanFileBlock.SOUND_RECORD, source, ref manifestEntry))
								source.Seek (manifestEntry.startOffset, SeekOrigin.Begin);

							outResult  = ParseResult.ParseError;
							parseError = ParseError.ParseError_SrecFooter;

							record.SoundRecords.Add (null);
						}
					}
					else
					{
						record.Issues.Add (hdrResult.Comment);

						record.SoundRecords.Add (null);

						if (PanicInTheParser ((int) source.Position, SpartanFileBlock.SOUND_RECORD, source, ref manifestEntry))
							source.Seek (manifestEntry.startOffset, SeekOrigin.Begin);

						outResult  = ParseResult.ParseError;
						parseError = ParseError.ParseError_SrecHeader;
					}

					fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t> ();
				}
			}

			return (outResult, parseError);
		}
	}
}

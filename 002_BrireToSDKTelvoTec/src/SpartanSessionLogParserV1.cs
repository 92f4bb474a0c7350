/*
 * Reads the session-log section of a Spartan file into record.SessionLog. It seeks to the manifest
 * entry's offset, checks the file header's name and start tag, verifies the block header, then
 * reads the payload and deserializes entries from it. Outcomes come back as a ParseResult and
 * ParseError pair, and an empty manifest entry returns Success without reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec
{
	[FileVersion(Version = (SpartanFileBlockVersion) 1)]
	[FileSection(Section = SpartanFileBlock.SESSION_LOG)]
	public class SpartanSessionLogParserV1 : SpartanFileParsers.SpartanRecordParser
	{
		public override (ParseResult, ParseError) Parse (Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			var outResult = ParseResult.Success;
			ParseError parseError = ParseError.NoError;

			if (manifestEntry.length > 0)
			{
				source.Seek (manifestEntry.startOffset, SeekOrigin.Begin);

				var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t> ();

				int magic_startTag = 730000009;
				int magic_endTag   = -729999991;

				if (fileHeader.name.StartsWith ("SLOG") && fileHeader.tag == magic_startTag)
				{
					// The list is replaced before the block header is checked, so a header failure
					// leaves the record with an empty list.
					record.SessionLog = new List<SessionLogEntry_t> ();

					var blockHeader = source.ReadStruct<BlockHeaderSpartan_t> ();

					var hdrResult = VerifyBlockHeader (blockHeader, record, BlockTagSpartan.SESSION_LOG);

					if (hdrResult.IsValid)
					{
						// Payload size is the manifest length minus the fixed file header, block
						// header and footer sizes. The check below rejects a negative size, or one
						// whose payload plus footer would run past the end of the stream.
						var rawByteBufferLength = manifestEntry.length - FileHeaderSize - BlockHeaderSize - BlockFooterSize;

						if (rawByteBufferLength < 0 || rawByteBufferLength + BlockFooterSize > source.Length - source.Position)
						{
							outResult = ParseResult.ParseError;
							parseError = ParseError.ParseError_BlockFooter;

							return (outResult, parseError);
						}

						var rawBuffer = new byte [rawByteBufferLength];
						source.Read (rawBuffer, 0, rawBuffer.Length);

						var blockFooter = source.ReadStruct<BlockFooterSpartan_t> ();

						// When the CRC-16 or either tag does not match, the block is reread from
						// its start past both headers. The new buffer also takes in the footer's
						// bytes, and that longer buffer is deserialized instead.
						if (Crc.Crc16 (0, rawBuffer) != blockFooter.crc || blockHeader.starttag != magic_startTag || blockFooter.endtag != magic_endTag)
						{
							source.Seek (manifestEntry.startOffset, SeekOrigin.Begin);

							rawBuffer = new byte [manifestEntry.length - FileHeaderSize - BlockHeaderSize];

							source.Seek (FileHeaderSize + BlockHeaderSize, SeekOrigin.Current);
							source.Read (rawBuffer, 0, rawBuffer.Length);
						}

						var rawStream = new MemoryStream (rawBuffer);

						// Each Deserialize call advances rawStream, so the loop ends once every
						// byte of the buffer is consumed.
						while (rawStream.Position < rawStream.Length)
						{
							record.SessionLog.Add (SessionLogEntry_t.Deserialize (rawStream));
						}
					}
					else
					{
						record.Issues.Add (hdrResult.Comment);

						outResult = ParseResult.ParseError;
						parseError = ParseError.ParseError_BlockFooter;
					}
				}
				else
				{
					outResult = ParseResult.BadFileHeader;
					parseError = ParseError.ParseError_BlockFooter;
				}
			}

			return (outResult, parseError);
		}
	}
}

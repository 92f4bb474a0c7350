using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec
{
	/// <summary>
	/// The SpartanOverall class.
	/// </summary>
	/// <remarks>Implements <see cref="SpartanRecordParser"/>.</remarks>
	[FileVersion(Version = SpartanFileBlockVersion.TimeHist3)]
	[FileSection(Section = SpartanFileBlock.Overall)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class SpartanOverallParserV3 : SpartanRecordParser
	{
		/// <summary>
		/// Parses the specified source.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="blockVersion">The block version.</param>
		/// <param name="manifestEntry">The manifest entry.</param>
		/// <param name="record">The record in the data.</param>
		/// <returns>(System.ValueTuple&lt;ParseResult, ParseError&gt;).</returns>
		public override (ParseResult result, ParseError error) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			// NoResult is returned only when record is not a SpartanRecord; nothing is read from
			// the stream in that case.
			ParseResult parseResult = ParseResult.NoResult;
			ParseError parseError = ParseError.None;
			bool HasHeader = false;
			// Only the concrete SpartanRecord can receive the parsed blocks, so any other
			// ISpartanRecord passes through untouched.
			if (record is SpartanRecord rec)
			{
				//The block has to hold the whole structure and lie inside the stream
				long blockLength = manifestEntry.length;
				// ByteArrayToStruct reads the whole structure from offset 0, so a block shorter
				// than the structure would read past the buffer; a block ending beyond the stream
				// could never be filled.
				if (blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV3_t))
					|| blockLength > source.Length - manifestEntry.startOffset)
				{
					// Rejected before any block is checked, so parseError is still None and does
					// not say which block was bad.
					return (ParseResult.CriticalError, parseError);
				}

				//Go to the place where the BlockInfo is
				source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
				var dataSellited = new byte[manifestEntry.length];
				int totalRead = 0;
				// Stream.Read may return fewer bytes than asked for, so reading repeats until the
				// buffer is full or the stream ends.
				while (totalRead < dataSellited.Length)
				{
					int bytesRead = source.Read(dataSellited, totalRead, dataSellited.Length - totalRead);
					if (bytesRead <= 0)
					{
						break;
					}
					totalRead += bytesRead;
				}
				// A short read leaves trailing zeros that would be parsed as data, so it is
				// treated as a critical error instead.
				if (totalRead < dataSellited.Length)
				{
					return (ParseResult.CriticalError, parseError);
				}
				int NumValidEntry = 0;

				OverallDataFileSpartanV3_t dataFile = dataSellited.ByteArrayToStruct<OverallDataFileSpartanV3_t>(0); //Read

				rec.DataFileName = dataFile.fileHeader.name;
				// dx is the offset of the first payload, just past the file header and the device
				// info header, because each CRC covers only a block's payload and not its header
				// or footer. For example, a 64 byte file header and a 12 byte block header give dx
				// = 76.
				int dx = Marshal.SizeOf(dataFile.fileHeader) + Marshal.SizeOf(dataFile.deviceInfoHeader);  //Get to the begining of Data

				//Device Info
				if (dataFile.deviceInfoHeader.starttag == (int)DataStartTag.DeviceInfo //Check The Footers.
					&& dataFile.deviceInfoFooter.endtag == (int)DataEndTag.DeviceInfo //Check The Footers.
					&& dataFile.deviceInfoHeader.ver == 1
					&& dataFile.deviceInfoHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.deviceInfo)) == (dataFile.deviceInfoFooter.crc)) //Calculate and compare the CRCs
				{
					rec.DeviceInfo = dataFile.deviceInfo;
					rec.Model = new string(dataFile.deviceInfo.Model.value).Trim('\0');
					rec.MeterType = rec.Model.GetMeterTypeFromModel();
					rec.SerialNumber = new string(dataFile.deviceInfo.SerialNumber.value).Trim('\0');
					rec.FwVersion = new string(dataFile.deviceInfo.FWVersion.value).Trim('\0');
					++NumValidEntry;
					HasHeader = true;
				}
				// Each block's outcome is recorded separately, so later blocks are still checked
				// after an earlier one fails.
				parseError = SetParseErrors(parseError, ParseError.DeviceInfo, HasHeader);
				// HasHeader must be reset before the next block, or a good earlier block would
				// mark a bad later one as good.
				HasHeader = false;

				//System Settings
				dx += Marshal.SizeOf(dataFile.deviceInfo) + Marshal.SizeOf(dataFile.deviceInfoFooter) + Marshal.SizeOf(dataFile.systemSettingsHeader);
				if (dataFile.systemSettingsHeader.starttag == (int)DataStartTag.SystemSettings //Check The Footers.
					&& dataFile.systemSettingsFooter.endtag == (int)DataEndTag.SystemSettings //Check The Footers.
					&& dataFile.systemSettingsHeader.ver == 2
					&& dataFile.systemSettingsHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.systemSettings)) == (dataFile.systemSettingsFooter.crc)) //Calculate and compare the CRCs
				{
					rec.SysSettings = dataFile.systemSettings;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.SystemSettings, HasHeader);
				HasHeader = false;

				//Meas Settings
				dx += Marshal.SizeOf(dataFile.systemSettings) + Marshal.SizeOf(dataFile.systemSettingsFooter) + Marshal.SizeOf(dataFile.measurementSettingsHeader);
				if (dataFile.measurementSettingsHeader.starttag == (int)DataStartTag.MeasSettings //Check The Footers.
					&& dataFile.measurementSettingsFooter.endtag == (int)DataEndTag.MeasSettings //Check The Footers.
					&& dataFile.measurementSettingsHeader.ver == 2
					&& dataFile.measurementSettingsHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.measurementSettings)) == (dataFile.measurementSettingsFooter.crc)) //Calculate and compare the CRCs
				{
					rec.MeasSettings = dataFile.measurementSettings;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.MeasSettings, HasHeader);
				HasHeader = false;

				//Overall
				dx += Marshal.SizeOf(dataFile.measurementSettings) + Marshal.SizeOf(dataFile.measurementSettingsFooter) + Marshal.SizeOf(dataFile.overallDataHeader);
				if (dataFile.overallDataHeader.starttag == (int)DataStartTag.Overall //Check The Footers.
					&& dataFile.overallDataFooter.endtag == (int)DataEndTag.Overall //Check The Footers.
					&& dataFile.overallDataHeader.ver == 1
					&& dataFile.overallDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.overallData)) == (dataFile.overallDataFooter.crc)) //Calculate and compare the CRCs
				{
					rec.OverallData = dataFile.overallData;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.Overall, HasHeader);
				HasHeader = false;

				//OBA
				dx += Marshal.SizeOf(dataFile.overallData) + Marshal.SizeOf(dataFile.overallDataFooter) + Marshal.SizeOf(dataFile.obaDataHeader);
				if (dataFile.obaDataHeader.starttag == (int)DataStartTag.OBA //Check The Footers.
					&& dataFile.obaDataFooter.endtag == (int)DataEndTag.OBA //Check The Footers.
					&& dataFile.obaDataHeader.ver == 1
					&& dataFile.obaDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.obaData)) == (dataFile.obaDataFooter.crc)) //Calculate and compare the CRCs
				{
					//The destination array holds all bins,
					//so the bins beyond the copied ones stay 0

					ObaData48Bins_t collectedData = new ObaData48Bins_t();
					// The array is sized for all bins, but only the first NumOba are copied from
					// the file.
					collectedData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

					//Now I'm going to copy all the data to the destination array
					for (int i = 0; i < SpartanConstants.NumOba; i++)
					{
						collectedData.oba[i] = dataFile.obaData.oba[i];
					}

					//Say that the data is there
					rec.ObaData = collectedData;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.OBA, HasHeader);

				//Do we have 5 valid entrys?
				if (NumValidEntry == 5)
				{
					parseResult = ParseResult.Success;
				}
				else
				{
					parseResult = ParseResult.CriticalError;
				}
			}

			return (parseResult, parseError);
		}
	}

	/// <summary>
	/// The SpartanOverall class.
	/// </summary>
	/// <remarks>Implements <see cref="SpartanRecordParser"/>.</remarks>
	[FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]
	[FileSection(Section = SpartanFileBlock.Overall)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class SpartanOverallParserV4 : SpartanRecordParser
	{
		/// <summary>
		/// Parses the specified source.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="blockVersion">The block version.</param>
		/// <param name="manifestEntry">The manifest entry.</param>
		/// <param name="record">The record in the data.</param>
		/// <returns>(System.ValueTuple&lt;ParseResult, ParseError&gt;).</returns>
		public override (ParseResult result, ParseError error) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			ParseResult parseResult = ParseResult.NoResult;
			ParseError parseError = ParseError.None;
			bool HasHeader = false;
			if (record is SpartanRecord rec)
			{
				//The block has to hold the whole structure and lie inside the stream
				long blockLength = manifestEntry.length;
				if (blockLength < Marshal.SizeOf(typeof(OverallDataFileSpartanV4_t))
					|| blockLength > source.Length - manifestEntry.startOffset)
				{
					return (ParseResult.CriticalError, parseError);
				}

				//Go to the place where the BlockInfo is
				source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
				var dataSellited = new byte[manifestEntry.length];
				int totalRead = 0;
				while (totalRead < dataSellited.Length)
				{
					int bytesRead = source.Read(dataSellited, totalRead, dataSellited.Length - totalRead);
					if (bytesRead <= 0)
					{
						break;
					}
					totalRead += bytesRead;
				}
				if (totalRead < dataSellited.Length)
				{
					return (ParseResult.CriticalError, parseError);
				}
				int NumValidEntry = 0;

				OverallDataFileSpartanV4_t dataFile = dataSellited.ByteArrayToStruct<OverallDataFileSpartanV4_t>(0); //Read

				rec.DataFileName = dataFile.fileHeader.name;
				// Same layout walk as the V3 parser, with two calibration blocks added after the
				// octave band block.
				int dx = Marshal.SizeOf(dataFile.fileHeader) + Marshal.SizeOf(dataFile.deviceInfoHeader);  //Get to the begining of Data

				//Device Info
				if (dataFile.deviceInfoHeader.starttag == (int)DataStartTag.DeviceInfo //Check The Footers.
					&& dataFile.deviceInfoFooter.endtag == (int)DataEndTag.DeviceInfo //Check The Footers.
					&& dataFile.deviceInfoHeader.ver == 1
					&& dataFile.deviceInfoHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.deviceInfo)) == (dataFile.deviceInfoFooter.crc)) //Calculate and compare the CRCs
				{
					rec.DeviceInfo = dataFile.deviceInfo;
					rec.Model = new string(dataFile.deviceInfo.Model.value).Trim('\0');
					rec.MeterType = rec.Model.GetMeterTypeFromModel();
					rec.SerialNumber = new string(dataFile.deviceInfo.SerialNumber.value).Trim('\0');
					rec.FwVersion = new string(dataFile.deviceInfo.FWVersion.value).Trim('\0');
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.DeviceInfo, HasHeader);
				HasHeader = false;

				//System Settings
				dx += Marshal.SizeOf(dataFile.deviceInfo) + Marshal.SizeOf(dataFile.deviceInfoFooter) + Marshal.SizeOf(dataFile.systemSettingsHeader);
				if (dataFile.systemSettingsHeader.starttag == (int)DataStartTag.SystemSettings //Check The Footers.
					&& dataFile.systemSettingsFooter.endtag == (int)DataEndTag.SystemSettings //Check The Footers.
					&& dataFile.systemSettingsHeader.ver == 2
					&& dataFile.systemSettingsHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.systemSettings)) == (dataFile.systemSettingsFooter.crc)) //Calculate and compare the CRCs
				{
					rec.SysSettings = dataFile.systemSettings;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.SystemSettings, HasHeader);
				HasHeader = false;

				//Meas Settings
				dx += Marshal.SizeOf(dataFile.systemSettings) + Marshal.SizeOf(dataFile.systemSettingsFooter) + Marshal.SizeOf(dataFile.measurementSettingsHeader);
				if (dataFile.measurementSettingsHeader.starttag == (int)DataStartTag.MeasSettings //Check The Footers.
					&& dataFile.measurementSettingsFooter.endtag == (int)DataEndTag.MeasSettings //Check The Footers.
					&& dataFile.measurementSettingsHeader.ver == 2
					&& dataFile.measurementSettingsHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.measurementSettings)) == (dataFile.measurementSettingsFooter.crc)) //Calculate and compare the CRCs
				{
					rec.MeasSettings = dataFile.measurementSettings;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.MeasSettings, HasHeader);
				HasHeader = false;

				//Overall
				dx += Marshal.SizeOf(dataFile.measurementSettings) + Marshal.SizeOf(dataFile.measurementSettingsFooter) + Marshal.SizeOf(dataFile.overallDataHeader);
				if (dataFile.overallDataHeader.starttag == (int)DataStartTag.Overall //Check The Footers.
					&& dataFile.overallDataFooter.endtag == (int)DataEndTag.Overall //Check The Footers.
					&& dataFile.overallDataHeader.ver == 1
					&& dataFile.overallDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.overallData)) == (dataFile.overallDataFooter.crc)) //Calculate and compare the CRCs
				{
					rec.OverallData = dataFile.overallData;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.Overall, HasHeader);
				HasHeader = false;

				//OBA
				dx += Marshal.SizeOf(dataFile.overallData) + Marshal.SizeOf(dataFile.overallDataFooter) + Marshal.SizeOf(dataFile.obaDataHeader);
				if (dataFile.obaDataHeader.starttag == (int)DataStartTag.OBA //Check The Footers.
					&& dataFile.obaDataFooter.endtag == (int)DataEndTag.OBA //Check The Footers.
					&& dataFile.obaDataHeader.ver == 1
					&& dataFile.obaDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.obaData)) == (dataFile.obaDataFooter.crc)) //Calculate and compare the CRCs
				{
					//The destination array holds all bins,
					//so the bins beyond the copied ones stay 0

					ObaData48Bins_t collectedData = new ObaData48Bins_t();
					collectedData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

					//Now I'm going to copy all the data to the destination array
					for (int i = 0; i < SpartanConstants.NumOba; i++)
					{
						collectedData.oba[i] = dataFile.obaData.oba[i];
					}

					//Say that the data is there
					rec.ObaData = collectedData;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.OBA, HasHeader);
				HasHeader = false;

				//PreCal
				dx += Marshal.SizeOf(dataFile.obaData) + Marshal.SizeOf(dataFile.obaDataFooter) + Marshal.SizeOf(dataFile.preCalDataHeader);
				if (dataFile.preCalDataHeader.starttag == (int)DataStartTag.PreCal //Check The Footers.
					&& dataFile.preCalDataFooter.endtag == (int)DataEndTag.PreCal //Check The Footers.
					&& dataFile.preCalDataHeader.ver == 1
					&& dataFile.preCalDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.preCalData)) == (dataFile.preCalDataFooter.crc)) //Calculate and compare the CRCs
				{
					// Only date and sensitivity are taken from the file; any other fields of the
					// record stay at their defaults.
					PrePostCalSpartan_v2_t preCal = new PrePostCalSpartan_v2_t();
					preCal.date = dataFile.preCalData.date;
					preCal.sensitivity = dataFile.preCalData.sensitivity;
					rec.PreCal = preCal;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.PreCal, HasHeader);
				HasHeader = false;

				//PostCal
				dx += Marshal.SizeOf(dataFile.preCalData) + Marshal.SizeOf(dataFile.preCalDataFooter) + Marshal.SizeOf(dataFile.postCalDataHeader);
				if (dataFile.postCalDataHeader.starttag == (int)DataStartTag.PostCal //Check The Footers.
					&& dataFile.postCalDataFooter.endtag == (int)DataEndTag.PostCal //Check The Footers.
					&& dataFile.postCalDataHeader.ver == 1
					&& dataFile.postCalDataHeader.length > 0
					&& Crc.Crc16(0, dataSellited, dx, Marshal.SizeOf(dataFile.postCalData)) == (dataFile.postCalDataFooter.crc)) //Calculate and compare the CRCs
				{
					PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
					postCal.date = dataFile.postCalData.date;
					postCal.sensitivity = dataFile.postCalData.sensitivity;
					// The deviation uses whatever rec.PreCal holds at this point, so the PreCal
					// block has to be handled first. For example, a post sensitivity of 50.2 and a
					// pre sensitivity of 50.0 give a deviation of 0.2.
					postCal.deviation = postCal.sensitivity - rec.PreCal.sensitivity;
					rec.PostCal = postCal;
					++NumValidEntry;
					HasHeader = true;
				}
				parseError = SetParseErrors(parseError, ParseError.PostCal, HasHeader);

				//Do we have at least 6 valid entrys?
				if (NumValidEntry >= 6)
				{
					parseResult = ParseResult.Success;
				}
				else
				{
					parseResult = ParseResult.CriticalError;
				}
			}

			return (parseResult, parseError);
		}
	}
}

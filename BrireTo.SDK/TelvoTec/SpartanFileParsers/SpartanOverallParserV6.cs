using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// These attributes register this class as the handler for version 6 of the overall section.
	/// </summary>
	[FileVersion(Version = SpartanFileBlockVersion.Overall6)]
	[FileSection(Section = SpartanFileBlock.Overall)]
	public class SpartanOverallParserV6 : SpartanOverallParserBase
	{
		/// <summary>
		/// Checks each of the eight blocks against its start tag, end tag, version, length and CRC.
		/// Returns Success when all eight pass, ParseError when some pass, and CriticalError when
		/// none pass. When the record is not a SpartanRecord, it returns NoResult with no errors.
		/// </summary>
		public override (ParseResult, ParseError) Parse(Stream source,SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			ParseResult        result   = ParseResult.NoResult;
			ParseError         errors   = ParseError.None;
			SpartanRecord      record30 = record as SpartanRecord;
			bool               elementValid = false;

			// make sure correct type
			if (null != record30)
			{
				// get a block of bytes from the serialized file data
				source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
				// The whole section is read in one buffer. Every CRC offset below is relative to
				// the start of this buffer, not to the stream.
				byte[] buff = new byte[manifestEntry.length];
				// The return value of Read is not checked. A short read leaves the tail of the
				// buffer as zeros, and the affected blocks then fail their tag or CRC checks.
				source.Read(buff, 0, buff.Length);
				int cnt = 0;   // number of valid blocks


				// start to decode the data buffer into structs
				OverallDataFileSpartanV6_t allDataBlocks = buff.ByteArrayToStruct<OverallDataFileSpartanV6_t>();

				// Parse the file's header data
				//   --------  File Header  --------
				//
				record30.DataFileName = allDataBlocks.fileHeader.name;

				// point at the first segment
				int muxPtr = Marshal.SizeOf(allDataBlocks.fileHeader) + Marshal.SizeOf(allDataBlocks.deviceInfoHeader);



				// Parse Device Information
				//   -------- Device Information --------
				//
				if (allDataBlocks.deviceInfoHeader.starttag == 730000012 &&
					 allDataBlocks.deviceInfoFooter.endtag == -729999988 &&
					 allDataBlocks.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
					 allDataBlocks.deviceInfoHeader.length > 0 &&
					 Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.deviceInfo)) ==
						  allDataBlocks.deviceInfoFooter.crc)
				{
					// The record copies are taken only after tags, version, length and CRC all
					// match, so a corrupt block never overwrites earlier values in the record.
					record30.DeviceInfo  = (DeviceInfoSpartan_t)allDataBlocks.deviceInfo;
					record30.Model       = allDataBlocks.deviceInfo.Model;
					// The meter type depends on Model, so it must be derived after Model is set.
					record30.MeterType   = record30.Model.GetMeterTypeFromModel();
					record30.SerialNumber = allDataBlocks.deviceInfo.SerialNumber;
					record30.FwVersion   = allDataBlocks.deviceInfo.FWVersion;
					cnt++;
					elementValid = true;
				}

				// Every block records its own success or failure. A failed block never stops the
				// later blocks from being parsed.
				errors = SetParseErrors(errors, ParseError.DeviceInfo, elementValid);
				// The flag must be cleared after each block, or a valid earlier block would mark
				// the next one valid.
				elementValid = false;  // turn off flag (for next data blocks)

				// point to next segment
				muxPtr += Marshal.SizeOf(allDataBlocks.deviceInfo) + Marshal.SizeOf(allDataBlocks.deviceInfoFooter) + Marshal.SizeOf(allDataBlocks.systemSettingsHeader);



				// Parse System Settings
				//   -------- System Settings ---------
				//
				if (allDataBlocks.systemSettingsHeader.starttag == 730000001 &&
					allDataBlocks.systemSettingsFooter.endtag == -729999999 &&
					allDataBlocks.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3 &&
					allDataBlocks.systemSettingsHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.systemSettings)) ==
					allDataBlocks.systemSettingsFooter.crc)
				{
					record30.SysSettings = (SysSettingsSpartan_t)allDataBlocks.systemSettings;
					cnt++;
					elementValid = true;
				}

				errors = SetParseErrors(errors, ParseError.SystemSettings, elementValid);
				elementValid = false;

				// muxPtr must skip this block's payload, its footer and the next block's header,
				// so that it lands on the next payload. The CRC covers only the payload.
				muxPtr += Marshal.SizeOf(allDataBlocks.systemSettings) + Marshal.SizeOf(allDataBlocks.systemSettingsFooter) + Marshal.SizeOf(allDataBlocks.measurementSettingsHeader);

				// Parse Measurement Settings
				//   -------- Measurement Settings ---------
				//
				if (allDataBlocks.measurementSettingsHeader.starttag == 730000002 &&
					allDataBlocks.measurementSettingsFooter.endtag == -729999998 &&
					allDataBlocks.measurementSettingsHeader.ver == 2 &&
					allDataBlocks.measurementSettingsHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.measurementSettings)) ==
					allDataBlocks.measurementSettingsFooter.crc)
				{
					// fix a bug in a flawed V6 fw version, but reflect it."Corrects for an issue with F/W Version 8.0.0.4."
					allDataBlocks.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;

					record30.MeasSettings = (MeasSettingsSpartan_t)allDataBlocks.measurementSettings;
					CopyOptionsToMeasProps(record30);

					cnt++;
					elementValid = true;
				}

				// make corrections to parsed data before making the overall data record component
				// for V6 overall files, these are the same commands that are run when parsing the meas block in regular files
				AdjustOddballSettings(record30);
				// The adjustments run whether or not the measurement block was valid. Keep them
				// before AssignPropertiesFromStruct so the properties see the corrected settings.
				ApplyCorrectOshaStandards(record30);

				// This runs even when the measurement settings block failed, so the properties
				// then come from whatever MeasSettings the record already held.
				record30.AssignPropertiesFromStruct(record30.MeasSettings);

				errors = SetParseErrors(errors, ParseError.MeasSettings, elementValid);
				elementValid = false;

				// point to the next data element
				muxPtr += Marshal.SizeOf(allDataBlocks.measurementSettings) + Marshal.SizeOf(allDataBlocks.measurementSettingsFooter) + Marshal.SizeOf(allDataBlocks.overallDataHeader);

				// Parse Overall Data
				//   -------- Overall Data -------------
				//
				if (allDataBlocks.overallDataHeader.starttag == 730000004 &&
					allDataBlocks.overallDataFooter.endtag == -729999996 &&
					allDataBlocks.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
					allDataBlocks.overallDataHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.overallData)) ==
					allDataBlocks.overallDataFooter.crc)
				{
					// The overall levels are mapped onto the record through the same property
					// assignment used for the settings.
					record30.AssignPropertiesFromStruct((OverallDataSpartan_t)allDataBlocks.overallData);
					cnt++;
					elementValid = true;
				}

				errors = SetParseErrors(errors, ParseError.Overall, elementValid);
				elementValid = false;

				// point to the next data element
				muxPtr += Marshal.SizeOf(allDataBlocks.overallData) + Marshal.SizeOf(allDataBlocks.overallDataFooter) + Marshal.SizeOf(allDataBlocks.obaDataHeader);

				// Parse OBA Data
				//   -------- OBA -----------------
				//
				if (allDataBlocks.obaDataHeader.starttag == 730000006 &&
					allDataBlocks.obaDataFooter.endtag == -729999994 &&
					allDataBlocks.obaDataHeader.ver == 1 &&
					allDataBlocks.obaDataHeader.length > 0)
				{
					// Unlike the other blocks, a CRC mismatch here still copies the bands into the
					// record. Only the valid count and the OBA error flag reflect the failure.
					if (0 ==
						Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.obaData)) -
						allDataBlocks.obaDataFooter.crc)
					{
						cnt++;
						elementValid = true;
					}

					// create a legacy struct from the now runtime sized blob of data
					ObaData48Bins_t o = new ObaData48Bins_t();
					// The array is sized for NumObaAllBins, but only the first NumOba entries are
					// copied. Any slots past NumOba keep their default values.
					o.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

					for (int i = 0; i < SpartanConstants.NumOba; i++)
						o.oba[i] = allDataBlocks.obaData.oba[i];

					record30.ObaData = o;
				}

				errors = SetParseErrors(errors, ParseError.OBA, elementValid);
				elementValid = false;

				// point to the next data element
				muxPtr += Marshal.SizeOf(allDataBlocks.obaData) + Marshal.SizeOf(allDataBlocks.obaDataFooter) + Marshal.SizeOf(allDataBlocks.excdDataHeader);

				// Parse Exceedences Data
				//   -------- Exceedences --------------
				//
				if (allDataBlocks.excdDataHeader.starttag == 730000015 &&
					allDataBlocks.excdDataFooter.endtag == -729999985 &&
					allDataBlocks.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
					allDataBlocks.excdDataHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.excdData)) ==
						allDataBlocks.excdDataFooter.crc)
				{
					// The exceedance struct is stored as it is, with no conversion.
					record30.ExcdData = allDataBlocks.excdData;
					cnt++;
					elementValid = true;
				}

				errors = SetParseErrors(errors, ParseError.Excd, elementValid);
				elementValid = false;

				// point to the next data element
				muxPtr += Marshal.SizeOf(allDataBlocks.excdData) + Marshal.SizeOf(allDataBlocks.excdDataFooter) + Marshal.SizeOf(allDataBlocks.preCalDataHeader);

				// Parse Pre-Calibration Data
				//   -------- Pre-Calibration ----------
				//
				if (allDataBlocks.preCalDataHeader.starttag == 730000013 &&
					allDataBlocks.preCalDataFooter.endtag == -729999987 &&
					allDataBlocks.preCalDataHeader.ver == 1 &&
					allDataBlocks.preCalDataHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.preCalData)) ==
						allDataBlocks.preCalDataFooter.crc)
				{
					// copy the Pre-cal data
					PrePostCalSpartan_v2_t precal = new PrePostCalSpartan_v2_t();
					precal.date        = allDataBlocks.preCalData.date;
					precal.sensitivity = allDataBlocks.preCalData.sensitivity;
					record30.PreCal = precal;
					cnt++;
					elementValid = true;
				}

				errors = SetParseErrors(errors, ParseError.PreCal, elementValid);
				elementValid = false;

				// point to the next data element
				muxPtr += Marshal.SizeOf(allDataBlocks.preCalData) + Marshal.SizeOf(allDataBlocks.preCalDataFooter) + Marshal.SizeOf(allDataBlocks.postCalDataHeader);

				// Parse Post-Calibration Data
				//   -------- Post-Calibration ---------
				//
				if (allDataBlocks.postCalDataHeader.starttag == 730000014 &&
					allDataBlocks.postCalDataFooter.endtag == -729999986 &&
					allDataBlocks.postCalDataHeader.ver == 1 &&
					allDataBlocks.postCalDataHeader.length > 0 &&
					Crc.Crc16(0, buff, muxPtr, Marshal.SizeOf(allDataBlocks.postCalData)) ==
						allDataBlocks.postCalDataFooter.crc)
				{
					// copy the Post-cal data and its deviation from the Pre-cal
					PrePostCalSpartan_v2_t precal = new PrePostCalSpartan_v2_t();
					precal.date        = allDataBlocks.postCalData.date;
					precal.sensitivity = allDataBlocks.postCalData.sensitivity;
					// Deviation is the post-cal sensitivity minus the pre-cal one, for example
					// 50.2 - 50.0 = 0.2. It uses whatever PreCal already holds, even when the
					// pre-cal block failed its checks in this pass.
					precal.deviation   = precal.sensitivity - record30.PreCal.sensitivity;

					record30.PostCal = precal;
					cnt++;
					elementValid = true;
				}

				errors = SetParseErrors(errors, ParseError.PostCal, elementValid);

				// calculate the final result (if all 8 file elements are valid, file is considered valid)
				result = (cnt == 8) ? ParseResult.Success : (cnt > 0) ? ParseResult.ParseError : ParseResult.CriticalError;
			}

			// When the record was of the wrong type, the defaults NoResult and None are returned.
			return (result, errors);
		}

	}
}

using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec.Base
{
	public abstract class TranslatorBase : ILanteNor
	{
		/// <summary>
		/// Initate actual file translation.
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns>Service reply to imbed in the final service reply and the UI.</returns>
		public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);

		/// <summary>
		/// Read the meta data from a meta json file if there is one
		/// </summary>
		/// <param name="filename">File path to look for a *.meta file near</param>
		/// <param name="record">record to update with meta data</param>
		/// <returns>GeneralInfo object if it exists with meta data</returns>
		public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename)
		{
			return ReadMetaData(record, filename, false);
		}

		/// <summary>
		/// Read the meta data from a meta json file if there is one and update then record model and info.
		/// </summary>
		/// <param name="filename">File path to look for a *.meta file near</param>
		/// <param name="record">record to update with meta data</param>
		/// <param name="deleteMetaFile">Option to delete the meta file after reading it, true for yes, false for no</param>
		/// <returns>GeneralInfo object if it exists with meta data</returns>
		public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename, bool deleteMetaFile)
		{
			GeneralInfo generalInfo = null;
			// The side-car file has the same base name as the data file with a ".meta" extension,
			// in the same folder.
			string metaFile = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
			try
			{
				if (File.Exists(metaFile))
				{
					// Read the JSON meta file
					var json = JObject.Parse(File.ReadAllText(metaFile));

					// A missing key gives an empty string rather than null.
					record.Model = (string)json?["Model"] ?? string.Empty;
					// The meter type is always worked out from the Model read from the meta file,
					// replacing any type already on the record.
					record.MeterType = LDConvert.GetMeterTypeFromModel(record.Model);
					record.SerialNumber = (string)json?["SerialNumber"] ?? string.Empty;
					record.FwVersion = (string)json?["FirmwareVersion"] ?? string.Empty;
					record.User = (string)json?["User"] ?? string.Empty;
					record.Location = (string)json?["Location"] ?? string.Empty;
					record.JobDescription = (string)json?["JobDescription"] ?? string.Empty;
					// The note is appended to the existing note, not replacing it, so reading the
					// same file twice repeats it.
					record.GenInfoNote += (string)json?["Note"] ?? string.Empty;

					generalInfo = new GeneralInfo
					{
						User = record.User ?? string.Empty,
						Location = record.Location ?? string.Empty,
						JobDescription = record.JobDescription ?? string.Empty,
						Note = record.GenInfoNote ?? string.Empty
					};

					if (deleteMetaFile)
					{
						// A failed delete is ignored so that the metadata already read is still
						// returned.
						try
						{
							File.Delete(metaFile);
						}
						catch (Exception)
						{
							// noop
						}
					}
				}
			}
			catch (Exception)
			{
				// noop
			}

			// Null when there is no meta file or it could not be read.
			return generalInfo;
		}

		/// <summary>
		/// Clear existing metadata, used when we have retrieved previous info (e.g. extracted from meta/report files)
		/// just after extraction to avoid writing the extracted data back out from the meter download
		/// </summary>
		/// <param name="filePath">File to clear the meta data from</param>
		/// <returns>If the file was successfully opened and there was metadata, return true, false otherwise</returns>
		public virtual bool ClearExistingMetadata(string filePath)
		{
			// The base class never clears anything; subclasses may override this.
			return false;
		}

		/// <summary>
		/// Construct GUID for File
		/// </summary>
		/// <returns>FileId generated from a certain file</returns>
		public string GetUniqueFileId(ILDRecord record)
		{
			return GetUniqueFileId(record.MeterType, record.SerialNumber, record.StartTimeSeconds, record.SequenceId);
		}

		/// <summary>
		/// Construct GUID for File
		/// </summary>
		/// <param name="type"></param>
		/// <param name="serial"></param>
		/// <param name="timeStamp"></param>
		/// <param name="sequenceId"></param>
		/// <returns>FileId generated from a certain file</returns>
		public string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId)
		{
			AgencyApproval agencyApproval = new AgencyApproval();
			return agencyApproval.GetUniqueFileId(type, serial, timeStamp, sequenceId);
		}
		
		/// <summary>
		/// Open a file without locking other processes out
		/// Read and Write sharing
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static FileStream OpenFile(string fileName)
		{
			FileStream fs = null;
			try
			{
				// Share read and write
				fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			catch (UnauthorizedAccessException)
			{
				// If read/write access is refused, the file is opened read-only instead, still
				// sharing read and write with other processes.
				fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}

			return fs;
		}

		public static ExportFileType GetExportFileType(string fileToTranslate)
		{
			// Matching is case-insensitive because the extension is lower-cased first.
			var extension = Path.GetExtension(fileToTranslate).ToLower();
			ExportFileType exportType;
			switch (extension)
			{
				case ".xlsx":
					exportType = ExportFileType.xlsx;
					break;
				case ".slmdl":
					exportType = ExportFileType.slmdl;
					break;
				case ".hvm2":
					exportType = ExportFileType.hvm2;
					break;
				case ".hvm1":
					exportType = ExportFileType.hvm1;
					break;
				case ".ld7":
					exportType = ExportFileType.ld7;
					break;
				case ".ldbin":
				// Any extension that is not recognised, including none, is treated as ldbin.
				default:
					exportType = ExportFileType.ldbin;
					break;
			}

			return exportType;
		}

		/// <summary>
		/// Return the type of translation required by this file.
		/// </summary>
		/// <param name="fileToTranslate">The absolute path to the specified file.</param>
		/// <returns></returns>
		public static TranslateType GetTranslateFileType(string fileToTranslate)
		{
			var extension = Path.GetExtension(fileToTranslate).ToLower();

			TranslateType fileType;
			switch (extension)
			{
				case ".slmdl":
					fileType = TranslateType.Slmdl;
					break;
				case ".hvm2":
					fileType = TranslateType.Hvm200;
					break;
				case ".hvm1":
					fileType = TranslateType.Hvm100;
					break;
				case ".ld7":
					fileType = TranslateType.Spartan;
					break;
				case ".ldbin":
					fileType = TranslateType.LDBin;
					break;
				case ".raw":
					fileType = TranslateType.HVM200Raw;
					break;
				// Unlike GetExportFileType, an extension that is not recognised gives Invalid
				// here.
				default:
					fileType = TranslateType.Invalid;
					break;
			}

			return fileType;
		}
	}
}

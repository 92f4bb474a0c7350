using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Environment;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public partial class PathProvider
	{
		public string ProgDataMisc(string fileName = "") =>
			GetProgDataPath("Misc", fileName);

		public string ProgDataData(string fileName = "") =>
			GetProgDataPath("Data", fileName);

		public string ProgDataPath(string fileName) => GetProgDataPath("", fileName);

		/// <summary>
		/// ".." goes one level above DefAppPath, to the shared company folder.
		/// </summary>
		public string ProgDataPcbRoot(string fileName) => GetProgDataPath("..", fileName);

		public virtual string Logs(string fileName) =>
			GetProgDataPath(Path.Combine("Logs", _ldEnvironment.ProcessName), fileName);

		public string LogsRoot(string fileName) => GetProgDataPath("Logs", fileName);

		public string Html(string fileName) => GetProgDataPath("Html", fileName);

		public string ProgramFiles(string subEntry = "")
		{
			// The Program Files path is built once and cached for later calls.
			if (string.IsNullOrEmpty(_progFiles))
			{
				// checking for [drive]\Program Files(x86) or [drive]\Program Files
				var root = _ldEnvironment.GetFolderPath(SpecialFolder.ProgramFiles);
				_progFiles = Path.Combine(root, "PCB Lornetro", "G4");
			}

			var retVal = _progFiles;

			if (!string.IsNullOrEmpty(subEntry))
			{
				retVal = Path.Combine(retVal, subEntry);
			}

			return retVal;
		}

		public string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false)
		{
			// System preference files and user setup files sit in separate subfolders under each
			// meter family.
			string path2 = isSys ? "pref" : "settng";
			string path = GetProgDataPath("Settings", "");
			string path1 = string.Empty;

			// Several meter types share one folder; any type not listed, including M831C, maps to
			// "831C".
			switch (meterType)
			{
			case MeterType.LxT:
				path1 = "LxT";
				break;
			case MeterType.LxTse:
				path1 = "LxTSE";
				break;
			case MeterType.M831:
				path1 = "831";
				break;
			case MeterType.HVM100:
			case MeterType.HVM200:
				path1 = "HVM";
				break;
			case MeterType.M730:
			case MeterType.M730IS:
			case MeterType.MWD730:
				path1 = "730";
				break;
			case MeterType.M821:
			case MeterType.M721:
			case MeterType.M821SE:
			case MeterType.M721SE:
			case MeterType.Pro616:
				path1 = "821";
				break;
			default:
				path1 = "831C";
				break;
			}

			path = Path.Combine(path, path1, path2);

			if (!_ldEnvironment.FolderExists(path))
			{
				_ldEnvironment.CreateDirectory(path);
			}

			return path;
		}
		public string LegacySetups(string fileName, MeterType meterType = MeterType.M831C) =>
			Path.Combine(GetSettingsPathByMeterType(meterType), fileName);

		public string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C) =>
			Path.Combine(GetSettingsPathByMeterType(meterType, true), fileName);

		public string Firmware(string filter = "")
		{
			var retVal = GetProgDataPath("Firmware", "");

			if (!string.IsNullOrEmpty(filter))
			{
				var files = _ldEnvironment.GetFileInfos(retVal, filter);

				// With no match the Firmware folder itself is returned instead of a file.
				if (files.Length > 0)
				{
					// The most recently written file matching the filter wins.
					retVal = files.OrderByDescending(f => f.LastWriteTime).Select(f => f.FullName)
						.FirstOrDefault();
				}
			}

			return retVal;
		}

		public string Docs(string fileName = "") =>
			GetProgDataPath("Documentation", fileName);

		public string Misc(string fileName) =>
			GetConfigurationPath("Misc", fileName);

		public string Setups(string fileName) =>
			GetConfigurationPath("Setups", fileName);

		public string Data(string fileName) =>
			GetDownloadDataPath("", fileName);

		/// <summary>
		/// Build path(s) for downloaded files (firmware, config files, setup files, pc data files, s/l data files, etc)
		///
		/// All files default to be downloaded to DefFilesPath
		///
		/// This function takes the options.json "Download Folder" option, if available, to modify that path
		/// and builds the full path based on the other function arguments
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private string GetDownloadDataPath(string folder, string fileName)
		{
			var downloadPath = DefFilesPath;

			// The user's download folder option is honoured only on Windows.
			if (_ldEnvironment?.IsWindows() ?? false)
			{
				downloadPath = Options?.GetPath(@"Options", "DownloadFolder", DefFilesPath) ?? DefFilesPath;
			}

			var retVal = Path.Combine(downloadPath, folder, fileName);
			var dir = Path.GetDirectoryName(retVal);

			try
			{
				if (!_ldEnvironment.FolderExists(dir))
				{
					_ldEnvironment.CreateDirectory(dir);
				}

				// Listing the directory checks that it is readable as well as present.
				_ldEnvironment.GetDirectories(dir);
			}
			catch
			{
				// Reset download folder option and retry
				// Guards against user changing the path to an inaccessible location and bricking the app
				// Ex : Changing the path to D:/ on laptops that don't have a secondary hard drive
				if (downloadPath != DefFilesPath && Options != null)
				{
					Options.Set("Options", "DownloadFolder", DefFilesPath);
					// The retry runs once with the default folder, which does not reach this
					// branch again, so recursion stops.
					retVal = GetDownloadDataPath(folder, fileName);
				}
			}

			return retVal;
		}

		/// <summary>
		/// Based off of DownloadData path, but uses the "Config Folder" option, falling back to the "Download Folder" option
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private string GetConfigurationPath(string folder, string fileName)
		{
			var configPath = DefFilesPath;

			if (_ldEnvironment?.IsWindows() ?? false)
			{
				// The config folder option falls back to the download folder option, then to
				// DefFilesPath.
				configPath = Options?.GetPath("Options", "ConfigFolder",
						Options.GetPath("Options", "DownloadFolder", DefFilesPath)) ??
					DefFilesPath;
			}

			var retVal = Path.Combine(configPath, folder, fileName);
			folder = Path.GetDirectoryName(retVal);

			if (!_ldEnvironment.FolderExists(folder))
			{
				_ldEnvironment.CreateDirectory(folder);
			}

			return retVal;
		}

		public string GetCefCachePath() => GetProgDataPath("CEF", "Cache");

		// Helper function that builds a path below DefAppPath and makes sure its directory exists
		// If the directory does not exist, it is created
		public string GetProgDataPath(string folder, string fileName)
		{
			string retVal = Path.Combine(DefAppPath, folder, fileName);
			// With no file name the whole path is treated as a directory; otherwise only its
			// parent is created.
			folder = string.IsNullOrEmpty(fileName) ? retVal : Path.GetDirectoryName(retVal);

			// Failures to create the folder are swallowed, so callers still get a path that may
			// not exist.
			try
			{
				if (!_ldEnvironment.FolderExists(folder))
					_ldEnvironment.CreateDirectory(folder);
			}
			catch
			{
			}

			return _ldEnvironment.GetFullPath(retVal);
		}

		public string VersionedFileIndexPath()
		{
			// Debug builds read the index next to the running executable instead of program data.
			if (_ldEnvironment.Debug)
			{
				return Path.Combine(_ldEnvironment.ProcessLocation, VersionedFileIndexName);
			}

			return ProgDataMisc(VersionedFileIndexName);
		}

		public string OptionsFilePath()
		{
			return ProgDataMisc(@"Options.json");
		}

		// null/empty string is fine as default arg to env var function
		public string Locale(string lang = "")
		{
			var result = ResolveHLDLocalePath();

			if (!string.IsNullOrEmpty(lang))
			{
				result = Path.Combine(result, $@"{"Strings"}_{lang}");
			}

			return result;
		}

		public string GetPathToMeterData()
		{
			return Data("");
		}

		// HLD Executable -- Directory is configurable, defaults to Program Files
		public string Hld(string fileName)
		{
			// A command-line path overrides everything; in debug an environment variable comes
			// next, then Program Files (x86).
			var result = _ldEnvironment.GetNamedArgument(NamedCommandLineArg.HldPath);

			if (string.IsNullOrEmpty(result))
			{
				if (_ldEnvironment.Debug)
				{
					string progPath = _ldEnvironment.GetEnvironmentVariable("LDDaemonDir");

					if (!string.IsNullOrEmpty(progPath))
						result = Path.Combine(progPath, "bin", "Win32", "Debug");
				}

				if (string.IsNullOrEmpty(result))
				{
					result = Path.Combine(_ldEnvironment.GetFolderPath(SpecialFolder.ProgramFilesX86),
						"PCB Lornetro", "HLD");
				}
			}

			result = Path.Combine(result, fileName);

			Log?.Write(LogLevel.DebugMedium, () => $@"Hld path: {result}");

			return result;
		}

		public string HldResource(string fileName = "")
		{
			var result = _ldEnvironment.GetNamedArgument(NamedCommandLineArg.HldResourcePath);

			if (string.IsNullOrEmpty(result))
			{
				if (_ldEnvironment.Debug)
				{
					string progPath = _ldEnvironment.GetEnvironmentVariable("LDDaemonDir");

					if (!string.IsNullOrEmpty(progPath))
						result = Path.Combine(progPath, "HttpLD", "Resources");
				}

				if (string.IsNullOrEmpty(result))
				{
					result = Path.Combine(_ldEnvironment.GetFolderPath(SpecialFolder.CommonApplicationData),
						"PCB Lornetro", "HLD", "Resources");
				}
			}

			result = Path.Combine(result, fileName);
			return result;
		}

		public string ResolveHLDLocalePath()
		{
			var found = false;

			//Find first level with the locales folder, such that html don't have to serve from the ../ to get the actual localization files
			var startingPath = HldResource();
			var searchPath = startingPath;
			var path = string.Empty;

			// while we haven't found the locales folder and we aren't at the root, search
			while (!found && Path.GetPathRoot(searchPath) != searchPath)
			{
				path = Path.Combine(searchPath, "locale");

				if (_ldEnvironment.FolderExists(path))
				{
					found = true;
				}

				searchPath = Path.GetDirectoryName(searchPath);
			}

			// With no locale folder found, the path root is returned instead.
			if (!found)
			{
				path = searchPath;
			}

			return path;
		}
	}
}

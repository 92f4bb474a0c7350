/*
 * Turns relative names into DataStore objects by asking the injected IPathProvider for the full
 * path of each kind of location. Each call builds a new DataStore, so each one has its own mutex
 * and watcher state. GetStream, GetString and Exists work on raw paths without a DataStore, and
 * GetResourceStream finds bundled resources.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class DataStoreProvider : IDataStoreProvider
	{
		private readonly IPathProvider _pathProvider;

		[PreferredConstructor]
		public DataStoreProvider(IPathProvider pathProvider, ILdEnvironment ldEnvironment)
		{
			_pathProvider = pathProvider;
		}

		public IDataStore Misc(string path)
		{
			return new DataStore(_pathProvider.Misc(path));
		}

		public IDataStore ProgDataMisc(string path)
		{
			return new DataStore(_pathProvider.ProgDataMisc(path));
		}

		public IDataStore ProgDataPath(string path)
		{
			return new DataStore(_pathProvider.ProgDataPath(path));
		}

		public IDataStore ProgDataPcbRoot(string path)
		{
			return new DataStore(_pathProvider.ProgDataPcbRoot(path));
		}

		public IDataStore Data(string path)
		{
			return new DataStore(_pathProvider.Data(path));
		}

		public IDataStore Docs(string path)
		{
			return new DataStore(_pathProvider.Docs(path));
		}

		public IDataStore Firmware(string path)
		{
			return new DataStore(_pathProvider.Firmware(path));
		}

		public IDataStore CreateDataStore(string path, string name)
		{
			// Joins the folder and file name, then hands off to the single-path overload.
			return CreateDataStore(Path.Combine(path, name));
		}

		public IDataStore OldMisc(string path)
		{
			// Same location as ProgDataMisc.
			return ProgDataMisc(path);
		}

		public string GetPathToSetups(string type)
		{
			return _pathProvider.Setups(type);
		}

		public string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C)
		{
			return _pathProvider.LegacySetups(type, meterType);
		}

		public IPathProvider GetPathProvider()
		{
			return _pathProvider;
		}

		public IDataStore VersionedFileIndexFile()
		{
			return new DataStore(_pathProvider.VersionedFileIndexPath());
		}

		public IEnumerable<IDataStore> Locales()
		{
			string text = _pathProvider.Locale("");
			// The folder is created if absent, because Directory.GetFiles throws on a missing
			// directory.
			if (!Directory.Exists(text))
			{
				Directory.CreateDirectory(text);
			}
			// The query is lazy, so each enumeration creates fresh DataStore instances, one per
			// file.
			return from fn in Directory.GetFiles(text)
				select new DataStore(fn);
		}

		public IDataStore CreateDataStore(string fullName)
		{
			return new DataStore(fullName);
		}

		public Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate)
		{
			return new NotifyingFileStream(fullName, mode);
		}

		public string GetString(string fullName)
		{
			return File.ReadAllText(fullName);
		}

		public Stream GetResourceStream(string name)
		{
			Stream stream = null;
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			// First looks for a loose file in a Resources folder beside the entry assembly.
			string text = Path.Combine(Path.GetDirectoryName(entryAssembly.Location), "Resources", name);
			try
			{
				if (File.Exists(text))
				{
					stream = new FileStream(text, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
			}
			finally
			{
				// When no file was found, falls back to the first embedded resource whose name
				// ends with "." plus the name, so "en.json" matches "App.Resources.en.json".
				// Returns null when neither is found. An exception from opening the file still
				// propagates after this block.
				if (stream == null)
				{
					text = (from n in entryAssembly.GetManifestResourceNames()
						where n.EndsWith("." + name)
						select n).FirstOrDefault();
					if (text != null)
					{
						stream = entryAssembly.GetManifestResourceStream(text);
					}
				}
			}
			return stream;
		}

		public bool Exists(string path)
		{
			return File.Exists(path);
		}
	}
}

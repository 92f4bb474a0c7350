using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Locates stores by file role; callers pass paths or names, not role directories.
    /// </summary>
    public interface IDataStoreProvider
    {
        IPathProvider GetPathProvider();

        /// <summary>
        /// Gets the miscellaneous file using the provided file path.
        /// </summary>
        /// <param name="path">
        /// The path of the miscellaneous file to get.
        /// </param>
        /// <returns>
        /// <see cref="IDataStore"/>: the resulting DataStore representing the file.
        /// </returns>
        IDataStore Misc(string path);

        /// <summary>
        /// Gets the data file using the provided file path.
        /// </summary>
        /// <param name="path">
        /// The path of the data file to get.
        /// </param>
        /// <returns>
        /// <see cref="IDataStore"/>: the resulting DataStore representing the file.
        /// </returns>
        IDataStore Data(string path);

        IDataStore OldMisc(string path);

        /// <summary>
        /// Returns a directory path string rather than a store.
        /// </summary>
        string GetPathToSetups(string type);

        IDataStore ProgDataMisc(string path);

        IDataStore Docs(string path);

        /// <summary>
        /// Takes no path, so the provider alone fixes where this index file lives.
        /// </summary>
        IDataStore VersionedFileIndexFile();

        /// <summary>
        /// Gets the firmware binary using the provided file name.
        /// </summary>
        /// <param name="fileName">
        /// The name of the firmware binary to get. Provide only the file name.
        /// </param>
        /// <returns>
        /// <see cref="IDataStore"/>: the resulting file.
        /// </returns>
        IDataStore Firmware(string fileName);

        /// <summary>
        /// Creates the data store using the provide path and file name.
        /// </summary>
        /// <param name="path">
        /// The full path to the directory that will hold the file.
        /// </param>
        /// <param name="name">
        /// The name of the file.
        /// </param>
        /// <returns>
        /// <see cref="IDataStore"/>: the resulting instance of DataStore.
        /// </returns>
        IDataStore CreateDataStore(string path, string name);

        /// <summary>
        /// Creates the data store using the provided full file name.
        /// </summary>
        /// <param name="fullName">
        /// The full name of the file, including path.
        /// </param>
        /// <returns>
        /// <see cref="IDataStore"/>: the resulting instance of DataStore.
        /// </returns>
        IDataStore CreateDataStore(string fullName);

        /// <summary>
        /// Yields one store per locale file.
        /// </summary>
        IEnumerable<IDataStore> Locales();

        Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate);

        string GetString(string fullName);

        /// <summary>
        /// Omitting meterType always selects MeterType.M831C; callers for other meter types must
        /// pass theirs.
        /// </summary>
        string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C);

        IDataStore ProgDataPath(string path);

        IDataStore ProgDataPcbRoot(string path);

        /// <summary>
        /// Checks a path without creating a store for it.
        /// </summary>
        bool Exists(string path);

        /// <summary>
        /// The name identifies an embedded resource, not a file path.
        /// </summary>
        Stream GetResourceStream(string name);
    }
}

using System;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Disposable, so whoever obtains a store should dispose it when finished.
    /// </summary>
    public interface IDataStore : IDisposable
    {
        string FullPath { get; }

        DateTime LastWriteTime { get; }

        /// <summary>
        /// Must be thrown when the file stored has changed. (Another process might have edited the file that is loaded in this process.)
        /// </summary>
        event Func<IDataStore, Task> Changed;

        string Read();

        bool Write(string content);

        void Delete();

        bool Exists();

        bool Move(string newPath);

        /// <summary>
        /// Defaults to read-only access; pass a write access to change the file through the stream.
        /// </summary>
        Stream GetStream(FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.Read);

        void MonitorFile();
    }
}

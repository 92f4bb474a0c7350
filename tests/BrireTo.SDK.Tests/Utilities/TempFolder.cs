using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.Tests.Utilities
{
    /// <summary>
    /// A temporary folder, deleted on dispose, holding the program-data and documents folders of
    /// a PathProvider, with the data stores and options over them.
    /// </summary>
    internal sealed class TempFolder : IDisposable, IBuigalneRo
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "sdk-test-" + Guid.NewGuid().ToString("N"));

        public string Version => "1.2.3";

        public LdEnvironment Env { get; }

        public PathProvider Paths { get; }

        public DataStoreProvider Stores { get; }

        public TempFolder(params string[] args)
        {
            Env = new LdEnvironment(new NoOpFileSystemHelper(), this, args);
            Paths = new PathProvider(Path.Combine(Root, "app"), Path.Combine(Root, "docs"));
            Stores = new DataStoreProvider(Paths, Env);
        }

        public OptionsFileManager NewOptions() => new OptionsFileManager(Stores, Env);

        public void Dispose()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}

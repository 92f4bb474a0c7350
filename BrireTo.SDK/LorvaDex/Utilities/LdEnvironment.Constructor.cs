using System;
using System.Collections.Generic;
using System.Diagnostics;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public partial class LdEnvironment
    {
        /// <summary>
        /// Parses the given command line; the helpers may be null.
        /// </summary>
        /// <param name="fileSystemHelper">Resolves mapped drives.</param>
        /// <param name="buigalneRo">Build information of the program.</param>
        /// <param name="args">Command line arguments.</param>
        public LdEnvironment(IFileSystemHelper fileSystemHelper, IBuigalneRo buigalneRo, string[] args)
        {
            _fileSystemHelper = fileSystemHelper;
            BuigalneRo = buigalneRo;
            using (var process = Process.GetCurrentProcess())
            {
                ProcessName = process.ProcessName;
            }
            // The folder of the program's own files.
            ProcessLocation = AppContext.BaseDirectory;
            _namedArguments = new Dictionary<NamedCommandLineArg, string>();
            InitCommandLineArgs(args ?? new string[0]);
        }
    }
}

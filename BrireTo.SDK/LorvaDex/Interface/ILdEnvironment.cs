/*
 * Gathers what the program reads from its surroundings behind one interface. This covers the
 * command line arguments and the settings taken from them, such as service toggles, upload retries
 * and block size. It also covers the operating system check, special and other folders,
 * environment variables, the process's name and location, build info and the clock.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The process's command line, operating system, folders, environment and clock.
    /// </summary>
    public interface ILdEnvironment
    {
        bool InManufacturing { get; }

        string[] CommandLineArgs { get; }

        bool Debug { get; }

        string ConnectionServiceName { get; }

        string AutomationServiceName { get; }

        bool FinalizeInstall { get; }

        uint FileUploadRetries { get; }

        uint FileUploadBlockSize { get; }

        bool SkipPreBoot { get; }

        bool ShowRecalcSection { get; }

        ServiceToggle EnableConnService { get; }

        ServiceToggle EnableAutomationService { get; }

        /// <summary>
        /// Now and UtcNow come through the interface, so each implementation decides what time the
        /// SDK reads.
        /// </summary>
        DateTime Now { get; }

        DateTime UtcNow { get; }

        string ProcessName { get; }

        string ProcessLocation { get; }

        IBuigalneRo BuigalneRo { get; }

        string ConvertMappedDrivePaths(string path);

        string GetNamedArgument(NamedCommandLineArg argName);

        bool IsWindows();

        string GetEnvironmentVariable(string name);

        string GetFolderPath(Environment.SpecialFolder folder);

        bool FolderExists(string path);

        void CreateDirectory(string path);

        string[] GetDirectories(string path);

        FileInfo[] GetFileInfos(string path, string filter);

        string GetFullPath(string path);
    }
}

using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using System.IO;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public partial class LdEnvironment : ILdEnvironment
    {
        /// <summary>
        /// Indicates if the app is in manufacturing mode
        /// </summary>
        public bool InManufacturing { get; set; }
        /// <summary>
        /// Indicates if the app is in engineering mode
        /// </summary>
        public bool InEngineering { get; set; }
        /// <summary>
        /// A copy of the parsed command line arguments.
        /// </summary>
        public string[] CommandLineArgs { get; private set; }
        /// <summary>
        /// Access to whether certain debug/dev features should be enabled/displayed.
        /// </summary>
        public bool Debug { get; private set; }
        /// <summary>
        /// Load the commands, firmware versions, and languages from the local app directory
        /// </summary>
        public bool LoadLocal { get; private set; }
        /// <summary>
        /// Changes to the name of the service used for connection.
        /// </summary>
        public string ConnectionServiceName => GetNamedArgument(NamedCommandLineArg.ConnectionServerName);
        /// <summary>
        /// Changes to the name of the service used for automation.
        /// </summary>
        public string AutomationServiceName => GetNamedArgument(NamedCommandLineArg.AutomationServerName);
        /// <summary>
        /// Skips migration steps, forcing them to not run until restart. This allows them
        /// to run in the app itself, instead of a separate exe, and thus be able to await
        /// the asynchronous movements of files.
        /// </summary>
        public bool FinalizeInstall { get; private set; }
        /// <summary>
        /// Number of retries for a file upload.
        /// </summary>
        public uint FileUploadRetries { get; private set; }
        /// <summary>
        /// Block size used for a file upload.
        /// </summary>
        public uint FileUploadBlockSize { get; private set; }
        /// <summary>
        /// This is used to skip the prebooted check because we updated the device
        /// for the preboot, and so now we're not in prebooted mode. (8034)
        /// </summary>
        public bool SkipPreBoot { get; private set; }
        /// <summary>
        /// Shows the LNs Recalc Section
        /// </summary>
        public bool ShowRecalcSection { get; internal set; }
        /// <summary>
        /// Changes whether or not the connection service is trying to autostart.
        /// </summary>
        public ServiceToggle EnableConnService { get; internal set; }
        /// <summary>
        /// Changes whether or not the automation service is trying to autostart.
        /// </summary>
        public ServiceToggle EnableAutomationService { get; internal set; }
        /// <summary>
        /// Tells us to ping the pole's server for its current pole firmware so we can
        /// determine if the user wants to download a new pole firmware version
        /// </summary>
        public bool AllowPoleAutoDownload { get; internal set; }

        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// Related LD Model types to new firmware versions.
        /// For LD Services to use when downloading latest firmware for the app
        /// </summary>
        public Dictionary<MeterType, string> TargetFirmwareVersions { get; set; }

        /// <summary>
        /// SimpleIoc uses this constructor and feeds it the process's own command line.
        /// </summary>
        [PreferredConstructor]
        public LdEnvironment(IFileSystemHelper fileSystemHelper, IBuigalneRo buigalneRo)
            : this(fileSystemHelper, buigalneRo, Environment.GetCommandLineArgs())
        {
        }
        public LdEnvironment() : this (null, null)
        {
        }
        /// <summary>
        /// Parses the command line arguments for known flags and values.
        /// </summary>
        /// <param name="args">Commandline arguments</param>
        private void InitCommandLineArgs(string[] args)
        {
            // Must run before parsing: ParseNamedArguments reads CommandLineArgs, which this sets.
            CleanCommandLineArgs(args);
            ParseCommandLineArgs();
        }
        /// <summary>
        /// Sets all LNs variables based on the command line args.
        /// </summary>
        private void ParseCommandLineArgs()
        {
            // Named arguments have to be parsed first, because the service-name flags below are
            // built from ConnectionServiceName and AutomationServiceName, which read
            // _namedArguments.
            List<string> remainingArgs = ParseNamedArguments();
            if (GetNamedArgument(NamedCommandLineArg.FileUploadRetries, out uint uploadRetryCount))
            {
                FileUploadRetries = uploadRetryCount;
            }
            if (GetNamedArgument(NamedCommandLineArg.FileUploadBlockSize, out uint blockSize))
            {
                FileUploadBlockSize = blockSize;
            }
            // remainingArgs is all lower case, so each flag is lowered before comparing; the flags
            // written in lower case already skip that call.
            SkipPreBoot = remainingArgs.Contains("--skipPreboot".ToLower());
            ShowRecalcSection = remainingArgs.Contains("-testLNsRecalc".ToLower());
            AllowPoleAutoDownload = remainingArgs.Contains("--testAutoDownloadFromPole".ToLower());
            Debug = remainingArgs.Contains("-debug");
            LoadLocal = remainingArgs.Contains("-loadlocal");
            FinalizeInstall = remainingArgs.Contains("--finalizeinstall");
            // Disable beats enable when both are given; if neither is given the toggle keeps its
            // earlier value.
            if (remainingArgs.Contains(("--disable" + ConnectionServiceName).ToLower()))
            {
                EnableConnService = ServiceToggle.Disable;
            }
            else if(remainingArgs.Contains(("--enable" + ConnectionServiceName).ToLower()))
            {
                EnableConnService = ServiceToggle.Enable;
            }
            if (remainingArgs.Contains(("--disable" + AutomationServiceName).ToLower()))
            {
                EnableAutomationService = ServiceToggle.Disable;
            }
            else if (remainingArgs.Contains(("--enable" + AutomationServiceName).ToLower()))
            {
                EnableAutomationService = ServiceToggle.Enable;
            }
        }
        /// <summary>
        /// Parses select arguments into a dictionary. This allows us to get numbers out
        /// of the arguments, for instance, and not just hold a simple flag.
        /// </summary>
        /// <returns>All arguments that did not parse into the dictionary.</returns>
        private List<string> ParseNamedArguments()
        {
            // Walks the args as key/value pairs: an arg matching a named key makes the next arg
            // its value. A key left at the end with no value is dropped.
            bool getValue = false;
            List<string> remainingArgs = new List<string>();

            NamedCommandLineArg key = NamedCommandLineArg.Unknown;
            Dictionary<string, NamedCommandLineArg> possibleKeys = new Dictionary<string, NamedCommandLineArg>();

            // Populate the dictionary for fast matching of our named arguments,
            // converting the display strings to lowercase in order to be able
            // to set and forget that conversion.
            foreach (var argKey in Enum.GetValues(typeof(NamedCommandLineArg)))
            {
                // Add throws if two enum values share the same display string once lowered.
                possibleKeys.Add(((NamedCommandLineArg)argKey).GetDisplayString().ToLower(), (NamedCommandLineArg)argKey);
            }
            foreach (string arg in CommandLineArgs)
            {
                if (getValue == true)
                {
                    // This arg is a value

                    // Add the value to the dictionary.
                    _namedArguments.Add(key, arg);
                    getValue = false;
                    // We don't care about the value, though, so do not add
                    // it to the remaining args.
                }
                else if (possibleKeys.TryGetValue(arg.ToLower(), out key))
                {
                    // This arg is probably a key.

                    // This value would be added to the dictionary when found.
                    getValue = true;
                    // Its value is redundant, no need to add.
                }
                else
                {
                    // This arg is just a flag. We don't really need to do anything with it.
                    remainingArgs.Add(arg.ToLower());
                }
            }
            return remainingArgs;
        }
        /// <summary>
        /// Joins the args and splits them again on '|', ',' and '"',
        /// trimming each of them.
        /// </summary>
        /// <param name="args"></param>
        private void CleanCommandLineArgs(string[] args)
        {
            char[] splitChars = new char[]
            {
                '|',
                ',',
                '"'
            };
            string allArgs = string.Join("|", args);
            // A space before "-" counts as a separator, so one arg holding several options is
            // broken apart.
            allArgs = allArgs.Replace(" -", "|-");
            CommandLineArgs = allArgs.Split(splitChars, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
        }

        /// <summary>
        /// Changes "Z:\Folder" to "C:\Users\User1" if a drive mapping exists.
        /// </summary>
        /// <param name="path">path to convert</param>
        /// <returns>path with mapped drives converted to fixed</returns>
        public string ConvertMappedDrivePaths(string path)
        {
            if (Path.IsPathRooted(path) && !path.StartsWith(@"\"))
            {
                // We have a drive letter mapping. See what it points to.
                string root = Path.GetPathRoot(path);
                string rootLowered = root.ToLower();
                if (_fileSystemHelper != null && !Environment.GetLogicalDrives().Any(d => d.ToLower() == rootLowered))
                {
                    // Does the .net framework itself know about this mapping?
                    var replacement = _fileSystemHelper.GetMappedDrivePath(rootLowered.Substring(0, 1));
                    if (!string.IsNullOrEmpty(replacement))
                    {
                        // Replace changes every match of the root text in the path, not only the
                        // leading one.
                        path = path.Replace(root, replacement);
                    }
                }
            }
            return path;
        }

        #region Named Args

        private Dictionary<NamedCommandLineArg, string> _namedArguments;

        /// <summary>
        /// Returns the named valued command line argument by name.
        /// 
        /// Defaults to the known default value.
        /// </summary>
        /// <param name="argName">The name of the argument to get the value of.</param>
        /// <returns>The parsed value of the argument.</returns>
        public string GetNamedArgument(NamedCommandLineArg argName)
        {
            if (!_namedArguments.TryGetValue(argName, out string value))
            {
                value = argName.GetDefaultValueString();
            }
            return value;
        }

        /// <summary>
        /// Returns the named valued command line argument by name.
        /// 
        /// Defaults to the known default value.
        /// </summary>
        /// <param name="argName">The name of the argument to get the value of.</param>
        /// <param name="value">The parsed value of the argument.</param>
        /// <returns>Whether the value was retrieved successfully (part of the C# numeric.TryParse convention).</returns>
        public bool GetNamedArgument(NamedCommandLineArg argName, out int value)
        {
            if (!_namedArguments.TryGetValue(argName, out string strValue))
            {
                strValue = argName.GetDefaultValueString();
            }
            return int.TryParse(strValue, out value);
        }

        /// <summary>
        /// Returns the named valued command line argument by name.
        /// 
        /// Defaults to the known default value.
        /// </summary>
        /// <param name="argName">The name of the argument to get the value of.</param>
        /// <param name="value">The parsed value of the argument.</param>
        /// <returns>Whether the value was retrieved successfully (part of the C# numeric.TryParse convention).</returns>
        public bool GetNamedArgument(NamedCommandLineArg argName, out uint value)
        {
            if (!_namedArguments.TryGetValue(argName, out string strValue))
            {
                strValue = argName.GetDefaultValueString();
            }
            return uint.TryParse(strValue, out value);
        }

        #endregion

        #region OS

        /// <summary>
        /// Returns true if the OS is Windows
        /// </summary>
        public bool IsWindows()
        {
            return OSHelpers.IsWindows();
        }

        /// <summary>
        /// Returns true if the OS is MacOS
        /// </summary>
        public bool IsMacOS()
        {
            return OSHelpers.IsMacOS();
        }

        /// <summary>
        /// Returns true if the OS is Linux
        /// </summary>
        public bool IsLinux()
        {
            return OSHelpers.IsLinux();
        }

        /// <summary>
        /// Returns true if the OS is Windows 10 or greater
        /// </summary>
        public bool IsWindows10OrGreater()
        {
            return OSHelpers.IsWindows10OrGreater();
        }

        /// <summary>
        /// Get the verion of the operating system this app is running on.
        /// </summary>
        /// <returns></returns>
        public (string OsPlatform, int Major, int Minor, int ServicePack) GetOSVersion()
        {
            return OSHelpers.GetOSVersion();
        }
        #endregion

        #region Environment info

        public string ProcessName { get; }

        public string ProcessLocation { get; }

        public bool Is64BitOs => Environment.Is64BitOperatingSystem;

        public bool Is64BitProcess => Environment.Is64BitProcess;

        public IBuigalneRo BuigalneRo { get; }

        public string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
        #endregion

        #region IO operations

        public bool FolderExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public FileInfo[] GetFileInfos(string path, string filter)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            return directory.GetFiles(filter);
                
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        private readonly IFileSystemHelper _fileSystemHelper;

        #endregion
    }
}

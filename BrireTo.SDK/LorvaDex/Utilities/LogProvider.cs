using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// This class provides a way to log items to and retrieve from logs.
    /// </summary>
    public class LogProvider : ILogProvider
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pathProvider">A class that will provide the file paths.</param>
        /// <param name="options">This class provides access to read and write logging properties.</param>
        public LogProvider(IPathProvider pathProvider, IPersistenceManager options)
        {
            _pathProvider = pathProvider;
            // Passing an empty name yields the log folder itself, which is created up front so the
            // purge below has a folder to scan.
            _rootFolder = pathProvider.Logs("");
            Directory.CreateDirectory(_rootFolder);
            _options = options;
            // Categories with no level of their own fall back to this default, and logging stays
            // off when nothing is configured.
            _defaultLogLevel = _options.Get<LogLevel>("Logging", "LogLevel", LogLevel.Off);
            WriteAllLoggingToConsole = _options.Get<bool>("Logging", "WriteToConsoleToo", false);
            // Subscribing before the purge means a change to the options after construction
            // refreshes every log already created.
            _options.OptionsChanged += Options_OptionsChanged;
            // Purging runs once per provider, so old files are removed only when a provider is
            // constructed.
            PurgeOldLogs();
        }

        /// <summary>
        /// The format that date and time are written to a log.
        /// </summary>
        const string s_logDateTimeStampFormat = "yy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// This class provides access to reading and writing logging properties.
        /// </summary>
        private IPersistenceManager _options;

        /// <summary>
        /// Indicates if items should be written to the console too.
        /// </summary>
        public bool WriteAllLoggingToConsole { get; set; }

        /// <summary>
        /// Reloads the log levels and the console setting when the options change.
        /// </summary>
        private void Options_OptionsChanged(object sender, OptionChangeType e)
        {
            foreach (var kvp in _logs)
            {
                // A category whose setting has been removed gets a null level, which makes it
                // follow the default again instead of keeping a stale value.
                if (_options.TryGet<LogLevel>("Logging", kvp.Key.ToString(), out LogLevel level))
                {
                    kvp.Value.Level = level;
                }
                else
                {
                    kvp.Value.Level = null;
                }
            }
            // This reads the default after the loop, but each log's Level getter reads it when
            // called, so the order doesn't matter.
            _defaultLogLevel = _options.Get<LogLevel>("Logging", "LogLevel", LogLevel.Off);
            WriteAllLoggingToConsole = _options.Get<bool>("Logging", "WriteToConsoleToo", false);
        }

        /// <summary>
        /// This dictionary stores all the dynamically created logs.
        /// </summary>
        private Dictionary<LogType, LogFileWriter> _logs = new Dictionary<LogType, LogFileWriter>();

        /// <summary>
        /// The default log level for dynamically created logs.
        /// </summary>
        private LogLevel _defaultLogLevel = LogLevel.Off;

        private readonly IPathProvider _pathProvider;
        private readonly string _rootFolder;

        /// <summary>
        /// This class writes log items to a text file.
        /// </summary>
        class LogFileWriter : ILogFile
        {
            private string _path;
            private object _lock;

            /// <summary>
            /// The current ilog level for this log.
            /// </summary>
            private LogLevel? _level = LogLevel.Off;
            /// <summary>
            /// A null level means the writer follows the provider's current default, so a change to
            /// the default reaches every category without its own setting.
            /// </summary>
            public LogLevel? Level { get => _level ?? _parent._defaultLogLevel; set => _level = value; }
            public LogType Type { get; }

            private LogProvider _parent;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="path">The path to the log file.</param>
            /// <param name="type">The log type of this log.</param>
            /// <param name="level">The default log level.</param>
            public LogFileWriter(LogProvider parent, string path, LogType type, LogLevel? level)
            {
                // A path containing "UnitTesting" pins the level to Off, so such writers never
                // fall back to the default.
                if (path.Contains("UnitTesting")) level = LogLevel.Off;
                _path = path;
                Type = type;
                _lock = new object();
                _parent = parent;
                _level = level;
            }

            /// <summary>
            /// Writes a log item.
            /// </summary>
            /// <param name="level">The log level must be at least this high to write this item.</param>
            /// <param name="msg">The message to write.</param>
            public void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile)
            {
                // The string is wrapped in a function so that both overloads share one level check
                // and one write path.
                Write(level, () => msg, writeOutput);
            }

            /// <summary>
            /// Writes a log item.
            /// </summary>
            /// <param name="level">The log level must be at least this high to write this item.</param>
            /// <param name="msg">A function to use to get the message to write. This function will only be called
            /// if this log level is high enough to write the item.</param>
            public void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile)
            {
                string line = null;
                bool newFile = false;
                try
                {
                    lock (_lock)
                    {
                        // The message function only runs when the level passes, so expensive
                        // messages cost nothing while the log is filtered out.
                        if (level <= Level)
                        {
                            // This is checked inside the lock so that only the writer that creates
                            // the file grants access to it.
                            newFile = !File.Exists(_path);
                            
                            // The file is opened and closed for every entry, so other processes
                            // can read or roll the file between writes.
                            using (var writer = File.AppendText(_path))
                            {
                                line = $"{DateTime.Now.ToString(s_logDateTimeStampFormat)} {msg()}";
                                writer.WriteLine(line);
                                writer.Flush();
                            }
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    var wtf = Path.GetDirectoryName(_path);
                    Directory.CreateDirectory(wtf);
                    // After the folder is created the write is retried once. A second
                    // DirectoryNotFoundException inside the retry escapes to the caller.
                    Write(level, msg, LogOutputType.LogFile);
                }
                finally
                {
                    if (newFile)
                        _path.GrantAccessToFile();
                }

                if (writeOutput.HasFlag(LogOutputType.Console) || _parent.WriteAllLoggingToConsole)
                {
                    // When the file write was skipped or failed, the message is built again, so
                    // the function may run twice.
                    Console.WriteLine(line ?? $"{DateTime.Now.ToString(s_logDateTimeStampFormat)} {msg()}");
                }
            }

            /// <summary>
            /// Writes an exception as a log item. The log level is default to Error because this method is generally
            /// only used when catching exceptions.
            /// </summary>
            /// <param name="ex">The exception to write to the log file.</param>
            /// <param name="level">The minimum log level to write this message.</param>
            public void Error(Exception ex, LogLevel level = LogLevel.Error)
            {
                Write(level, () => ex.ToFullExceptionString(int.MaxValue), LogOutputType.LogFile);
            }
        }

        /// <summary>
        /// Get ILog interface to a log file.
        /// </summary>
        /// <param name="type">The type of log to get.</param>
        /// <returns>A dynamically created object that implements the ILog interface.</returns>
        public ILogFile GetLog(LogType type)
        {
            if (!_logs.TryGetValue(type, out LogFileWriter lfw))
            {
                var today = DateTime.Now;
                // The month is not zero-padded, so March 2024 gives "GeneralLog_2024-3.txt". The
                // file name is fixed when the writer is first created, so a long run keeps writing
                // to the month it started in.
                var path = Path.Combine(_rootFolder, $"{type}_{today.Year}-{today.Month}.txt");
                lfw = new LogFileWriter(this,
                                        path, 
                                        type, 
                                        _options.TryGet("Logging", type.ToString(), out LogLevel level) ? level : (LogLevel?)null);
                // The dictionary is not locked, so concurrent first calls for the same type can
                // race here.
                _logs.Add(type, lfw);
            }

            return lfw;
        }

        /// <summary>
        /// Clean up log files older than the configured number of months.
        /// </summary>
        private void PurgeOldLogs()
        {
            const string s_key = "PurgeAgeMonths";
            bool writeLog = false;

            DateTime todayDate = DateTime.Now;

            // Read number of months before purging
            int monthOffset = _options.Get("Logging", s_key, 6);

            // In case user has set the months value too high ... which would add errors.
            if (monthOffset > 12)
            {
                // The age is capped at 12 months. A value of zero or less keeps its value, so
                // every file last written before now, or even later, counts as old.
                monthOffset = 12;
            }

            if (Directory.Exists(_rootFolder))
            {
                try
                {
                    foreach (var file in Directory.GetFiles(_rootFolder).Select(f=>new FileInfo(f)))
                    {
                        // The age is judged by last write time and not by the month in the file
                        // name. With 6 months on 2024-08-15, any file last written before
                        // 2024-02-15 is deleted.
                        if (file.LastWriteTime < todayDate.AddMonths(-monthOffset))
                        {
                            file.Delete();
                            writeLog = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            if (writeLog)
            {
                // The purge notice is written at Critical, but it still appears only if the
                // general log level lets Critical through.
                WriteLog(()=>$"Purged log files older than {todayDate.AddMonths(-monthOffset)}", LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
            }
        }

        /// <summary>
        /// A way for other library items to log to the general log.
        /// </summary>
        /// <param name="entry">The message to write to the log.</param>
        public void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical, LogOutputType writeOutput = LogOutputType.LogFile)
        {
            // The writeOutput argument is ignored, so console output here depends only on
            // WriteAllLoggingToConsole.
            GetLog(type).Write(logLevel, entry, LogOutputType.LogFile);
        }

        /// <summary>
        /// Write a log item when an exception is raised.
        /// </summary>
        /// <param name="ex">Exception raised.</param>
        public void Error(Exception ex, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical)
        {
            GetLog(type).Error(ex, logLevel);
        }

    }
}

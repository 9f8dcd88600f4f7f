/*
 * Writes timestamped lines to standard error and, once SetLogFolder has run, also appends them to
 * client.log in that folder. Level filters messages by enum order, and changing it raises
 * OnLogLevelChanged only when the value really changes. A single lock serializes the writes, so
 * lines from different threads do not interleave in the console or the file.
 */
using System;
using System.IO;

namespace Shared.Debug
{
    /// <summary>
    /// Levels from the most verbose to the quietest; a level shows every message at or above it.
    /// </summary>
    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public delegate void LogLevelChangedDelegate(LogLevel logLevel);

    /// <summary>
    /// Process-wide logger: writes each line at or above <see cref="Level"/> to the console and,
    /// once a folder is set, to the log file in it.
    /// </summary>
    public static class Log
    {
        public const string LogFileName = "client.log";

        private static readonly object Lock = new();
        /// <summary>
        /// Starts at Info, so Dump, Trace and Debug lines are dropped until Level is lowered.
        /// </summary>
        private static LogLevel _level = LogLevel.Info;

        public static event LogLevelChangedDelegate OnLogLevelChanged;

        public static string? LogFolder { get; private set; }

        public static string? LogFilePath => LogFolder == null ? null : Path.Combine(LogFolder, LogFileName);

        public static LogLevel Level
        {
            get => _level;
            set
            {
                if (_level == value)
                {
                    return;
                }
                _level = value;
                // Raised on the setter's thread. Setting the same level again raises nothing.
                OnLogLevelChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// True at Debug, Trace and Dump, because lower enum values are more verbose.
        /// </summary>
        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static bool IsTraceEnabled => Level <= LogLevel.Trace;

        public static void SetLogFolder(string folder)
        {
            // The folder and any missing parents are created first. If that throws, LogFolder
            // keeps its earlier value.
            Directory.CreateDirectory(folder);
            LogFolder = folder;
        }

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // With Level at Warn, an Info line (3 < 4) is dropped and an Error line passes.
            if (level < Level)
            {
                return;
            }
            // Local time with milliseconds, followed by the uppercased level name, such as [WARN].
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
            lock (Lock)
            {
                Console.Error.WriteLine(line);
                var path = LogFilePath;
                if (path == null)
                {
                    return;
                }
                try
                {
                    // The file is opened and closed for every line. An IOException, such as from a
                    // locked file, loses only the file copy of the line; other exceptions reach
                    // the caller.
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console still has the line.
                }
            }
        }
    }
}

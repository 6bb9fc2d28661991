// Stand-in for BepInEx.Logging: ManualLogSource and the one log every source writes to (standard output and
// BepInEx/LogOutput.log), as "[Level  : Source] message" lines.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>The shared log: every line goes to standard output and, once the loader has set it, to LogOutput.log.</summary>
    public static class Logger
    {
        static readonly object gate = new object();
        static StreamWriter file;

        /// <summary>Opens (truncating) the log file; later lines are appended to it too.</summary>
        public static void SetLogFile(string path)
        {
            lock (gate)
            {
                file?.Dispose();
                file = null;
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file = new StreamWriter(path, false) { AutoFlush = true };
            }
        }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        public static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ": " + source + "] " + data;
            lock (gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                file?.WriteLine(line);
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

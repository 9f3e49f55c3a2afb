// Stand-in for BepInEx's logging: LogLevel, ManualLogSource and the static Logger (console + LogOutput.log).
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();
        private static StreamWriter _file;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Stand-in only: the host names the log file (BepInEx/LogOutput.log); messages are appended to it. Null stops file logging.</summary>
        public static void SetLogFile(string path)
        {
            lock (Lock)
            {
                _file?.Dispose();
                _file = null;
                if (path == null) return;
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            // The level is padded to seven characters as in BepInEx, but the source name is not
            // padded, while BepInEx right-aligns it in ten.
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;
            lock (Lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                if (_file == null) return;
                try { _file.WriteLine(line); }
                catch (IOException) { }
            }
        }
    }
}

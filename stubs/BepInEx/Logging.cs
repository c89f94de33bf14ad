// Stand-in for BepInEx 6 (BepInEx.Logging): ManualLogSource writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object Lock = new object();
        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>Stand-in only: raised with every formatted line, so tests can watch the log.</summary>
        public static event Action<string> LineLogged;

        public void Log(LogLevel level, object data)
        {
            // The line as BepInEx's console and disk listeners write it.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (root != null && Directory.Exists(root))
                    File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
            }
            LineLogged?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

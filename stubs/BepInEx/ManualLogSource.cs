// Stand-in for BepInEx's log source: each line goes to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private static StreamWriter file;
        private static string filePath;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                // LogOutput.log starts afresh for each game root in this process, as it does at each game start.
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (path != filePath)
                {
                    file?.Dispose();
                    filePath = path;
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                }
                file.WriteLine(line);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

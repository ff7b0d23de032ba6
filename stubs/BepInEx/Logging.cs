// Stand-in for BepInEx.Logging.Logger and ManualLogSource (BepInEx loader host): log sources that
// write each line to the console as "[Level  :    Source] text".
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

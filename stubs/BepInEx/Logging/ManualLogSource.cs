// Stand-in for BepInEx 5 (BepInEx.Logging): a log source that writes BepInEx console-style lines to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? string.Empty;
        }

        public string SourceName { get; }

        public void LogFatal(object data) => Write("Fatal", data);
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);

        // BepInEx's console hides Debug lines by default.
        public void LogDebug(object data) { }

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (WriteLock)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
            }
        }
    }

    // The source BepInEx itself logs through ("[Error  :   BepInEx] ...").
    internal static class InternalLog
    {
        internal static readonly ManualLogSource Source = new ManualLogSource("BepInEx");
    }
}

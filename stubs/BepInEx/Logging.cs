// Stands in for the BepInEx loader's logging: lines to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;
using BepInEx.Bootstrap;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object gate = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        /// <summary>
        /// Writes straight to console and file; BepInEx's ManualLogSource instead raises LogEvent
        /// for its listeners.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ": " + SourceName + "] " + data;
            lock (gate)
            {
                Console.WriteLine(line);
                if (Chainloader.LogPath != null) File.AppendAllText(Chainloader.LogPath, line + Environment.NewLine);
            }
        }
    }
}

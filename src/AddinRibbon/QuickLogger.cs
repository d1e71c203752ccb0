/*
 * Appends lines with a level and a millisecond timestamp to one file in the settings folder; all
 * three levels go through a single method that serializes the appends.
 */
using System;
using System.IO;

namespace AddinRibbon
{
    /// <summary>Writes timestamped lines into its log file, once LogStart has named it; until then nothing is written.</summary>
    public static class QuickLogger
    {
        /// <summary>
        /// The lock keeps concurrent callers in this process from interleaving their appends.
        /// </summary>
        private static readonly object sync = new object();
        private static string logFile;

        public static void LogStart(string FileName)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(SettingsReader.ConfigFolder);
            logFile = Path.Combine(SettingsReader.ConfigFolder, FileName);
            LogInfo("Log started");
        }

        public static void LogInfo(string Message) => Log("INFO", Message);
        public static void LogWarning(string Message) => Log("WARNING", Message);
        public static void LogError(string Message) => Log("ERROR", Message);

        private static void Log(string level, string message)
        {
            if (logFile == null) return;
            lock (sync)
            {
                // Each call opens, appends to and closes the file, so every line is on disk as
                // soon as the call returns.
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}

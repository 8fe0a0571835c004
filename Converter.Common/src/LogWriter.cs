/*
 * Appends timestamped lines to log.txt in the application base directory. When CleanupLog is
 * called and the file has reached 5 MiB, it is moved to log_arch.txt, and the next write starts a
 * new log.txt.
 */
using System;
using System.IO;

namespace Converter.Common
{
    /// <summary>
    /// Запись в лог
    /// </summary>
    public static class LogWriter
    {
        private const string LogPath = "log.txt";
        private const string LogArchPath = "log_arch.txt";

        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes; a log of exactly this size is already moved.
        /// </summary>
        private const int LogArchMaxSizeBytes = 1024 * 1024 * 5;

        /// <summary>
        /// Добавить запись в лог
        /// </summary>
        public static void AddRecordToLog(string message)
        {
                string path = AppDomain.CurrentDomain.BaseDirectory + LogPath;
                StreamWriter sw;
                if (!File.Exists(path)) sw = new StreamWriter(path);
                else
                {
                    sw = File.AppendText(path);
                }
                using (sw)
                {
                    // DateTime.Now is formatted with the current culture, so the timestamp layout
                    // follows the machine's settings.
                    sw.WriteLine(DateTime.Now + " - " + message);
                }
        }

        public static void CleanupLog()
        {
            var logFile = AppDomain.CurrentDomain.BaseDirectory + LogPath;
            var logFileArch = AppDomain.CurrentDomain.BaseDirectory + LogArchPath;

            if (!File.Exists(logFile)) return;

            FileInfo fi = new FileInfo(logFile);
            if (fi.Length >= LogArchMaxSizeBytes)
            {
                // MoveTo fails if the target exists, so the older archive is deleted first and
                // only one is kept.
                if (File.Exists(logFileArch))
                {
                    File.Delete(logFileArch);
                }
                fi.MoveTo(logFileArch);
            }
        }
    }
}

/*
 * Appends timestamped lines to diagnostic.log in a SqlGuard folder under the user's application
 * data, and swallows every I/O error so logging can never break a caller. The static constructor
 * resolves the path, creates the folder and trims an oversized log once per process, before the
 * first write. Write serializes appends with a lock, and WriteEx expands an exception into two or
 * three lines.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SqlGuard.Ssms
{
    internal static class DiagLog
    {
        private static readonly string LogPath;
        private static readonly object WriteLock = new object();

        static DiagLog()
        {
            LogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SqlGuard",
                "diagnostic.log");

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                TrimLog();
            }
            catch { }
        }

        public static void Write(string message)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}";

                lock (WriteLock)
                {
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void WriteEx(string context, Exception ex)
        {
            Write($"ERROR [{context}] {ex.GetType().Name}: {ex.Message}");

            if (ex.InnerException != null)
            {
                Write($"  InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }

            // Newlines in the stack trace become " | ", so each exception keeps a fixed number of
            // log lines.
            Write($"  StackTrace: {ex.StackTrace?.Replace(Environment.NewLine, " | ")}");
        }

        /// <summary>
        /// Runs only from the static constructor. Once the file exceeds 500 lines it keeps the
        /// newest 400; for example, 650 lines are cut down to indexes 250 to 649.
        /// </summary>
        private static void TrimLog()
        {
            if (!File.Exists(LogPath)) return;

            var lines = File.ReadAllLines(LogPath);

            if (lines.Length > 500)
            {
                var keep = new string[400];
                Array.Copy(lines, lines.Length - 400, keep, 0, 400);
                File.WriteAllLines(LogPath, keep);
            }
        }
    }
}

using System;
using System.IO;

namespace SqlGuard.Core.Logging
{
    /// <summary>
    /// Piccolo append-to-file logger con timestamp UTC in formato ISO 8601.
    /// Non blocca mai: eventuali IOException vengono ingoiate per non rompere il parent flow.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly string _logFilePath;
        
        /// <summary>
        /// The path is not checked here; a null or invalid path only surfaces as a failure inside
        /// Append, which is swallowed.
        /// </summary>
        public FileLogger(string logFilePath)
        {
            _logFilePath = logFilePath;
        }
        
        public void LogError(string message, Exception ex)
        {
            Append($"[ERROR] {message}: {ex}");
        }
        
        public void LogInfo(string message)
        {
            Append($"[INFO] {message}");
        }
        
        private void Append(string line)
        {
            try
            {
                var dir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Each call reopens the file, so nothing stays locked between entries; concurrent
                // writers can still collide, and that entry is lost silently.
                File.AppendAllText(_logFilePath, $"{DateTime.UtcNow:o} {line}{Environment.NewLine}");
            }
            catch
            {
                // Swallow logger failures: mai rompere lo SSMS per un errore di log.
            }
        }
    }
}

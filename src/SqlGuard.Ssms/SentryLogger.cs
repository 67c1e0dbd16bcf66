/*
 * Adapts the core ILogger to SentryService, prefixing each error with this logger's context; info
 * messages are dropped.
 */
using System;
using SqlGuard.Core.Logging;

namespace SqlGuard.Ssms
{
    internal sealed class SentryLogger : ILogger
    {
        private readonly string _context;

        public SentryLogger(string context) { _context = context; }

        public void LogError(string message, Exception ex) =>
            SentryService.Capture(ex, _context + ": " + message);

        // Info messages are not reported.
        public void LogInfo(string message) { }
    }
}

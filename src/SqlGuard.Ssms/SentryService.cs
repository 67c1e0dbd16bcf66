/*
 * Reports exceptions to Sentry as hand-built JSON events posted over HTTP. Capture checks the
 * IsEnabled flag set by Init, then sends on the thread pool without waiting. BuildJson assembles
 * the event and uses ParseFrames to turn the .NET stack trace text into frames. Every failure
 * while building or posting is swallowed, so reporting never throws into the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlGuard.Ssms
{
    internal static class SentryService
    {
        private const string PublicKey = "<sentry-public-key>";

        private const string StoreUrl = "https://<sentry-org>.ingest.de.sentry.io/api/<sentry-project-id>/store/";

        /// <summary>
        /// Reporting is on by default until Init passes false.
        /// </summary>
        public static bool IsEnabled { get; private set; } = true;

        public static void Init(bool errorReportingEnabled = true)
        {
            IsEnabled = errorReportingEnabled;
        }

        public static void Capture(Exception ex, string context = null)
        {
            if (!IsEnabled || ex == null) return;
            // Fire-and-forget: the caller never waits, and SendAsync catches its own errors, so
            // the discarded task does not fault.
            _ = Task.Run(async () => await SendAsync(ex, context));
        }

        private static async Task SendAsync(Exception ex, string context)
        {
            try
            {
                string json = BuildJson(ex, context);
                using (var req = new HttpRequestMessage(HttpMethod.Post, StoreUrl))
                {
                    // Sentry reads the protocol version, client name and project key from this
                    // header instead of from the URL.
                    string auth = "Sentry sentry_version=7, sentry_client=sql-guard/1.0, sentry_key=" + PublicKey;
                    req.Headers.TryAddWithoutValidation("X-Sentry-Auth", auth);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    await Http.SendAsync(req).ConfigureAwait(false);
                }
            }
            catch { }
        }

        private static string BuildJson(Exception ex, string context)
        {
            // "N" formats the GUID as 32 hex digits without hyphens.
            var eventId = Guid.NewGuid().ToString("N");
            // UTC with milliseconds and a trailing Z, formatted with the invariant culture so
            // local settings can't change it.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var frames = ParseFrames(ex);

            var payload = new StringBuilder();
            payload.Append('{');
            payload.Append("\"event_id\":\"" + eventId + "\",");
            payload.Append("\"timestamp\":\"" + timestamp + "\",");
            payload.Append("\"platform\":\"csharp\",");
            payload.Append("\"level\":\"error\",");
            payload.Append("\"release\":\"" + JsonEscape(Release) + "\"");

            // The tags object is added only for a non-empty context.
            if (!string.IsNullOrEmpty(context))
                payload.Append(",\"tags\":{\"context\":\"" + JsonEscape(context) + "\"}");

            // One exception entry holding the type name, message and parsed frames.
            payload.Append(",\"exception\":{\"values\":[{");
            payload.Append("\"type\":\"" + JsonEscape(ex.GetType().FullName) + "\",");
            payload.Append("\"value\":\"" + JsonEscape(ex.Message) + "\",");
            payload.Append("\"stacktrace\":{\"frames\":[");
            payload.Append(string.Join(",", frames));
            payload.Append("]}");
            payload.Append("}]}");
            payload.Append('}');

            return payload.ToString();
        }

        private static List<string> ParseFrames(Exception ex)
        {
            var frames = new List<string>();
            var stack = ex.StackTrace;
            // An exception that was never thrown has no stack trace, giving an empty frames array.
            if (string.IsNullOrEmpty(stack)) return frames;

            var matches = FrameRegex.Matches(stack);
            foreach (Match m in matches)
            {
                var function = "\"function\":\"" + JsonEscape(m.Groups[1].Value.Trim()) + "\"";
                var filename = m.Groups[2].Success
                    ? ",\"filename\":\"" + JsonEscape(m.Groups[2].Value) + "\""
                    : "";
                var lineno = m.Groups[3].Success
                    ? ",\"lineno\":" + m.Groups[3].Value
                    : "";
                frames.Add("{" + function + filename + lineno + "}");
            }
            // .NET lists the innermost call first; reversing puts the outermost call first, as
            // Sentry orders frames.
            frames.Reverse();
            return frames;
        }

        private static string JsonEscape(string s)
        {
            // Backslashes are escaped first so the backslashes added for quotes and control
            // characters are not doubled.
            if (s == null) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\r", "\\r")
                    .Replace("\n", "\\n")
                    .Replace("\t", "\\t");
        }

        /// <summary>
        /// A single shared client with a 15-second limit per report.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// With no assembly version this yields just "sql-guard@".
        /// </summary>
        private static readonly string Release =
            "sql-guard@" + typeof(SentryService).Assembly.GetName().Version?.ToString();

        /// <summary>
        /// Multiline makes ^ and $ work per line, so lines without "at" are skipped; because $
        /// matches only before \n, the trailing \s* absorbs the \r of Windows line endings.
        /// </summary>
        private static readonly Regex FrameRegex = new Regex(
            @"^\s+at\s+(.+?)(?:\s+in\s+(.+):line\s+(\d+))?\s*$",
            RegexOptions.Multiline | RegexOptions.Compiled);
    }
}

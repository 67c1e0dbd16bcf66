/*
 * Reads server and database from a query window caption. Both public methods share
 * TryExtractConnectionCandidate. ParseFromCaption then returns the whole candidate if it contains
 * a dot, while TryParseServerAndDatabase splits it into two non-empty parts.
 */
using System;

namespace SqlGuard.Core.Connections
{
    /// <summary>
    /// Ricava server e database dal titolo di una finestra di query, nella forma
    /// "... - server.database (...)".
    /// </summary>
    public static class ConnectionIdentity
    {
        public static string ParseFromCaption(string caption)
        {
            if (!TryExtractConnectionCandidate(caption, out var candidate)) return "";
            if (!candidate.Contains(".")) return "";
            return candidate;
        }

        public static bool TryParseServerAndDatabase(string caption, out string server, out string database)
        {
            server = "";
            database = "";
            if (!TryExtractConnectionCandidate(caption, out var candidate)) return false;

            // Splitting at the last dot keeps dotted server names whole: "x - srv.corp.Db (u)"
            // gives server "srv.corp" and database "Db".
            var dot = candidate.LastIndexOf('.');
            if (dot < 0) return false;

            server = candidate.Substring(0, dot).Trim();
            database = candidate.Substring(dot + 1).Trim();
            // A candidate like "SRV." or ".Db" fails here, and both outputs are reset to "".
            if (server.Length == 0 || database.Length == 0)
            {
                server = "";
                database = "";
                return false;
            }

            return true;
        }

        private static bool TryExtractConnectionCandidate(string caption, out string candidate)
        {
            candidate = "";
            if (string.IsNullOrWhiteSpace(caption)) return false;

            var trimmed = caption.Trim();
            var separator = trimmed.LastIndexOf(" - ", StringComparison.Ordinal);
            // Keeps the text after the last " - ", or the whole caption when there is no
            // separator.
            var tail = separator >= 0 ? trimmed.Substring(separator + 3).Trim() : trimmed;
            if (tail.StartsWith("- ", StringComparison.Ordinal))
            {
                tail = tail.Substring(2).Trim();
            }

            // The candidate is the text before the first " (". A tail such as "SRV.Db" with no
            // closing parenthesis is rejected.
            var paren = tail.IndexOf(" (", StringComparison.Ordinal);
            if (paren < 0 || !tail.EndsWith(")", StringComparison.Ordinal)) return false;

            candidate = tail.Substring(0, paren).Trim();
            return true;
        }
    }
}

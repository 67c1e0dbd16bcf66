/*
 * Compares the manifest's version with the running version and reports the outcome without
 * throwing.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Core.Updates;

public static class UpdateChecker
{
    /// <summary>
    /// Lets the manifest use any casing for its keys, such as "version" or "Version".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    public static async Task<UpdateCheckResult> CheckAsync(string currentVersion, IUpdateSource source, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = await source.FetchLatestJsonAsync(cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url))
                return UpdateCheckResult.Failed("Malformed update manifest.");

            // Both strings need two to four numeric parts, so "1.4" parses but "v1.4" does not.
            // Parts compare as numbers, so 1.10 is newer than 1.9, and "1.4.0" counts as newer
            // than "1.4".
            if (!Version.TryParse(manifest.Version, out var latest) || !Version.TryParse(currentVersion, out var current))
                return UpdateCheckResult.Failed("Could not parse version numbers.");

            return latest > current
                ? UpdateCheckResult.Available(manifest.Version, manifest.Url, manifest.Notes)
                : UpdateCheckResult.UpToDate(manifest.Version);
        }
        catch (Exception ex)
        {
            // Any exception, including network errors, timeouts and cancellation, becomes a failed
            // result carrying its message.
            return UpdateCheckResult.Failed(ex.Message);
        }
    }
}

/*
 * Outcome of an update check, built only through three factories. Available carries the version,
 * download URL and optional notes; UpToDate carries only the version; Failed carries only the
 * error. IsUpdateAvailable is false for both UpToDate and Failed, so check Error to tell them
 * apart.
 */
namespace SqlGuard.Core.Updates;

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; }
    public string? LatestVersion { get; }
    public string? DownloadUrl { get; }
    public string? Notes { get; }
    public string? Error { get; }

    private UpdateCheckResult(bool isUpdateAvailable, string? latestVersion, string? downloadUrl, string? notes, string? error)
    {
        IsUpdateAvailable = isUpdateAvailable;
        LatestVersion = latestVersion;
        DownloadUrl = downloadUrl;
        Notes = notes;
        Error = error;
    }

    public static UpdateCheckResult Available(string latestVersion, string downloadUrl, string? notes)
        => new UpdateCheckResult(true, latestVersion, downloadUrl, notes, null);

    public static UpdateCheckResult UpToDate(string latestVersion)
        => new UpdateCheckResult(false, latestVersion, null, null, null);

    public static UpdateCheckResult Failed(string error)
        => new UpdateCheckResult(false, null, null, null, error);
}

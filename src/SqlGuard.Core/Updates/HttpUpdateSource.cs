/*
 * Fetches the update manifest as raw JSON over HTTP GET, for UpdateChecker to parse. The address
 * comes from an environment variable, read on every request, when it is non-empty; otherwise a
 * built-in default is used. One static HttpClient with a five-second timeout serves all calls.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Core.Updates;

public class HttpUpdateSource : IUpdateSource
{
    private const string DefaultManifestUrl = "https://updates.example/latest.json";

    private static string ManifestUrl
    {
        get
        {
            var overriddenUrl = Environment.GetEnvironmentVariable("SQLGUARD_UPDATE_MANIFEST_URL");
            return string.IsNullOrEmpty(overriddenUrl) ? DefaultManifestUrl : overriddenUrl;
        }
    }

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    public async Task<string> FetchLatestJsonAsync(CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(ManifestUrl, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, and UpdateChecker turns it into a failed result.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }
}

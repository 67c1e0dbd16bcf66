using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Endpoint del collector. Un unico HttpClient per l'intero processo: l'istanziazione
    /// per-chiamata esaurisce i socket locali in un ambiente long-running come SSMS.
    /// </summary>
    public class HttpRatingSender : IRatingSender
    {
        private const string DefaultUrl = "https://rating-collector.example/api/rating";

        /// <summary>
        /// The timeout is shared by every sender instance because the client is static; an expired
        /// timeout reaches the catch below and returns false.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private readonly string _url;

        /// <summary>
        /// Override a scopo di test end-to-end contro un collector locale:
        /// SQLGUARD_RATING_URL=http://127.0.0.1:37250/api/rating
        /// </summary>
        public static string ConfiguredUrl =>
            Environment.GetEnvironmentVariable("SQLGUARD_RATING_URL") is { Length: > 0 } fromEnv
                ? fromEnv
                : DefaultUrl;

        public HttpRatingSender() : this(ConfiguredUrl) { }

        public HttpRatingSender(string url)
        {
            _url = url;
        }

        public async Task<bool> SendAsync(RatingRequest request, CancellationToken cancellationToken)
        {
            try
            {
                using (var content = new StringContent(request.ToJson(), Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(_url, content, cancellationToken).ConfigureAwait(false))
                {
                    // Redirects are followed by the client; only the final status decides success,
                    // and the body is never read.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // Rete, timeout, proxy, DNS: l'invio fallisce senza eccezioni verso chi chiama.
                return false;
            }
        }
    }
}

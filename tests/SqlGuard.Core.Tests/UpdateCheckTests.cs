/*
 * Tests the update check end to end: each case starts a local HTTP server that answers with a
 * fixed status and manifest body, points the checker at it through an environment variable, then
 * asserts whether an update is reported, with which fields, or an error.
 */
using System;
using System.Threading.Tasks;
using SqlGuard.Core.Updates;
using Xunit;

namespace SqlGuard.Core.Tests
{
    public class UpdateCheckTests : IDisposable
    {
        /// <summary>
        /// xUnit creates and disposes one instance per test, so clearing the variable here keeps a
        /// stale server address out of later tests.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("SQLGUARD_UPDATE_MANIFEST_URL", null);

        private static async Task<UpdateCheckResult> CheckAgainst(int status, string manifest, string currentVersion = "1.1.0")
        {
            using var server = new LocalHttpServer(status, manifest);
            Environment.SetEnvironmentVariable("SQLGUARD_UPDATE_MANIFEST_URL", server.Url + "latest.json");
            return await UpdateChecker.CheckAsync(currentVersion, new HttpUpdateSource());
        }

        [Fact]
        public async Task NewerVersionIsAvailableWithUrlAndNotes()
        {
            var result = await CheckAgainst(200, "{\"version\":\"1.2.0\",\"url\":\"http://127.0.0.1/SqlGuard.vsix\",\"notes\":\"Fixes\"}");

            Assert.True(result.IsUpdateAvailable);
            Assert.Equal(("1.2.0", "http://127.0.0.1/SqlGuard.vsix", "Fixes"), (result.LatestVersion, result.DownloadUrl, result.Notes));
            Assert.Null(result.Error);
        }

        [Fact]
        public async Task SameVersionIsUpToDate()
        {
            // Capitalized keys are expected to be read like lowercase ones.
            var result = await CheckAgainst(200, "{\"Version\":\"1.1.0\",\"Url\":\"http://127.0.0.1/x\"}");

            Assert.False(result.IsUpdateAvailable);
            Assert.Equal("1.1.0", result.LatestVersion);
            Assert.Null(result.Error);
        }

        /// <summary>
        /// Cases cover a 404 status, a missing url, a version with prefix and suffix, and a
        /// non-JSON body; each must give an error, not an update.
        /// </summary>
        [Theory]
        [InlineData(404, "{\"version\":\"1.2.0\",\"url\":\"http://127.0.0.1/x\"}")]
        [InlineData(200, "{\"version\":\"1.2.0\"}")]
        [InlineData(200, "{\"version\":\"v1.2.0-beta\",\"url\":\"http://127.0.0.1/x\"}")]
        [InlineData(200, "not json")]
        public async Task BadAnswersFail(int status, string manifest)
        {
            var result = await CheckAgainst(status, manifest);

            Assert.False(result.IsUpdateAvailable);
            Assert.NotNull(result.Error);
        }
    }
}

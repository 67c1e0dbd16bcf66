/*
 * Tests the rating feature in four parts: the policy that decides when to prompt, validation and
 * JSON form of a rating request, the state store on disk, and the HTTP sender. The policy tests
 * start from a state that sits exactly on every threshold and break one condition at a time. The
 * store tests use a private temp folder removed on dispose, and the sender tests reach a local
 * server through the SQLGUARD_RATING_URL environment variable, cleared after each test.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SqlGuard.Core.Feedback;
using Xunit;

namespace SqlGuard.Core.Tests
{
    public class RatingPromptPolicyTests
    {
        /// <summary>
        /// A fixed UTC instant passed to ShouldPrompt makes the day boundaries exact.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Meets every condition with nothing to spare: first seen 21 days ago, 3 warnings shown, 2
        /// prompts so far, the last one 30 days ago.
        /// </summary>
        private static RatingState Due() => new RatingState { FirstSeenUtc = Now.AddDays(-21), WarningsShown = 3, PromptsShown = 2, LastPromptUtc = Now.AddDays(-30) };

        [Fact]
        public void PromptsExactlyAtTheTwentyOneAndThirtyDayBounds()
        {
            Assert.True(RatingPromptPolicy.ShouldPrompt(Due(), Now));
            // With no earlier prompt at all the snooze check does not block, and zero prompts
            // shown still passes.
            Assert.True(RatingPromptPolicy.ShouldPrompt(new RatingState { FirstSeenUtc = Now.AddDays(-21), WarningsShown = 3 }, Now));
        }

        [Theory]
        [InlineData("null")]
        [InlineData("done")]
        [InlineData("no first seen")]
        [InlineData("installed too recently")]
        [InlineData("too few warnings")]
        [InlineData("three prompts shown")]
        [InlineData("snoozed")]
        public void EachRuleCanBlockThePrompt(string blocker)
        {
            // Each case moves one value just past its bound, one second too recent or one count
            // too few or too many, while the rest stay due.
            var state = Due();
            switch (blocker)
            {
                case "null": state = null; break;
                case "done": state.Done = true; break;
                case "no first seen": state.FirstSeenUtc = null; break;
                case "installed too recently": state.FirstSeenUtc = Now.AddDays(-21).AddSeconds(1); break;
                case "too few warnings": state.WarningsShown = 2; break;
                case "three prompts shown": state.PromptsShown = 3; break;
                case "snoozed": state.LastPromptUtc = Now.AddDays(-30).AddSeconds(1); break;
            }

            Assert.False(RatingPromptPolicy.ShouldPrompt(state, Now));
        }
    }

    public class RatingRequestTests
    {
        [Theory]
        [InlineData(0, false, null, null, "a@b", RatingValidationError.StarsRequired)]
        [InlineData(6, false, null, null, null, RatingValidationError.StarsRequired)]
        [InlineData(5, true, "Anna", " ", null, RatingValidationError.NameAndRoleRequired)]
        [InlineData(2, false, null, null, "not-an-email", RatingValidationError.EmailInvalid)]
        [InlineData(3, false, null, null, "not-an-email", RatingValidationError.None)]
        [InlineData(1, true, "Anna", "DBA", "anna@example.com", RatingValidationError.None)]
        public void ValidateReportsTheFirstFailure(int stars, bool publish, string name, string role, string email, RatingValidationError expected)
        {
            // The cases show the order of checks: 0 or 6 stars fail first even beside a bad email,
            // a blank role fails when publishing, and a bad email fails at 2 stars but not at 3.
            var request = new RatingRequest { Stars = stars, Publish = publish, Name = name, Role = role, Email = email };

            Assert.Equal(expected, request.Validate());
        }

        [Fact]
        public void JsonSendsEmailOnlyAtLowStarsAndNameRoleOnlyWithPublish()
        {
            // At 4 stars the given email is left out, name and role are null without Publish, and
            // a whitespace-only comment becomes null.
            var high = JsonDocument.Parse(new RatingRequest { Stars = 4, Email = "a@b.com", Name = "Anna", Role = "DBA", Comment = "  " }.ToJson()).RootElement;
            var low = JsonDocument.Parse(new RatingRequest { Stars = 2, Email = " a@b.com ", Publish = true, Name = "Anna", Role = "DBA", Lang = "en" }.ToJson()).RootElement;

            Assert.Equal(JsonValueKind.Null, high.GetProperty("email").ValueKind);
            Assert.Equal(JsonValueKind.Null, high.GetProperty("name").ValueKind);
            Assert.Equal(JsonValueKind.Null, high.GetProperty("comment").ValueKind);
            Assert.Equal(4, high.GetProperty("stars").GetInt32());
            // The low rating's email arrives trimmed of its surrounding spaces.
            Assert.Equal("a@b.com", low.GetProperty("email").GetString());
            Assert.Equal(("Anna", "DBA", "en"), (low.GetProperty("name").GetString(), low.GetProperty("role").GetString(), low.GetProperty("lang").GetString()));
        }

        [Fact]
        public void OverLongTextIsCutWithoutSplittingASurrogatePair()
        {
            // 59 letters, then an emoji whose high surrogate sits at index 59, the last one kept.
            var name = new string('a', 59) + "\U0001F600" + "tail";
            // Because the cut would split the emoji, the whole emoji goes and only the 59 letters
            // remain; the comment has no surrogates and is cut to exactly MaxCommentLength.
            var json = JsonDocument.Parse(new RatingRequest { Stars = 5, Publish = true, Name = name, Role = "DBA", Comment = new string('c', 2500) }.ToJson()).RootElement;

            Assert.Equal(new string('a', 59), json.GetProperty("name").GetString());
            Assert.Equal(RatingRequest.MaxCommentLength, json.GetProperty("comment").GetString()!.Length);
        }
    }

    public class RatingStateStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sqlguard-tests-" + Guid.NewGuid().ToString("N"));
        private string StatePath => Path.Combine(_dir, "SqlGuard", "rating.json");

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SaveReplacesTheFileAndLoadReadsItBack()
        {
            var store = new RatingStateStore(StatePath);
            var first = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            store.Save(new RatingState { FirstSeenUtc = first, WarningsShown = 1 });
            // The second save overwrites the first rather than merging with it.
            store.Save(new RatingState { FirstSeenUtc = first, WarningsShown = 4, PromptsShown = 1, Done = true });

            var loaded = new RatingStateStore(StatePath).Load();

            Assert.Equal((first, 4, 1, true), (loaded.FirstSeenUtc, loaded.WarningsShown, loaded.PromptsShown, loaded.Done));
            // Only rating.json is left in the folder, so a save leaves no temporary or backup file
            // behind.
            Assert.Equal(new[] { StatePath }, Directory.GetFiles(Path.GetDirectoryName(StatePath)!));
        }

        [Fact]
        public void UpdateOnAMissingFileSavesTheChange()
        {
            // Update on a missing file starts from an empty state, applies the change, saves it
            // and returns the changed state, as the reload confirms.
            var returned = new RatingStateStore(StatePath).Update(s => s.WarningsShown++);

            Assert.Equal(1, returned.WarningsShown);
            Assert.Equal(1, new RatingStateStore(StatePath).Load().WarningsShown);
        }

        [Fact]
        public void CorruptFileIsReadAsEmpty()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, "{ \"WarningsShown\": ");

            // A truncated JSON file loads as a default state instead of throwing.
            var state = new RatingStateStore(StatePath).Load();

            Assert.Null(state.FirstSeenUtc);
            Assert.Equal(0, state.WarningsShown);
        }
    }

    public class HttpRatingSenderTests : IDisposable
    {
        private static readonly RatingRequest Request = new RatingRequest { Stars = 5, Comment = "Saved my data", Lang = "en" };

        /// <summary>
        /// Clears the override so a later test does not post to a stopped server.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("SQLGUARD_RATING_URL", null);

        [Fact]
        public async Task SuccessfulPostDeliversTheJson()
        {
            using var collector = new LocalHttpServer(204, "");
            Environment.SetEnvironmentVariable("SQLGUARD_RATING_URL", collector.Url + "api/rating");

            Assert.True(await new HttpRatingSender().SendAsync(Request, CancellationToken.None));
            // The body received must equal ToJson exactly, so the sender posts that JSON
            // unchanged.
            Assert.Equal(Request.ToJson(), collector.LastRequestBody);
        }

        [Fact]
        public async Task ServerErrorOrNoListenerGivesFalse()
        {
            using (var collector = new LocalHttpServer(500, "oops"))
            {
                Environment.SetEnvironmentVariable("SQLGUARD_RATING_URL", collector.Url + "api/rating");
                Assert.False(await new HttpRatingSender().SendAsync(Request, CancellationToken.None));
            }

            // A free port with nothing listening makes the connection fail, which also gives false
            // rather than an exception.
            Environment.SetEnvironmentVariable("SQLGUARD_RATING_URL", "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/api/rating");
            Assert.False(await new HttpRatingSender().SendAsync(Request, CancellationToken.None));
        }
    }
}

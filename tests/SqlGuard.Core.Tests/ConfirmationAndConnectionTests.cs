/*
 * Tests how ConfirmationRequirement grades an analysis result by its critical findings, and how
 * ConnectionIdentity pulls server and database out of a query window caption.
 */
using System.Linq;
using SqlGuard.Core.Connections;
using SqlGuard.Core.Engine;
using SqlGuard.Core.Rules;
using Xunit;

namespace SqlGuard.Core.Tests
{
    public class ConfirmationRequirementTests
    {
        /// <summary>
        /// Builds one DROP_TABLE result per given object name, all with the given severity, so the
        /// name list controls what the requirement counts.
        /// </summary>
        private static AnalysisResult Results(RuleSeverity severity, params string[] objects)
            => new AnalysisResult(objects.Select(o => new RuleResult("DROP_TABLE", severity, "m", new[] { o })).ToList());

        [Fact]
        public void NoCriticalResultNeedsNoConfirmation()
        {
            var requirement = ConfirmationRequirement.From(Results(RuleSeverity.Warning, "dbo.A"));

            Assert.Equal(ConfirmationMode.None, requirement.Mode);
            Assert.Empty(requirement.Objects);
        }

        [Fact]
        public void UpToFiveDistinctObjectsArePerObjectAndSixAreObjectCount()
        {
            // The first list has six names, but "dbo.A" and "DBO.a" collapse ignoring case to five
            // distinct objects and the first spelling is kept; six distinct names switch the mode
            // to a count.
            var five = ConfirmationRequirement.From(Results(RuleSeverity.Critical, "dbo.A", "DBO.a", "dbo.B", "dbo.C", "dbo.D", "dbo.E"));
            var six = ConfirmationRequirement.From(Results(RuleSeverity.Critical, "dbo.A", "dbo.B", "dbo.C", "dbo.D", "dbo.E", "dbo.F"));

            Assert.Equal(ConfirmationMode.PerObject, five.Mode);
            Assert.Equal(new[] { "dbo.A", "dbo.B", "dbo.C", "dbo.D", "dbo.E" }, five.Objects);
            Assert.Equal(ConfirmationMode.ObjectCount, six.Mode);
            Assert.Equal(6, six.ConfirmationCount);
        }

        [Fact]
        public void CriticalResultsNamingNoObjectAskForTheCount()
        {
            // A blank object name is not counted as an object, so a critical result naming nothing
            // still asks for a count, here 1.
            var requirement = ConfirmationRequirement.From(Results(RuleSeverity.Critical, " "));

            Assert.Equal(ConfirmationMode.ObjectCount, requirement.Mode);
            Assert.Equal(1, requirement.ConfirmationCount);
        }
    }

    public class ConnectionIdentityTests
    {
        [Theory]
        [InlineData("SQLQuery1.sql - PRODSRV.Sales (CORP\\anna (52))", "PRODSRV", "Sales")]
        // The last " - " separates the file name, hyphens and all.
        [InlineData("fix - orders - v2.sql - srv.db (sa (61))", "srv", "db")]
        // The last dot splits a dotted server name from the database.
        [InlineData("SQLQuery2.sql - srv.domain.local.Sales (sa (53))", "srv.domain.local", "Sales")]
        public void CaptionGivesServerAndDatabase(string caption, string server, string database)
        {
            Assert.True(ConnectionIdentity.TryParseServerAndDatabase(caption, out var parsedServer, out var parsedDatabase));
            Assert.Equal((server, database), (parsedServer, parsedDatabase));
            // ParseFromCaption gives the same pair joined with a dot.
            Assert.Equal(server + "." + database, ConnectionIdentity.ParseFromCaption(caption));
        }

        [Theory]
        [InlineData("SQLQuery1.sql - not connected")]
        [InlineData("SQLQuery1.sql - master (sa (52))")]
        [InlineData("")]
        public void CaptionWithoutServerDotDatabaseGivesNothing(string caption)
        {
            // Failure leaves both outputs as empty strings rather than null, and a caption with no
            // dot between server and database, such as master alone, fails.
            Assert.False(ConnectionIdentity.TryParseServerAndDatabase(caption, out var server, out var database));
            Assert.Equal(("", ""), (server, database));
            Assert.Equal("", ConnectionIdentity.ParseFromCaption(caption));
        }
    }
}

/*
 * Tests the rule engine end to end: each test builds a RuleEngine over the ScriptDom parser and a
 * rule set, analyzes a script with given settings and bypass keys, and compares the findings
 * flattened to one string. The tests cover each catalog rule, filters that keep a rule quiet,
 * settings that disable or re-grade rules, whitelist and bypass matching, fail-open handling of
 * unparsable scripts, and a throwing rule that is logged while the rest still report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Configuration;
using SqlGuard.Core.Engine;
using SqlGuard.Core.Logging;
using SqlGuard.Core.Parsing;
using SqlGuard.Core.Rules;
using Xunit;

namespace SqlGuard.Core.Tests
{
    public class AnalyzeTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance gives each test its own log, so the throwing-rule test
        /// reads only its own entries.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "sqlguard-tests-" + Guid.NewGuid().ToString("N") + ".log");

        /// <summary>
        /// Null arguments fall back to default settings, an empty bypass set and the full catalog.
        /// </summary>
        private AnalysisResult Analyze(string sql, SqlGuardSettings settings = null, HashSet<string> bypass = null, IEnumerable<IRule> rules = null)
        {
            var engine = new RuleEngine(new ScriptDomSqlParser(), rules ?? RuleCatalog.AllRules, new FileLogger(_logPath));
            return engine.Analyze(sql, new RuleContext
            {
                Settings = settings ?? new SqlGuardSettings(),
                SessionBypassKeys = bypass ?? new HashSet<string>()
            });
        }

        public void Dispose() => File.Delete(_logPath);

        /// <summary>
        /// Each finding becomes "RuleId Severity objects database"; a finding with no database ends
        /// in a trailing space, as in "DROP_TABLE Critical dbo.A ".
        /// </summary>
        private static string Findings(AnalysisResult result)
            => string.Join("; ", result.Results.Select(r => r.RuleId + " " + r.Severity + " " + string.Join(",", r.AffectedObjects) + " " + r.AffectedDatabase));

        [Fact]
        public void EveryRuleFlagsItsStatementAndSafeSqlFlagsNothing()
        {
            var settings = new SqlGuardSettings { DangerousStoredProcedures = { "dbo.usp_Purge" } };
            // The GO splits the script into batches, and the DROP PROCEDURE after it is still
            // flagged, so analysis covers every batch.
            var result = Analyze(@"
UPDATE dbo.Orders SET Status = 1;
DELETE FROM SalesDB.dbo.Customers;
TRUNCATE TABLE Log;
DROP TABLE dbo.A, dbo.B;
DROP DATABASE Old;
ALTER DATABASE Sales SET RECOVERY SIMPLE;
EXEC dbo.usp_Purge;
MERGE dbo.Target AS t USING dbo.Source AS s ON t.Id = s.Id WHEN MATCHED THEN DELETE;
GO
DROP PROCEDURE dbo.usp_Old;
SELECT * FROM dbo.Orders WHERE Id = 1;", settings);

            // Findings appear in statement order, and DROP TABLE with two names yields one finding
            // per table; only the DELETE names its database, SalesDB, which is reported apart from
            // the two-part object name.
            Assert.Equal(
                "UPDATE_NO_WHERE Critical dbo.Orders ; DELETE_NO_WHERE Critical dbo.Customers SalesDB; " +
                "TRUNCATE_TABLE Warning Log ; DROP_TABLE Critical dbo.A ; DROP_TABLE Critical dbo.B ; " +
                "DROP_DATABASE Critical Old ; ALTER_DATABASE Warning Sales ; DANGEROUS_EXEC Warning dbo.usp_Purge ; " +
                "MERGE_NO_FILTER Warning dbo.Target ; DROP_PROCEDURE Critical dbo.usp_Old ",
                Findings(result));
            Assert.True(result.HasCritical && result.HasWarning && !result.HasInfo);
            Assert.Empty(Analyze("SELECT * FROM dbo.Orders; INSERT INTO dbo.Log VALUES (1);").Results);
        }

        [Theory]
        [InlineData("UPDATE dbo.Orders SET Status = 1 WHERE Id = 5")]
        [InlineData("DELETE FROM dbo.Orders WHERE 1 = 1")]
        [InlineData("MERGE dbo.T AS t USING dbo.S AS s ON t.Id = s.Id WHEN MATCHED AND s.Gone = 1 THEN DELETE WHEN NOT MATCHED THEN INSERT (Id) VALUES (s.Id);")]
        // Listed as dbo.usp_Purge: the name without its schema does not match.
        [InlineData("EXEC usp_Purge")]
        [InlineData("EXEC ('DROP TABLE dbo.Orders')")]
        public void FilteredOrUnlistedStatementsAreNotFlagged(string sql)
        {
            // Any WHERE, even 1 = 1, a MERGE delete with an extra match condition, and dynamic SQL
            // inside EXEC are all left unflagged.
            var settings = new SqlGuardSettings { DangerousStoredProcedures = { "dbo.usp_Purge" } };
            Assert.Empty(Analyze(sql, settings).Results);
        }

        [Fact]
        public void DangerousProcedureListedWithoutSchemaMatchesOnlyTheBareNameIgnoringCase()
        {
            var settings = new SqlGuardSettings { DangerousStoredProcedures = { "usp_purge" } };
            // Matching ignores case: usp_purge in the list catches EXEC usp_Purge, yet the
            // schema-qualified call does not match.
            Assert.Equal("DANGEROUS_EXEC Warning usp_Purge ", Findings(Analyze("EXEC usp_Purge", settings)));
            Assert.Empty(Analyze("EXEC dbo.usp_Purge", settings).Results);
        }

        [Fact]
        public void SettingsDisableRulesAndOverrideSeverity()
        {
            var settings = new SqlGuardSettings
            {
                Rules =
                {
                    new RuleSetting { RuleId = "DROP_TABLE", Enabled = false },
                    new RuleSetting { RuleId = "TRUNCATE_TABLE", SeverityOverride = RuleSeverity.Critical }
                }
            };

            var result = Analyze("DROP TABLE dbo.A; TRUNCATE TABLE dbo.B;", settings);

            // DROP_TABLE disappears entirely and TRUNCATE_TABLE is raised from its default Warning
            // to Critical.
            Assert.Equal("TRUNCATE_TABLE Critical dbo.B ", Findings(result));
        }

        [Theory]
        [InlineData("dbo.Log", "TRUNCATE TABLE Log", true)]
        [InlineData("log", "TRUNCATE TABLE dbo.Log", true)]
        [InlineData("sales.Log", "TRUNCATE TABLE dbo.Log", false)]
        // The entry ignores TRUNCATE_TABLE only.
        [InlineData("dbo.Log", "DELETE FROM dbo.Log", false)]
        public void WhitelistEntryDropsOnlyItsRulesForMatchingTables(string whitelisted, string sql, bool dropped)
        {
            var settings = new SqlGuardSettings
            {
                TableWhitelist = { new WhitelistEntry { TableName = whitelisted, IgnoredRuleIds = { "truncate_table" } } }
            };

            // An empty result counts as dropped: rule IDs and table names match ignoring case, a
            // bare name matches dbo.Log in either direction, but a different schema does not.
            Assert.Equal(dropped, Analyze(sql, settings).Results.Count == 0);
        }

        [Fact]
        public void SessionBypassKeyDropsOnlyThatRuleAndObject()
        {
            // Keys take the form RuleId|object, so this one silences DROP_TABLE for dbo.A but
            // neither dbo.B nor the TRUNCATE of dbo.A.
            var bypass = new HashSet<string> { "DROP_TABLE|dbo.A" };

            var result = Analyze("DROP TABLE dbo.A, dbo.B; TRUNCATE TABLE dbo.A;", bypass: bypass);

            Assert.Equal("DROP_TABLE Critical dbo.B ; TRUNCATE_TABLE Warning dbo.A ", Findings(result));
        }

        [Fact]
        public void UnparsableScriptFailsOpenAndTheParserReportsWhy()
        {
            const string sql = "DROP TABLE dbo.A; DELETE FROM WHERE;";

            var parsed = new ScriptDomSqlParser().Parse(sql);

            Assert.False(parsed.Success);
            Assert.Empty(parsed.Statements);
            Assert.NotEmpty(parsed.Errors);
            // The parse error leaves the whole script unanalyzed, so even the valid DROP TABLE
            // before it is not reported.
            Assert.Empty(Analyze(sql).Results);
        }

        [Fact]
        public void ThrowingRuleIsSkippedAndLoggedWhileTheOthersReport()
        {
            var rules = new IRule[] { new ThrowingRule() }.Concat(RuleCatalog.AllRules);

            var result = Analyze("DROP TABLE dbo.A", rules: rules);

            Assert.Equal("DROP_TABLE Critical dbo.A ", Findings(result));
            // The engine logs the failure with the rule's ID to the FileLogger at _logPath, which
            // this test reads back.
            Assert.Contains("[ERROR] Rule 'BOOM' threw", File.ReadAllText(_logPath));
        }

        /// <summary>
        /// A stub whose Evaluate always throws, used only to exercise the engine's error handling.
        /// </summary>
        private sealed class ThrowingRule : IRule
        {
            public string Id => "BOOM";
            public string DisplayName => Id;
            public string Description => Id;
            public RuleSeverity DefaultSeverity => RuleSeverity.Critical;
            public bool AppliesToTableWhitelist => false;
            public IEnumerable<RuleResult> Evaluate(TSqlStatement statement, RuleContext context)
                => throw new InvalidOperationException("broken rule");
        }
    }
}

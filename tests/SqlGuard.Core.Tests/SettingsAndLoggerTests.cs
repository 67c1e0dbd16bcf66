/*
 * Tests JsonSettingsManager and FileLogger against files in temp folders. The settings tests check
 * that a missing, corrupt or null-filled file loads as defaults with every catalog rule listed,
 * and that a save followed by a fresh load keeps every changed field; the logger tests check the
 * line format and that an unusable path throws nothing.
 */
using System;
using System.IO;
using System.Linq;
using SqlGuard.Core.Configuration;
using SqlGuard.Core.Logging;
using SqlGuard.Core.Rules;
using Xunit;

namespace SqlGuard.Core.Tests
{
    public class JsonSettingsManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sqlguard-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A nested SqlGuard folder under a unique temp directory, so saving must create missing
        /// folders and Dispose can remove everything at once.
        /// </summary>
        private string SettingsPath => Path.Combine(_dir, "SqlGuard", "settings.json");

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void MissingFileGivesEveryCatalogRuleEnabled()
        {
            var settings = new JsonSettingsManager(SettingsPath).Load();

            // Defaults list the rules in catalog order, one entry per rule.
            Assert.Equal(RuleCatalog.AllRules.Select(r => r.Id), settings.Rules.Select(r => r.RuleId));
            Assert.All(settings.Rules, r => Assert.True(r.Enabled));
            Assert.True(settings.ErrorReportingEnabled);
        }

        [Fact]
        public void SaveThenLoadKeepsEverything()
        {
            var manager = new JsonSettingsManager(SettingsPath);
            var settings = manager.Load();
            settings.Rules.First(r => r.RuleId == "DROP_TABLE").Enabled = false;
            settings.Rules.First(r => r.RuleId == "TRUNCATE_TABLE").SeverityOverride = RuleSeverity.Critical;
            settings.TableWhitelist.Add(new WhitelistEntry { TableName = "dbo.Log", IgnoredRuleIds = { "TRUNCATE_TABLE" } });
            settings.DangerousStoredProcedures.Add("dbo.usp_Purge");
            settings.ErrorReportingEnabled = false;

            manager.Save(settings);
            var loaded = new JsonSettingsManager(SettingsPath).Load();

            Assert.False(loaded.Rules.First(r => r.RuleId == "DROP_TABLE").Enabled);
            Assert.Equal(RuleSeverity.Critical, loaded.Rules.First(r => r.RuleId == "TRUNCATE_TABLE").SeverityOverride);
            // The saved rule list still holds one entry per catalog rule after the round trip.
            Assert.Equal(RuleCatalog.AllRules.Count, loaded.Rules.Count);
            Assert.Equal("dbo.Log TRUNCATE_TABLE", string.Join("|", loaded.TableWhitelist.Select(w => w.TableName + " " + string.Join(",", w.IgnoredRuleIds))));
            Assert.Equal(new[] { "dbo.usp_Purge" }, loaded.DangerousStoredProcedures);
            Assert.False(loaded.ErrorReportingEnabled);
        }

        [Theory]
        [InlineData("{ \"Rules\": [ { \"RuleId\": \"DROP_TA")]
        [InlineData("{ \"Rules\": null, \"TableWhitelist\": null, \"DangerousStoredProcedures\": null }")]
        [InlineData("null")]
        public void CorruptFileOrNullListsComeBackAsDefaults(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, json);

            // A truncated file, lists set to null, and a bare null document each give the catalog
            // rules and empty lists.
            var settings = new JsonSettingsManager(SettingsPath).Load();

            Assert.Equal(RuleCatalog.AllRules.Count, settings.Rules.Count);
            Assert.Empty(settings.TableWhitelist);
            Assert.Empty(settings.DangerousStoredProcedures);
        }
    }

    public class FileLoggerTests
    {
        [Fact]
        public void LinesAreAppendedWithTheirLevel()
        {
            var path = Path.Combine(Path.GetTempPath(), "sqlguard-tests-" + Guid.NewGuid().ToString("N"), "log.txt");
            var logger = new FileLogger(path);

            logger.LogInfo("started");
            logger.LogError("failed", new InvalidOperationException("boom"));

            var lines = File.ReadAllLines(path);
            // The folder is removed before the asserts, so a failing assert leaves nothing behind.
            Directory.Delete(Path.GetDirectoryName(path)!, true);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[INFO] started", lines[0]);
            // An error line carries the exception's type and message after the text.
            Assert.Contains("[ERROR] failed: System.InvalidOperationException: boom", lines[1]);
        }

        [Fact]
        public void UnusablePathThrowsNothing()
        {
            // A file stands where the log's folder should be.
            var blocker = Path.GetTempFileName();
            var logger = new FileLogger(Path.Combine(blocker, "log.txt"));

            // The test has no assert: it passes only if neither call throws.
            logger.LogInfo("lost");
            logger.LogError("lost", new Exception("x"));

            File.Delete(blocker);
        }
    }
}

/*
 * Runs the rule engine over one SQL script file from the command line, printing each finding and
 * then the confirmation requirement built from the result; an optional second argument loads
 * settings from a JSON file.
 */
using System;
using System.IO;
using SqlGuard.Core.Configuration;
using SqlGuard.Core.Engine;
using SqlGuard.Core.Logging;
using SqlGuard.Core.Parsing;
using SqlGuard.Core.Rules;

// Usage: SqlGuard.Example <script.sql> [settings.json]
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SqlGuard.Example <script.sql> [settings.json]");
    // Exit code 1 marks a missing script argument; the normal path returns 0 even when findings
    // exist.
    return 1;
}

// Without a settings file the defaults apply: every catalog rule enabled.
var settings = args.Length > 1 ? new JsonSettingsManager(args[1]).Load() : new SqlGuardSettings();
var engine = new RuleEngine(
    new ScriptDomSqlParser(),
    RuleCatalog.AllRules,
    new FileLogger(Path.Combine(Path.GetTempPath(), "SqlGuard.Example.log")));
var result = engine.Analyze(File.ReadAllText(args[0]), new RuleContext { Settings = settings });

foreach (var finding in result.Results)
{
    Console.WriteLine($"{finding.Severity} {finding.RuleId} [{string.Join(", ", finding.AffectedObjects)}] {finding.Message}");
}
if (result.Results.Count == 0)
{
    Console.WriteLine("No findings.");
}

var requirement = ConfirmationRequirement.From(result);
Console.WriteLine($"Confirmation: {requirement.Mode}, {requirement.Objects.Count} object(s)");
return 0;

using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Configuration;

namespace SqlGuard.Core.Rules;

/// <summary>
/// All rules share this gate. Settings and bypasses are applied here, so EvaluateCore only detects.
/// </summary>
public abstract class RuleBase : IRule
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public abstract bool AppliesToTableWhitelist { get; }

    protected abstract IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(
        TSqlStatement statement,
        RuleContext context);

    public IEnumerable<RuleResult> Evaluate(TSqlStatement statement, RuleContext context)
    {
        // With no settings entry, the rule is enabled at default severity. Ids match
        // case-sensitively, and with duplicates the first entry wins.
        var setting = context.Settings.Rules.FirstOrDefault(r => r.RuleId == Id);
        if (setting != null && !setting.Enabled)
            yield break;

        var severity = setting?.SeverityOverride ?? DefaultSeverity;

        foreach (var finding in EvaluateCore(statement, context))
        {
            // The bypass is checked per finding, so one statement can keep some findings and drop
            // others. Whitelist entries count only for rules that apply to the table whitelist.
            if (context.IsRuleBypassed(Id, finding.AffectedObject, AppliesToTableWhitelist))
                continue;
            yield return new RuleResult(Id, severity, finding.Message, new[] { finding.AffectedObject }, finding.AffectedDatabase);
        }
    }
}

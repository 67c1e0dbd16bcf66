/*
 * Reports each ALTER DATABASE statement once, naming the database, at Warning severity unless
 * settings override it. The rule opts out of the table whitelist. Only a session bypass key such
 * as "ALTER_DATABASE|Sales" can suppress a finding.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class AlterDatabaseRule : RuleBase
{
    public override string Id => "ALTER_DATABASE";
    public override string DisplayName => "ALTER DATABASE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala gli ALTER DATABASE: modifiche strutturali al database (file, opzioni, modalità) che possono avere effetti estesi."
        : "Flags ALTER DATABASE statements: structural changes to the database (files, options, modes) that can have wide-reaching effects.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public override bool AppliesToTableWhitelist => false;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is AlterDatabaseStatement alterStatement)
        {
            // A statement without a database name, the CURRENT form, is labelled "CURRENT". That
            // label is also the object part of its bypass key.
            var dbName = alterStatement.DatabaseName?.Value ?? "CURRENT";
            var message = UiLanguage.IsItalian ? $"ALTER DATABASE su {dbName}" : $"ALTER DATABASE on {dbName}";
            yield return (message, dbName, null);
        }
    }
}

/*
 * Flags DROP DATABASE at Critical severity, with one finding per listed database, so DROP DATABASE
 * A, B yields two. The database name is the affected object, and the table whitelist is ignored.
 * Only a session bypass key such as "DROP_DATABASE|A" suppresses a finding, and each name is
 * bypassed on its own.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class DropDatabaseRule : RuleBase
{
    public override string Id => "DROP_DATABASE";
    public override string DisplayName => "DROP DATABASE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i DROP DATABASE: eliminano l'intero database, con tutte le tabelle e i dati, in modo permanente."
        : "Flags DROP DATABASE statements: they permanently delete the entire database, including all tables and data.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Critical;
    public override bool AppliesToTableWhitelist => false;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is DropDatabaseStatement dropDb)
        {
            foreach (var database in dropDb.Databases)
            {
                var message = UiLanguage.IsItalian ? $"DROP DATABASE su {database.Value}" : $"DROP DATABASE on {database.Value}";
                yield return (message, database.Value, null);
            }
        }
    }
}

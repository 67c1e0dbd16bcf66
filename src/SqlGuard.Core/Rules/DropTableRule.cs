/*
 * Flags DROP TABLE at Critical severity, with one finding per dropped table, each named
 * schema.table or just table. Whitelist entries apply per table. In DROP TABLE dbo.A, dbo.B, a
 * whitelisted dbo.A is dropped from the results while dbo.B is still reported. No database is
 * reported, even for database-qualified names.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class DropTableRule : RuleBase
{
    public override string Id => "DROP_TABLE";
    public override string DisplayName => "DROP TABLE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i DROP TABLE: eliminano la tabella e tutti i suoi dati in modo permanente."
        : "Flags DROP TABLE statements: they permanently delete the table and all its data.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Critical;
    public override bool AppliesToTableWhitelist => true;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is DropTableStatement dropTable)
        {
            foreach (var schemaObject in dropTable.Objects)
            {
                var tableName = SqlNameHelper.GetTableName(schemaObject);
                var message = UiLanguage.IsItalian ? $"DROP TABLE su {tableName}" : $"DROP TABLE on {tableName}";
                yield return (message, tableName, null);
            }
        }
    }
}

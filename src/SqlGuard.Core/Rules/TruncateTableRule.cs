/*
 * Flags every TRUNCATE TABLE at Warning severity, naming the table as schema.table and reporting
 * any database qualifier separately. So TRUNCATE TABLE SalesDB.dbo.Log yields ("dbo.Log",
 * "SalesDB"). Whitelist entries listing TRUNCATE_TABLE for that table suppress it. Settings can
 * disable the rule or change its severity.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class TruncateTableRule : RuleBase
{
    public override string Id => "TRUNCATE_TABLE";
    public override string DisplayName => "TRUNCATE TABLE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i TRUNCATE TABLE: svuotano la tabella istantaneamente e in molti casi non sono annullabili con un ROLLBACK."
        : "Flags TRUNCATE TABLE statements: they empty the table instantly and in many cases cannot be undone with a ROLLBACK.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public override bool AppliesToTableWhitelist => true;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is TruncateTableStatement trunc)
        {
            var tableName = SqlNameHelper.GetTableName(trunc.TableName);
            var dbName = SqlNameHelper.GetDatabaseName(trunc.TableName);
            var message = UiLanguage.IsItalian ? $"TRUNCATE TABLE su {tableName}" : $"TRUNCATE TABLE on {tableName}";
            yield return (message, tableName, dbName);
        }
    }
}

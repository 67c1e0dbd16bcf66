/*
 * Flags DELETE statements that have no WHERE clause, at Critical severity. The target is named as
 * schema.table, and any database qualifier is reported separately. Any WHERE clause, whatever its
 * condition, prevents the finding. Whitelist entries can suppress it because the rule applies to
 * the table whitelist.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class DeleteWithoutWhereRule : RuleBase
{
    public override string Id => "DELETE_NO_WHERE";
    public override string DisplayName => UiLanguage.IsItalian ? "DELETE senza WHERE" : "DELETE without WHERE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i DELETE privi di clausola WHERE: senza un filtro rischiano di cancellare tutte le righe della tabella invece delle sole righe volute."
        : "Flags DELETE statements without a WHERE clause: without a filter they risk deleting every row in the table instead of just the intended ones.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Critical;
    public override bool AppliesToTableWhitelist => true;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        // Targets that are not named tables, such as table variables, are skipped. For DELETE FROM
        // SalesDB.dbo.Orders the finding is ("dbo.Orders", "SalesDB").
        if (statement is DeleteStatement del && del.DeleteSpecification.WhereClause is null &&
            del.DeleteSpecification.Target is NamedTableReference target)
        {
            var tableName = SqlNameHelper.GetTableName(target.SchemaObject);
            var dbName = SqlNameHelper.GetDatabaseName(target.SchemaObject);
            var message = UiLanguage.IsItalian ? $"DELETE senza WHERE su {tableName}" : $"DELETE without WHERE on {tableName}";
            yield return (message, tableName, dbName);
        }
    }
}

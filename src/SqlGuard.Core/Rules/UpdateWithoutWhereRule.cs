/*
 * Flags UPDATE statements without a WHERE clause at Critical severity. The target is reported as
 * schema.table, plus any database qualifier. Any WHERE clause, even one that matches every row,
 * prevents the finding.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class UpdateWithoutWhereRule : RuleBase
{
    public override string Id => "UPDATE_NO_WHERE";
    public override string DisplayName => UiLanguage.IsItalian ? "UPDATE senza WHERE" : "UPDATE without WHERE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala gli UPDATE privi di clausola WHERE: senza un filtro rischiano di modificare tutte le righe della tabella invece delle sole righe volute."
        : "Flags UPDATE statements without a WHERE clause: without a filter they risk modifying every row in the table instead of just the intended ones.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Critical;
    public override bool AppliesToTableWhitelist => true;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        // Table variables and other targets that are not named tables are skipped. For UPDATE
        // dbo.Orders SET Flag = 0 the finding is ("dbo.Orders", null).
        if (statement is UpdateStatement upd && upd.UpdateSpecification.WhereClause is null &&
            upd.UpdateSpecification.Target is NamedTableReference target)
        {
            var tableName = SqlNameHelper.GetTableName(target.SchemaObject);
            var dbName = SqlNameHelper.GetDatabaseName(target.SchemaObject);
            var message = UiLanguage.IsItalian ? $"UPDATE senza WHERE su {tableName}" : $"UPDATE without WHERE on {tableName}";
            yield return (message, tableName, dbName);
        }
    }
}

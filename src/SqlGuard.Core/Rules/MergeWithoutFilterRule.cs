/*
 * Flags MERGE statements whose WHEN MATCHED action has no extra AND condition, at Warning
 * severity, with one finding per such clause. Only named target tables are checked, and the ON
 * condition is not considered. WHEN NOT MATCHED clauses, by target or by source, are never
 * flagged. Whitelist entries for the target table can suppress the findings.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class MergeWithoutFilterRule : RuleBase
{
    public override string Id => "MERGE_NO_FILTER";
    public override string DisplayName => UiLanguage.IsItalian ? "MERGE senza filtri adeguati" : "MERGE without adequate filters";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i MERGE la cui clausola WHEN MATCHED non ha una condizione di filtro: rischiano di aggiornare o eliminare righe corrispondenti oltre a quelle previste."
        : "Flags MERGE statements whose WHEN MATCHED clause has no filter condition: they risk updating or deleting matching rows beyond the ones intended.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public override bool AppliesToTableWhitelist => true;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is MergeStatement merge && merge.MergeSpecification.Target is NamedTableReference target)
        {
            var tableName = SqlNameHelper.GetTableName(target.SchemaObject);
            foreach (var clause in merge.MergeSpecification.ActionClauses)
            {
                // WHEN MATCHED AND s.Deleted = 1 THEN DELETE has a search condition, so nothing is
                // reported. A plain WHEN MATCHED THEN UPDATE is reported.
                if (clause.Condition == MergeCondition.Matched && clause.SearchCondition is null)
                {
                    var message = UiLanguage.IsItalian ? $"MERGE su {tableName}: WHEN MATCHED senza condizione aggiuntiva" : $"MERGE on {tableName}: WHEN MATCHED without an additional condition";
                    yield return (message, tableName, null);
                }
            }
        }
    }
}

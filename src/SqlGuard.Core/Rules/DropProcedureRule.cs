/*
 * Flags DROP PROCEDURE at Critical severity, with one finding per dropped procedure. Each name is
 * schema.name when a schema is given and bare otherwise. A database qualifier is dropped from the
 * name, and no database is reported. Only session bypass keys can suppress a finding; the table
 * whitelist cannot.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class DropProcedureRule : RuleBase
{
    public override string Id => "DROP_PROCEDURE";
    public override string DisplayName => "DROP PROCEDURE";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala i DROP PROCEDURE: eliminano la stored procedure in modo permanente."
        : "Flags DROP PROCEDURE statements: they permanently delete the stored procedure.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Critical;
    public override bool AppliesToTableWhitelist => false;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        if (statement is DropProcedureStatement dropProc)
        {
            foreach (var schemaObject in dropProc.Objects)
            {
                var procName = SqlNameHelper.GetTableName(schemaObject);
                var message = UiLanguage.IsItalian ? $"DROP PROCEDURE su {procName}" : $"DROP PROCEDURE on {procName}";
                yield return (message, procName, null);
            }
        }
    }
}

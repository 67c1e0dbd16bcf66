/*
 * Flags EXEC calls to stored procedures named in the settings' dangerous-procedure list, with one
 * finding per matching statement. The name compared is schema.name as SqlNameHelper builds it,
 * matched whole and case-insensitively. So an entry "dbo.usp_Purge" matches EXEC DBO.USP_PURGE but
 * not EXEC usp_Purge. The table whitelist is ignored.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlGuard.Core.Localization;

namespace SqlGuard.Core.Rules;

public class DangerousExecRule : RuleBase
{
    public override string Id => "DANGEROUS_EXEC";
    public override string DisplayName => UiLanguage.IsItalian ? "EXEC di stored procedure pericolosa" : "EXEC of a dangerous stored procedure";
    public override string Description => UiLanguage.IsItalian
        ? "Segnala l'esecuzione di una stored procedure presente nell'elenco \"Stored procedure pericolose\" qui sotto — utile per procedure di manutenzione, archiviazione o pulizia dati che non vuoi lanciare per errore."
        : "Flags execution of a stored procedure listed in \"Dangerous stored procedures\" below — useful for maintenance, archiving or data-cleanup procedures you don't want to run by mistake.";
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public override bool AppliesToTableWhitelist => false;

    protected override IEnumerable<(string Message, string AffectedObject, string? AffectedDatabase)> EvaluateCore(TSqlStatement statement, RuleContext context)
    {
        // Only procedure-reference executions pass this check. If any step of the name chain is
        // null, for example when the procedure name is held in a variable, the statement is
        // skipped.
        if (statement is ExecuteStatement exec &&
            exec.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference procRef &&
            procRef.ProcedureReference?.ProcedureReference?.Name != null)
        {
            var procName = SqlNameHelper.GetTableName(procRef.ProcedureReference.ProcedureReference.Name);
            if (context.Settings.DangerousStoredProcedures.Any(p => string.Equals(p, procName, System.StringComparison.OrdinalIgnoreCase)))
            {
                var message = UiLanguage.IsItalian ? $"EXEC di stored procedure pericolosa: {procName}" : $"EXEC of a dangerous stored procedure: {procName}";
                yield return (message, procName, null);
            }
        }
    }
}

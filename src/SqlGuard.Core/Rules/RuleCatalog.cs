/*
 * Fixed list of the nine rule instances, created once and shared by every caller. The shown rules
 * keep no fields, so sharing them carries no per-call state.
 */
using System.Collections.Generic;

namespace SqlGuard.Core.Rules;

public static class RuleCatalog
{
    // New rules: add an entry here (no engine changes needed).
    public static IReadOnlyList<IRule> AllRules { get; } = new IRule[]
    {
        new UpdateWithoutWhereRule(),
        new DeleteWithoutWhereRule(),
        new TruncateTableRule(),
        new DropTableRule(),
        new DropDatabaseRule(),
        new AlterDatabaseRule(),
        new DangerousExecRule(),
        new MergeWithoutFilterRule(),
        new DropProcedureRule(),
    };
}

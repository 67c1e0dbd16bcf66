/*
 * Immutable finding with the rule id and its severity after any settings override. It also holds a
 * message, the affected objects and an optional database. A null object list becomes an empty
 * array, so readers need no null check.
 */
using System;
using System.Collections.Generic;

namespace SqlGuard.Core.Rules;

public class RuleResult
{
    public string RuleId { get; }
    public RuleSeverity Severity { get; }
    public string Message { get; }
    public IReadOnlyList<string> AffectedObjects { get; }
    public string? AffectedDatabase { get; }

    public RuleResult(string ruleId, RuleSeverity severity, string message, IReadOnlyList<string> affectedObjects, string? affectedDatabase = null)
    {
        RuleId = ruleId;
        Severity = severity;
        Message = message;
        AffectedObjects = affectedObjects ?? Array.Empty<string>();
        AffectedDatabase = affectedDatabase;
    }
}

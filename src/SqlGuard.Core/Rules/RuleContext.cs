/*
 * Per-evaluation state read by RuleBase.Evaluate. A finding is suppressed if its "RULE_ID|object"
 * key is in the session set, which works for every rule. For rules that apply to the table
 * whitelist, it is also suppressed when a whitelist entry names a matching table and lists the
 * rule id.
 */
using System.Collections.Generic;
using System.Linq;
using SqlGuard.Core.Configuration;

namespace SqlGuard.Core.Rules;

public class RuleContext
{
    public SqlGuardSettings Settings { get; set; } = new SqlGuardSettings();
    /// <summary>
    /// With this default set, key matching is exact and case-sensitive, unlike the whitelist
    /// checks.
    /// </summary>
    public HashSet<string> SessionBypassKeys { get; set; } = new HashSet<string>();

    public bool IsRuleBypassed(string ruleId, string affectedObject, bool appliesToTableWhitelist = true)
    {
        if (SessionBypassKeys.Contains($"{ruleId}|{affectedObject}"))
            return true;

        if (!appliesToTableWhitelist)
            return false;

        foreach (var entry in Settings.TableWhitelist)
        {
            if (TableNamesMatch(entry.TableName, affectedObject) &&
                entry.IgnoredRuleIds.Any(id => string.Equals(id, ruleId, System.StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Names match case-insensitively. When only one side has a dot, the text up to its first dot
    /// is dropped first. So "dbo.Orders" matches "orders", but "sales.Orders" never matches
    /// "dbo.Orders".
    /// </summary>
    private static bool TableNamesMatch(string whitelistName, string queryName)
    {
        if (string.Equals(whitelistName, queryName, System.StringComparison.OrdinalIgnoreCase))
            return true;

        // Tolerate mixed schema specification: one side schema-qualified, the other not.
        var whitelistHasSchema = whitelistName.IndexOf('.') >= 0;
        var queryHasSchema = queryName.IndexOf('.') >= 0;

        if (whitelistHasSchema && !queryHasSchema)
        {
            var whitelistOnlyName = whitelistName.Substring(whitelistName.IndexOf('.') + 1);
            return string.Equals(whitelistOnlyName, queryName, System.StringComparison.OrdinalIgnoreCase);
        }

        if (!whitelistHasSchema && queryHasSchema)
        {
            var queryOnlyName = queryName.Substring(queryName.IndexOf('.') + 1);
            return string.Equals(queryOnlyName, whitelistName, System.StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}

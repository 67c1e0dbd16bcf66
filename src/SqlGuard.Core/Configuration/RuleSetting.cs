/*
 * One rule's user choice, keyed by RuleId; loading adds an enabled entry for each missing catalog
 * rule.
 */
namespace SqlGuard.Core.Configuration
{
    using SqlGuard.Core.Rules;

    public class RuleSetting
    {
        public string RuleId { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public RuleSeverity? SeverityOverride { get; set; }  // null = use default
    }
}

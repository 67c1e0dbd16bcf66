using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlGuard.Core.Rules
{
    /// <summary>
    /// Una rule riceve uno statement TSql parsato + il <see cref="RuleContext" /> e produce
    /// zero o più <see cref="RuleResult" />. Le rule sono stateless fra un'invocazione e
    /// l'altra: non devono mantenere stato obsoleto al di là del context.
    /// </summary>
    public interface IRule
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        RuleSeverity DefaultSeverity { get; }
        bool AppliesToTableWhitelist { get; }
        /// <summary>
        /// Called once per statement per rule; a throw skips only that pair.
        /// </summary>
        IEnumerable<RuleResult> Evaluate(TSqlStatement statement, RuleContext context);
    }
    
    /// <summary>
    /// Livelli di severity.
    /// </summary>
    public enum RuleSeverity
    {
        /// <summary>
        /// Ordered by numeric value, so comparisons with &lt; and &gt; rank severity.
        /// </summary>
        Info = 0,
        Warning = 1,
        Critical = 2
    }
}

using System.Collections.Generic;
using System.Linq;
using SqlGuard.Core.Rules;

namespace SqlGuard.Core.Engine
{
    /// <summary>
    /// Aggregato dei <see cref="RuleResult" /> prodotti valutando un batch.
    /// Espone flag booleani per severity.
    /// </summary>
    public class AnalysisResult
    {
        public IReadOnlyList<RuleResult> Results { get; }
        
        /// <summary>
        /// Each flag rescans Results; all are false when the list is empty, as on a parse failure.
        /// </summary>
        public bool HasCritical => Results.Any(r => r.Severity == RuleSeverity.Critical);
        public bool HasWarning => Results.Any(r => r.Severity == RuleSeverity.Warning);
        public bool HasInfo => Results.Any(r => r.Severity == RuleSeverity.Info);
        
        public AnalysisResult(IReadOnlyList<RuleResult> results)
        {
            Results = results;
        }
    }
}

using SqlGuard.Core.Rules;

namespace SqlGuard.Core.Engine
{
    /// <summary>
    /// Orchestratore delle rule: parsa il batch e applica ogni <see cref="IRule" />
    /// su ogni statement, aggregando i <see cref="RuleResult" /> prodotti.
    /// </summary>
    public interface IRuleEngine
    {
        /// <summary>
        /// Implementations do not throw; failures yield an empty result.
        /// </summary>
        AnalysisResult Analyze(string sqlText, RuleContext context);
    }
}

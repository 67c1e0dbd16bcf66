/*
 * Runs every injected rule over every parsed statement and collects their findings, failing open.
 * A failed parse or an unexpected error gives an empty AnalysisResult, and a rule that throws
 * loses only its findings for that statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SqlGuard.Core.Logging;
using SqlGuard.Core.Parsing;
using SqlGuard.Core.Rules;

namespace SqlGuard.Core.Engine
{
    /// <summary>
    /// Implementazione di <see cref="IRuleEngine" />. Fail-open: un errore del parser o
    /// dell'intera analisi produce un risultato vuoto; una rule che lancia viene saltata
    /// solo per lo statement corrente.
    /// </summary>
    public class RuleEngine : IRuleEngine
    {
        private readonly ISqlParser _parser;
        private readonly IReadOnlyList<IRule> _rules;
        private readonly ILogger _logger;

        public RuleEngine(ISqlParser parser, IEnumerable<IRule> rules, ILogger logger)
        {
            _parser = parser;
            // Copies the rules once, so a lazy sequence is not enumerated again on each Analyze
            // call.
            _rules = rules.ToList();
            _logger = logger;
        }

        public AnalysisResult Analyze(string sqlText, RuleContext context)
        {
            var results = new List<RuleResult>();
            try
            {
                var parsed = _parser.Parse(sqlText);
                // An unparseable batch runs no rules and reports nothing, so
                // ConfirmationRequirement.From returns Mode None for it.
                if (!parsed.Success)
                {
                    return new AnalysisResult(results);
                }

                // Findings follow statement order, and within each statement the rule order given
                // to the constructor.
                foreach (var statement in parsed.Statements)
                {
                    foreach (var rule in _rules)
                    {
                        try
                        {
                            results.AddRange(rule.Evaluate(statement, context));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Rule '{rule.Id}' threw, skipping it for this statement", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Findings already collected for earlier statements are discarded here rather than
                // returned.
                _logger.LogError("RuleEngine.Analyze failed, failing open", ex);
                return new AnalysisResult(new List<RuleResult>());
            }

            return new AnalysisResult(results);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using SqlGuard.Core.Rules;

namespace SqlGuard.Core.Engine
{
    /// <summary>
    /// Confirmation requirement for a plan with critical risks. Below a threshold of
    /// distinct critical objects, we ask for one simple click-through confirmation; above
    /// the threshold (mass operations), the type-to-confirm guardrail comes back.
    /// </summary>
    public sealed class ConfirmationRequirement
    {
        /// <summary>Applies the one-click mode up to this distinct-object threshold, type-to-confirm above it.</summary>
        public const int DefaultPerObjectThreshold = 5;
        public ConfirmationMode Mode { get; }
        public IReadOnlyList<string> Objects { get; }

        private ConfirmationRequirement(ConfirmationMode mode, IReadOnlyList<string> objects)
        {
            Mode = mode;
            Objects = objects;
        }

        /// <summary>
        /// Derives the requirement from a set of results. Distinct objects only on critical ones.
        /// If <c>HasCritical</c> is false, mode is <see cref="ConfirmationMode.None" />.
        /// </summary>
        public static ConfirmationRequirement From(AnalysisResult analysis, int perObjectThreshold = DefaultPerObjectThreshold)
        {
            // No critical result means None with an empty list, whatever the threshold.
            if (!analysis.HasCritical) return new ConfirmationRequirement(ConfirmationMode.None, Array.Empty<string>());

            // Blank names are dropped and names differing only in case count once: "dbo.T" and
            // "DBO.t" make one object.
            var distinct = analysis.Results
                .Where(r => r.Severity == RuleSeverity.Critical)
                .SelectMany(r => r.AffectedObjects)
                .Where(o => !string.IsNullOrWhiteSpace(o))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Critical results with no named objects give a count of 0 and fall into ObjectCount,
            // not PerObject. Example: 5 objects is PerObject, 6 is ObjectCount.
            var mode = distinct.Count >= 1 && distinct.Count <= perObjectThreshold
                ? ConfirmationMode.PerObject
                : ConfirmationMode.ObjectCount;

            return new ConfirmationRequirement(mode, distinct);
        }

        /// <summary>How many confirmations are required on the modal per <see cref="ConfirmationMode.ObjectCount" /> mode.</summary>
        public int ConfirmationCount => Math.Max(1, Objects.Count);
    }
}

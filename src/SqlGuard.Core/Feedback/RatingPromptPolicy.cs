using System;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Decide se al prossimo evento valutabile è il momento di chiedere il voto.
    ///
    /// Regole:
    ///   - non prima di 21 giorni dall'installazione
    ///   - non prima di 3 warning effettivi intercettati
    ///   - finché non è stata data una risposta, al massimo 3 prompt in tutto;
    ///     dopo il terzo non si chiede mai più, anche a chi ignora
    ///   - dopo un prompt inevaso, il successivo non prima di 30 giorni
    ///
    /// La classe non legge l'orologio: chi la chiama passa l'istante.
    /// </summary>
    public static class RatingPromptPolicy
    {
        public const int MinDays = 21;
        public const int MinWarnings = 3;
        public const int MaxPrompts = 3;
        public const int SnoozeDays = 30;

        /// <summary>
        /// Rules are checked in order and any failing one returns false; a null state or Done
        /// always wins, and a missing FirstSeenUtc never prompts.
        /// </summary>
        public static bool ShouldPrompt(RatingState s, DateTime nowUtc)
        {
            if (s == null || s.Done) return false;
            if (!s.FirstSeenUtc.HasValue || !Elapsed(s.FirstSeenUtc.Value, nowUtc, MinDays)) return false;
            if (s.WarningsShown < MinWarnings) return false;
            if (s.PromptsShown >= MaxPrompts) return false;
            // With no LastPromptUtc the snooze is skipped, so the first prompt depends only on the
            // earlier rules.
            if (s.LastPromptUtc.HasValue && !Elapsed(s.LastPromptUtc.Value, nowUtc, SnoozeDays)) return false;

            return true;
        }

        /// <summary>
        /// Inclusive bound: exactly 21 days after install, at the same instant, already counts as
        /// elapsed.
        /// </summary>
        private static bool Elapsed(DateTime sinceUtc, DateTime nowUtc, int days)
            => (nowUtc - sinceUtc) >= TimeSpan.FromDays(days);
    }
}

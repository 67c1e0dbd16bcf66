using System;

namespace SqlGuard.Core.Feedback
{
    /// <summary>
    /// Stato persistito della richiesta di voto. Vive nel core per poterne testare
    /// la politica; solo la lettura/scrittura riguarda il file.
    /// </summary>
    public class RatingState
    {
        /// <summary>Quando il plugin è stato attivato per la prima volta, UTC. Mai azzerato.</summary>
        public DateTime? FirstSeenUtc { get; set; }

        /// <summary>Warning reali mostrati a schermo. Solo quelli con un popup effettivo.</summary>
        public int WarningsShown { get; set; }

        /// <summary>
        /// Counts prompts ever shown; the policy stops once it reaches 3, even without an answer.
        /// </summary>
        public int PromptsShown { get; set; }
        /// <summary>
        /// Start of the 30-day snooze; null means no prompt has been shown yet.
        /// </summary>
        public DateTime? LastPromptUtc { get; set; }

        /// <summary>Ha lasciato un voto o rifiutato: non si chiede più.</summary>
        public bool Done { get; set; }
    }
}

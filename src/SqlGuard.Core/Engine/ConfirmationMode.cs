namespace SqlGuard.Core.Engine
{
    /// <summary>
    /// Modalità di conferma richiesta dalla finestra Risk Analysis quando
    /// ci sono rischi critici in un plan.
    /// </summary>
    public enum ConfirmationMode
    {
        /// <summary>No critical risks: no explicit confirmation needed.</summary>
        None = 0,

        /// <summary>
        /// ≤ 5 distinct objects critici: basta un click "Confirm and Execute"
        /// nel modal Risk Analysis (nessun text-typing).
        /// </summary>
        PerObject = 1,

        /// <summary>
        /// &gt; 5 distinct objects critici (mass op): il modal richiede di
        /// digitare il numero N degli oggetti (<see cref="ConfirmationRequirement.Objects" />.Count)
        /// prima che il bottone abiliti.
        /// </summary>
        ObjectCount = 2,
    }
}

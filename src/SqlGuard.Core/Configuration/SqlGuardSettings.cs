using System.Collections.Generic;

namespace SqlGuard.Core.Configuration
{
    /// <summary>
    /// Settings root: rule, whitelist, lista SP considerate distruttive, error reporting.
    /// </summary>
    public class SqlGuardSettings
    {
        /// <summary>
        /// Defaults may be replaced by null during deserialisation; Normalize restores them.
        /// </summary>
        public List<RuleSetting> Rules { get; set; } = new List<RuleSetting>();
        public List<WhitelistEntry> TableWhitelist { get; set; } = new List<WhitelistEntry>();
        
        /// <summary>
        /// SP considerate "distruttive"; l'utente puo' aggiungere/rimuovere via pannello settings.
        /// </summary>
        public List<string> DangerousStoredProcedures { get; set; } = new List<string>();
        
        /// <summary>
        /// Invio degli stacktrace di exception interne. Attivo per default.
        /// </summary>
        public bool ErrorReportingEnabled { get; set; } = true;
    }
}

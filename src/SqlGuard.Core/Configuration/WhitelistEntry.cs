using System.Collections.Generic;

namespace SqlGuard.Core.Configuration
{
    /// <summary>
    /// Entry per la whitelist di tabelle: una tabella puo' ignorare un subset
    /// di rule pre-esistenti (o tutte, lasciando vuota la lista).
    /// </summary>
    public class WhitelistEntry
    {
        public string TableName { get; set; } = "";
        /// <summary>
        /// An empty list means every rule is ignored for this table.
        /// </summary>
        public List<string> IgnoredRuleIds { get; set; } = new List<string>();
    }
}

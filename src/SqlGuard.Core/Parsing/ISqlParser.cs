namespace SqlGuard.Core.Parsing
{
    /// <summary>
    /// Astrazione sopra al parser di Microsoft.SqlServer.TransactSql.ScriptDom.
    /// Permette di iniettare un mock per testare le rule senza dipendere dal parser reale.
    /// </summary>
    public interface ISqlParser
    {
        /// <summary>
        /// A result with Success false makes the engine skip every rule.
        /// </summary>
        SqlParseResult Parse(string sqlText);
    }
}

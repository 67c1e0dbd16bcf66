using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlGuard.Core.Rules;

internal static class SqlNameHelper
{
    /// <summary>
    /// Drops server and database parts. SalesDB.dbo.Customers gives "dbo.Customers", and bare
    /// Customers gives "Customers". Bypass keys and whitelist entries compare against this form.
    /// </summary>
    public static string GetTableName(SchemaObjectName schemaObject)
    {
        var schema = schemaObject.SchemaIdentifier?.Value;
        var name = schemaObject.BaseIdentifier.Value;
        return string.IsNullOrEmpty(schema) ? name : $"{schema}.{name}";
    }

    public static string GetTableName(Identifier identifier) => identifier.Value;

    /// <summary>
    /// Returns the database part of a qualified name (e.g. "SalesDB" in
    /// "SalesDB.dbo.Customers"), or null when the name is not database-qualified.
    /// </summary>
    public static string? GetDatabaseName(SchemaObjectName schemaObject)
        => schemaObject.DatabaseIdentifier?.Value;
}

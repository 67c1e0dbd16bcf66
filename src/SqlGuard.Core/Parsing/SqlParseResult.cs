/*
 * Immutable outcome of ScriptDomSqlParser.Parse. On failure, Statements is empty and Errors has at
 * least one message. On success, Errors is empty.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlGuard.Core.Parsing;

public class SqlParseResult
{
    public bool Success { get; }
    public IReadOnlyList<TSqlStatement> Statements { get; }
    public IReadOnlyList<string> Errors { get; }

    public SqlParseResult(bool success, IReadOnlyList<TSqlStatement> statements, IReadOnlyList<string> errors)
    {
        Success = success;
        Statements = statements;
        Errors = errors;
    }
}

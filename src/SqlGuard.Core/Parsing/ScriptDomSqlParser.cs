/*
 * Turns T-SQL text into a flat list of statements, using the loaded ScriptDom assembly's TSql
 * parser class with the highest version number. Reflection finds that class once and caches it.
 * Parse creates a fresh parser for each call and treats any reported error as a failure. It
 * returns exceptions as a failed result instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlGuard.Core.Parsing;

public class ScriptDomSqlParser : ISqlParser
{
    /// <summary>
    /// Sorts by the numeric part, so TSql160Parser wins over TSql80Parser even though "80" sorts
    /// after "160" as text. Returns null when no class matches.
    /// </summary>
    private static Type? ResolveNewestParserType()
    {
        return typeof(TSqlFragment).Assembly
            .GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && Regex.IsMatch(t.Name, @"^TSql\d+Parser$"))
            .OrderByDescending(t => int.Parse(Regex.Match(t.Name, @"\d+").Value))
            .FirstOrDefault();
    }

    /// <summary>
    /// Lazy runs the reflection scan only once, on the first Parse call.
    /// </summary>
    private static readonly Lazy<Type?> ParserType = new Lazy<Type?>(ResolveNewestParserType);

    public SqlParseResult Parse(string sqlText)
    {
        try
        {
            var parserType = ParserType.Value;
            if (parserType is null)
            {
                var loadedAssembly = typeof(TSqlFragment).Assembly.FullName;
                return new SqlParseResult(
                    false,
                    Array.Empty<TSqlStatement>(),
                    new[] { $"No TSqlNNNParser type found in loaded ScriptDom assembly ({loadedAssembly})" });
            }

            // The single constructor argument true is the parser's initial QUOTED_IDENTIFIER
            // setting.
            var parser = (TSqlParser)Activator.CreateInstance(parserType, new object[] { true })!;

            using var reader = new StringReader(sqlText);
            var fragment = parser.Parse(reader, out var errors);

            var errorMessages = errors.Select(e => e.Message).ToList();
            // Any reported error counts as failure, even when a fragment came back.
            if (fragment is not TSqlScript script || errorMessages.Count > 0)
            {
                if (errorMessages.Count == 0)
                    errorMessages.Add("Unknown parse failure");
                return new SqlParseResult(false, Array.Empty<TSqlStatement>(), errorMessages);
            }

            var statements = new List<TSqlStatement>();
            // Batches separated by GO are merged into one statement list, in script order.
            foreach (var batch in script.Batches)
            {
                statements.AddRange(batch.Statements);
            }

            return new SqlParseResult(true, statements, Array.Empty<string>());
        }
        catch (Exception ex)
        {
            return new SqlParseResult(false, Array.Empty<TSqlStatement>(), new[] { ex.Message });
        }
    }
}

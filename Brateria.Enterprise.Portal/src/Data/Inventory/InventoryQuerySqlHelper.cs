/*
 * Checks user-written PostgreSQL text and wraps it into the queries the portal runs: plain
 * execution, paging, counting, target-ID extraction and selection export. Every builder first
 * passes the text through PrepareSelectQueryForExecution, which accepts one SELECT or WITH
 * statement and rejects write and transaction keywords. Keyword and structure checks run on a copy
 * from Mask, where comments, quoted literals, quoted identifiers and dollar strings are blanked to
 * spaces of the same length. Because the length is kept, match indexes found in the copy can be
 * used to cut the original text. GetParameterDefinitions describes each @name for binding and
 * treats a parameter as a list only when its name and array cast both fit.
 */
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Portal.Data.Inventory;

internal static class InventoryQuerySqlHelper
{
    private static readonly Regex ForbiddenSqlRegex = new(
        @"\b(insert|update|delete|merge|alter|drop|truncate|create|call|do|grant|revoke|copy|into|set|reset|commit|rollback|begin)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsValidParameterName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        Regex.IsMatch(name, "^@?[A-Za-z_][A-Za-z0-9_]*$");

    public static bool IsDocumentIdColumn(string name) =>
        name.Equals("Id", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("DocumentId", StringComparison.OrdinalIgnoreCase);

    public static bool IsDocumentFolderIdColumn(string name) =>
        name.Equals("FolderId", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("DocumentFolderId", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A document ID column wins over a folder ID column when both are present, so a result with Id
    /// and FolderId targets documents.
    /// </summary>
    public static InventoryQueryTargetType DetermineTargetType(IEnumerable<string> columns)
    {
        var columnArray = columns.ToArray();
        if (columnArray.Any(IsDocumentIdColumn)) return InventoryQueryTargetType.Document;
        return columnArray.Any(IsDocumentFolderIdColumn)
            ? InventoryQueryTargetType.DocumentFolder
            : InventoryQueryTargetType.None;
    }

    public static string PrepareSelectQueryForExecution(string queryText)
    {
        if (string.IsNullOrWhiteSpace(queryText)) throw new InvalidOperationException("QueryRequiresText");
        var masked = Mask(queryText);
        // The first semicolon outside comments and literals ends the statement; "select 1; select
        // 2" throws, while "select 1; -- note" passes because the comment was blanked.
        var semicolon = masked.IndexOf(';');
        if (semicolon >= 0)
        {
            if (!string.IsNullOrWhiteSpace(masked[(semicolon + 1)..]))
                throw new InvalidOperationException("OnlySingleSelectStatementAllowed");
            // The original text is cut at the same index, which lines up because masking keeps the
            // length.
            queryText = queryText[..semicolon];
            masked = masked[..semicolon];
        }

        // Checked on masked text, so comments before SELECT or WITH are allowed.
        if (!Regex.IsMatch(masked, @"^\s*(select|with)\b", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("OnlySelectQueriesAllowed");
        if (ForbiddenSqlRegex.IsMatch(MaskParameters(masked)))
            throw new InvalidOperationException("QueryMustBeSelect");

        // The unmasked text is returned, so comments before the semicolon stay in it.
        return queryText.Trim();
    }

    public static IReadOnlyList<InventoryQueryParameterDefinition> GetParameterDefinitions(string queryText)
    {
        // Blank text yields no parameters instead of throwing.
        if (string.IsNullOrWhiteSpace(queryText)) return Array.Empty<InventoryQueryParameterDefinition>();
        var masked = Mask(queryText);
        // The lookbehind skips a name preceded by a second @, and names are deduplicated
        // case-insensitively with the first spelling kept, so @Tag and @tag give one definition.
        // AllowNull is true when the name appears anywhere followed by IS NULL, optionally after a
        // scalar or array cast, as in @states::int[] IS NULL.
        return Regex.Matches(masked, @"(?<!@)@([A-Za-z_][A-Za-z0-9_]*)")
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new InventoryQueryParameterDefinition(
                name,
                Regex.IsMatch(masked, @"@" + Regex.Escape(name) + @"\b\s*(?:::\s*[a-z0-9_]+\s*(?:\[\s*\]\s*)?)?is\s+null\b", RegexOptions.IgnoreCase),
                GetListKind(masked, name)))
            .ToArray();
    }

    /// <summary>
    /// Only the six recognised names can become list parameters; any other name returns None at
    /// once.
    /// </summary>
    private static InventoryQueryListKind GetListKind(string mask, string name)
    {
        var kind = name.ToLowerInvariant() switch
        {
            "states" => InventoryQueryListKind.States,
            "processstepids" => InventoryQueryListKind.ProcessStepIds,
            "processstepnames" => InventoryQueryListKind.ProcessStepNames,
            "collectionids" => InventoryQueryListKind.CollectionIds,
            "tagids" => InventoryQueryListKind.TagIds,
            "accesslabels" => InventoryQueryListKind.AccessLabels,
            _ => InventoryQueryListKind.None
        };
        if (kind == InventoryQueryListKind.None) return kind;

        var casts = Regex.Matches(mask, @"@" + Regex.Escape(name) + @"\b\s*::\s*([a-z0-9_]+)\s*\[\s*\]", RegexOptions.IgnoreCase);
        // A recognised name that is never cast to an array stays a scalar, so @tagIds alone gives
        // None.
        if (casts.Count == 0) return InventoryQueryListKind.None;
        var expected = kind switch
        {
            InventoryQueryListKind.States => new[] { "integer", "int", "int4" },
            InventoryQueryListKind.ProcessStepNames or InventoryQueryListKind.AccessLabels => new[] { "text" },
            _ => new[] { "bigint", "int8" }
        };
        // Every array cast of the name is checked: @tagIds::bigint[] gives TagIds, but any
        // @tagIds::int[] throws with the first expected type in the message.
        if (casts.Any(c => !expected.Contains(c.Groups[1].Value, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Lijstparameter @{name} vereist {expected[0]}[].");
        return kind;
    }

    /// <summary>
    /// Combines the Array flag with the element type that GetListKind expects for that kind; None
    /// has no array type and throws.
    /// </summary>
    public static NpgsqlTypes.NpgsqlDbType ListDbType(InventoryQueryListKind kind) =>
        NpgsqlTypes.NpgsqlDbType.Array | kind switch
        {
            InventoryQueryListKind.States => NpgsqlTypes.NpgsqlDbType.Integer,
            InventoryQueryListKind.ProcessStepNames or InventoryQueryListKind.AccessLabels => NpgsqlTypes.NpgsqlDbType.Text,
            InventoryQueryListKind.ProcessStepIds or InventoryQueryListKind.CollectionIds or InventoryQueryListKind.TagIds => NpgsqlTypes.NpgsqlDbType.Bigint,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

    public static string PreparePageQuery(string query, IReadOnlyList<string> columns, int page,
        int pageSize)
    {
        // Page is zero-based and pageSize must be 1 to 1000; an invalid pageSize also reports the
        // page argument.
        if (page < 0 || pageSize < 1 || pageSize > 1000) throw new ArgumentOutOfRangeException(nameof(page));

        var prepared = PrepareSelectQueryForExecution(query);

        // Builds a same-length copy with literals, comments and parameters blanked, then blanks
        // everything inside parentheses, brackets included, leaving only the outer statement's top
        // level so LIMIT or ORDER BY inside subqueries or CTEs is ignored.
        var structuralSql = MaskParameters(Mask(prepared)).ToCharArray();
        var parenthesesDepth = 0;
        for (var i = 0; i < structuralSql.Length; i++)
        {
            if (structuralSql[i] == '(')
                parenthesesDepth++;
            if (parenthesesDepth > 0 && structuralSql[i] != ')')
                structuralSql[i] = ' ';
            else if (structuralSql[i] == ')')
            {
                parenthesesDepth--;
                structuralSql[i] = ' ';
            }

            // A closing bracket before its opener makes the depth negative and throws at once;
            // leftover depth throws after the loop.
            if (parenthesesDepth < 0)
                throw new InvalidOperationException("Unbalanced query parentheses.");
        }

        if (parenthesesDepth != 0)
            throw new InvalidOperationException("Unbalanced query parentheses.");

        var bodySql = new string(structuralSql);
        // These top-level clauses are rejected because paging appends its own LIMIT and OFFSET.
        if (Regex.IsMatch(bodySql, @"\b(offset|fetch|for)\b", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("Remove the outer OFFSET, FETCH or FOR clause before paging.");

        long? queryRowLimit = null;
        var limitMatch = Regex.Match(bodySql, @"\blimit\b", RegexOptions.IgnoreCase);
        if (limitMatch.Success)
        {
            // Everything from the first top-level LIMIT must be exactly "LIMIT n"; LIMIT ALL,
            // expressions, parameters, trailing text or a value too large for long throw.
            var limitText = bodySql[limitMatch.Index..];
            var numericLimit = Regex.Match(limitText, @"^limit\s+(\d+)\s*$", RegexOptions.IgnoreCase);
            if (!numericLimit.Success || !long.TryParse(numericLimit.Groups[1].Value, out var rowLimit))
                throw new InvalidOperationException("Paging requires a constant outer LIMIT.");
            queryRowLimit = rowLimit;
            // The limit is removed from both strings at the same index and kept to cap the page.
            prepared = prepared[..limitMatch.Index];
            bodySql = bodySql[..limitMatch.Index];
        }

        // Without a top-level ORDER BY, one on the first document ID column, else folder ID
        // column, is appended so pages are stable; double quotes in the name are doubled for the
        // quoted identifier.
        if (!Regex.IsMatch(bodySql, @"\border\s+by\b", RegexOptions.IgnoreCase))
        {
            var orderColumn = columns.FirstOrDefault(IsDocumentIdColumn)
                              ?? columns.FirstOrDefault(IsDocumentFolderIdColumn);
            if (orderColumn == null)
                throw new InvalidOperationException("Add ORDER BY on a unique result column to page this query.");
            prepared += "\nORDER BY \"" + orderColumn.Replace("\"", "\"\"") + "\"";
        }
        // Checked arithmetic throws instead of wrapping. One row more than pageSize is requested;
        // with an original LIMIT 50, pageSize 20 and page 2, the offset is 40 and only min(21, 50
        // − 40) = 10 rows are asked for, and at page 3 the negative remainder clamps to LIMIT 0.
        var rowOffset = checked((long)page * pageSize);
        var rowsToFetch = queryRowLimit == null
            ? pageSize + 1L
            : Math.Min(pageSize + 1L, Math.Max(0L, queryRowLimit.Value - rowOffset));
        return prepared + $"\nLIMIT {rowsToFetch} OFFSET {rowOffset}";
    }

    /// <summary>
    /// Follows DetermineTargetType's priority; for documents a DocumentId column is preferred over
    /// Id, the first match in column order is taken, and null means neither kind exists.
    /// </summary>
    public static string? TargetColumn(IReadOnlyList<string> columns) =>
        DetermineTargetType(columns) switch
        {
            InventoryQueryTargetType.DocumentFolder => columns.FirstOrDefault(IsDocumentFolderIdColumn),
            InventoryQueryTargetType.Document => columns.FirstOrDefault(c => c.Equals("DocumentId", StringComparison.OrdinalIgnoreCase))
                                                ?? columns.FirstOrDefault(IsDocumentIdColumn),
            _ => null
        };

    /// <summary>
    /// Yields the column of subquery q as bigint only when its text is 1 to 19 digits and between 1
    /// and the long maximum; otherwise the CASE has no ELSE and gives NULL. Example: '42' gives 42,
    /// while '0', '-5' or 'abc' give NULL. The digit test runs first so the numeric cast only sees
    /// digits.
    /// </summary>
    public static string TargetExpression(string column)
    {
        var q = "q.\"" + column.Replace("\"", "\"\"") + "\"";
        return $"CASE WHEN {q}::text ~ '^[0-9]{{1,19}}$' THEN CASE WHEN {q}::text::numeric BETWEEN 1 AND 9223372036854775807 THEN {q}::text::bigint END END";
    }

    /// <summary>
    /// Returns total rows and, with a target column, the count of distinct usable IDs, which skips
    /// NULLs; without one, both values are count(*).
    /// </summary>
    public static string PrepareCountQuery(string query, IReadOnlyList<string> columns)
    {
        var prepared = PrepareSelectQueryForExecution(query);
        var targetColumn = TargetColumn(columns);
        return "SELECT count(*)," + (targetColumn == null ? "count(*)" : "count(DISTINCT (" + TargetExpression(targetColumn) + "))") +
               " FROM (\n" + prepared + "\n) q";
    }

    public static string PrepareTargetQuery(string query, IReadOnlyList<string> columns)
    {
        // Throws when the result has no document or folder ID column; otherwise yields one target
        // expression per row.
        var targetColumn = TargetColumn(columns) ?? throw new InvalidOperationException("Deze query bevat geen document- of folder-ID.");
        return $"SELECT {TargetExpression(targetColumn)} FROM (\n{PrepareSelectQueryForExecution(query)}\n) q";
    }

    public static string PrepareSelectionExport(string query, IReadOnlyList<string> columns, Guid selectionId)
    {
        // Keeps only rows whose target ID is marked included for this selection; the Guid is
        // written in hyphenated D format as a uuid literal, and rows with a NULL target never
        // match.
        var targetColumn = TargetColumn(columns) ?? throw new InvalidOperationException("Geen selecteerbare ID.");
        return $"SELECT q.* FROM (\n{PrepareSelectQueryForExecution(query)}\n) q " +
               $"WHERE EXISTS(SELECT 1 FROM \"InventoryQuerySelectionTargets\" s " +
               $"WHERE s.\"SelectionId\"='{selectionId:D}'::uuid AND s.\"Included\" AND s.\"TargetId\"=({TargetExpression(targetColumn)}))";
    }

    private static string MaskParameters(string sql) =>
        Regex.Replace(sql, @"(?<!@)@[A-Za-z_][A-Za-z0-9_]*", m => new string(' ', m.Length));

    /// <summary>
    /// Scans left to right; at each comment, quoted literal, quoted identifier or dollar string it
    /// finds the end and blanks the span, keeping newlines, so output and input have equal length.
    /// An unterminated construct throws.
    /// </summary>
    private static string Mask(string sql)
    {
        var chars = sql.ToCharArray();
        for (var i = 0; i < sql.Length;)
        {
            var start = i;
            var end = i;
            // A line comment runs to the next newline or the end; the newline itself is kept.
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                end = sql.IndexOf('\n', i);
                if (end < 0) end = sql.Length;
            }
            else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var depth = 1;
                end = i + 2;
                while (end < sql.Length && depth > 0)
                {
                    if (end + 1 < sql.Length && sql[end] == '/' && sql[end + 1] == '*')
                    {
                        depth++;
                        end += 2;
                    }
                    else if (end + 1 < sql.Length && sql[end] == '*' && sql[end + 1] == '/')
                    {
                        depth--;
                        end += 2;
                    }
                    else
                        end++;
                }

                if (depth != 0)
                    throw new InvalidOperationException("Unterminated PostgreSQL comment.");
            }
            else if (sql[i] == '"' || sql[i] == '\'')
            {
                var quote = sql[i];
                var closed = false;
                // A quote right after a standalone E or e opens an escape string where a backslash
                // skips the next character; the check before the E keeps a name ending in e, as in
                // name'x', from counting.
                var escaped = quote == '\'' && i > 0 && (sql[i - 1] == 'E' || sql[i - 1] == 'e') &&
                              (i == 1 || !char.IsLetterOrDigit(sql[i - 2]));
                end = i + 1;
                while (end < sql.Length)
                {
                    if (escaped && sql[end] == '\\')
                    {
                        end = Math.Min(end + 2, sql.Length);
                        continue;
                    }

                    // A doubled quote stays inside the literal, so 'it''s' is one literal.
                    if (sql[end++] == quote)
                    {
                        if (end < sql.Length && sql[end] == quote)
                            end++;
                        else
                        {
                            closed = true;
                            break;
                        }
                    }
                }

                if (!closed)
                    throw new InvalidOperationException("Unterminated PostgreSQL literal or identifier.");
            }
            else if (sql[i] == '$' && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] is '_' or '$')))
            {
                // A $ after an identifier character or another $ opens nothing; otherwise $$ or
                // $tag$ runs to the next identical tag, while $1 fails the pattern and is left
                // unmasked.
                var tag = Regex.Match(sql[i..], @"^\$(?:[A-Za-z_][A-Za-z0-9_]*)?\$");
                if (tag.Success)
                {
                    var closeTag = sql.IndexOf(tag.Value, i + tag.Length, StringComparison.Ordinal);
                    if (closeTag < 0)
                        throw new InvalidOperationException("Unterminated PostgreSQL dollar literal.");
                    end = closeTag + tag.Length;
                }
            }

            // Ordinary characters are left unchanged and the scan moves on by one.
            if (end == start)
            {
                i++;
                continue;
            }

            // Keep indexes aligned for Regex.Matches while hiding every lexical construct.
            for (; i < end && i < chars.Length; i++)
                chars[i] = sql[i] is '\n' or '\r' ? sql[i] : ' ';
        }

        return new string(chars);
    }
}

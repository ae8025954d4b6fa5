// Stand-in for Microsoft.Data.SqlClient: the T-SQL that the product's given SQL sends, rewritten before Npgsql runs it
// to the PostgreSQL statement that does the same (SqlCommand, and the raw SQL of contexts on UseSqlServer). Only the
// constructs that SQL uses: [bracketed] and dbo-qualified names, unquoted names in another case than the schema's,
// sys.sp_getapplock / sp_releaseapplock (008 PublicationSession), the claim's UPDATE of a SELECT TOP ... WITH (ROWLOCK,
// READPAST) CTE with OUTPUT (015 DocumentFileClaimService), STRING_SPLIT (022 DuplicateRemover), sys.views (014) and
// SELECT TOP (063 RelationalDatabase preview). Anything else is sent as it is.
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    internal static class TSqlRewriter
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        // DECLARE @r int; EXEC @r = sys.sp_getapplock @Resource = @x, @LockMode = 'Exclusive', @LockOwner = 'Session',
        // @LockTimeout = @y; SELECT @r;
        private static readonly Regex GetAppLock = new(@"^\s*DECLARE\s+(?<result>@\w+)\s+int\s*;\s*EXEC\s+\k<result>\s*=\s*(?:sys\.)?sp_getapplock\s+@Resource\s*=\s*(?<resource>@\w+)\s*,\s*@LockMode\s*=\s*'Exclusive'\s*,\s*@LockOwner\s*=\s*'Session'\s*,\s*@LockTimeout\s*=\s*(?<timeout>@\w+)\s*;\s*SELECT\s+\k<result>\s*;?\s*$", Options);

        // EXEC sys.sp_releaseapplock @Resource, 'Session';
        private static readonly Regex ReleaseAppLock = new(@"^\s*EXEC\s+(?:sys\.)?sp_releaseapplock\s+(?:@Resource\s*=\s*)?(?<resource>@\w+)\s*,\s*(?:@LockOwner\s*=\s*)?'Session'\s*;?\s*$", Options);

        // WITH cte AS (SELECT TOP (n) * FROM T WITH (ROWLOCK, READPAST) <where/order>) UPDATE cte SET ... OUTPUT inserted.a, ...
        private static readonly Regex ClaimUpdate = new(@"^\s*WITH\s+(?<cte>\w+)\s+AS\s*\(\s*SELECT\s+TOP\s*\((?<top>[^)]+)\)\s*\*\s*FROM\s+(?<table>""[^""]+""|\w+)\s+WITH\s*\(\s*ROWLOCK\s*,\s*READPAST\s*\)(?<rest>.*?)\)\s*UPDATE\s+\k<cte>\s+SET\s+(?<set>.*?)\s+OUTPUT\s+(?<output>.*?)\s*;?\s*$", Options);

        // column IN (SELECT value FROM STRING_SPLIT(@list, ','))
        private static readonly Regex StringSplit = new(@"(?<column>""[^""]+""|\w+)\s+IN\s*\(\s*SELECT\s+value\s+FROM\s+STRING_SPLIT\s*\(\s*(?<list>@\w+)\s*,\s*(?<separator>'[^']*')\s*\)\s*\)", Options);

        private static readonly Regex SysViews = new(@"\bsys\.views\b", Options);

        private static readonly Regex SelectTop = new(@"^\s*SELECT\s+TOP\s*(?:\((?<top>[^)]+)\)|(?<top>\d+))\s+(?<rest>.*?)\s*;?\s*$", Options);

        // The tokens the names are read between: strings, quoted names, comments and parameters are left as they are.
        private static readonly Regex Tokens = new(@"'(?:[^']|'')*'|""(?:[^""]|"""")*""|--[^\n]*|/\*.*?\*/|@@?\w+|(?<dbo>(?:\[dbo\]|\bdbo\b)\s*\.\s*)|\[(?<bracketed>[^\]]+)\]|(?<word>\b[A-Za-z_][\w$#]*)", Options);

        // T-SQL's reserved keywords: a statement cannot use them as bare names, so they are never taken for one.
        private static readonly HashSet<string> Reserved = new((
            "add all alter and any as asc authorization backup begin between break browse bulk by cascade case check checkpoint " +
            "close clustered coalesce collate column commit compute constraint contains containstable continue convert create " +
            "cross current current_date current_time current_timestamp current_user cursor database dbcc deallocate declare " +
            "default delete deny desc disk distinct distributed double drop dump else end errlvl escape except exec execute " +
            "exists exit external fetch file fillfactor for foreign freetext freetexttable from full function goto grant group " +
            "having holdlock identity identity_insert identitycol if in index inner insert intersect into is join key kill left " +
            "like lineno load merge national nocheck nonclustered not null nullif of off offsets on open opendatasource " +
            "openquery openrowset openxml option or order outer over percent pivot plan precision primary print proc procedure " +
            "public raiserror read readtext reconfigure references replication restore restrict return revert revoke right " +
            "rollback rowcount rowguidcol rule save schema select session_user set setuser shutdown some statistics system_user " +
            "table tablesample textsize then to top tran transaction trigger truncate try_convert tsequal union unique unpivot " +
            "update updatetext use user values varying view waitfor when where while with writetext").Split(' '), StringComparer.OrdinalIgnoreCase);

        /// <summary>The PostgreSQL form of a T-SQL statement; the schema's names are read on a connection of its own.</summary>
        public static string Rewrite(string sql, NpgsqlConnection? connection)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            // A session-owned exclusive application lock is a session-level advisory lock on the resource name's hash;
            // lock_timeout bounds the wait (a negative timeout waits without end, as on SQL Server). 0 is granted, -1 timed out.
            var match = GetAppLock.Match(sql);
            if (match.Success)
                return "CREATE OR REPLACE FUNCTION pg_temp.sp_getapplock(resource text, timeout integer) RETURNS integer LANGUAGE plpgsql AS $$\n" +
                    "BEGIN\n" +
                    "    PERFORM set_config('lock_timeout', greatest(timeout, 0) || 'ms', true);\n" +
                    "    PERFORM pg_advisory_lock(hashtextextended(resource, 0));\n" +
                    "    RETURN 0;\n" +
                    "EXCEPTION WHEN lock_not_available THEN\n" +
                    "    RETURN -1;\n" +
                    "END $$;\n" +
                    $"SELECT pg_temp.sp_getapplock({match.Groups["resource"].Value}, {match.Groups["timeout"].Value});";
            match = ReleaseAppLock.Match(sql);
            if (match.Success)
                return $"SELECT pg_advisory_unlock(hashtextextended({match.Groups["resource"].Value}, 0));";

            var columns = connection == null ? new Dictionary<string, (string Name, string Type)>() : ReadNames(sql, connection);
            sql = Tokens.Replace(sql, token =>
            {
                if (token.Groups["dbo"].Success)
                    return "";
                var bracketed = token.Groups["bracketed"];
                var name = bracketed.Success ? bracketed.Value : token.Groups["word"].Value;
                if (name.Length == 0 || (!bracketed.Success && Reserved.Contains(name)))
                    return token.Value;
                // SQL Server compares names without case: a name of the schema is written as the schema has it, quoted
                // when PostgreSQL would fold it; a bracketed name that is not the schema's as PostgreSQL folds it.
                if (columns.TryGetValue(name.ToLowerInvariant(), out var known))
                    return known.Name == known.Name.ToLowerInvariant() && !bracketed.Success ? known.Name : Quote(known.Name);
                return bracketed.Success ? Quote(name.ToLowerInvariant()) : token.Value;
            });

            // ROWLOCK, READPAST: the rows are locked for the update and rows locked by another claim are skipped.
            match = ClaimUpdate.Match(sql);
            if (match.Success)
            {
                var table = match.Groups["table"].Value;
                return $"UPDATE {table} SET {match.Groups["set"].Value} WHERE ctid = ANY(ARRAY(SELECT ctid FROM {table} " +
                    $"{match.Groups["rest"].Value.Trim()} LIMIT {match.Groups["top"].Value} FOR UPDATE SKIP LOCKED)) " +
                    $"RETURNING {Regex.Replace(match.Groups["output"].Value, @"\binserted\.", "", Options)};";
            }

            // The split values take the type of the column they are compared with, as SQL Server converts them to it.
            sql = StringSplit.Replace(sql, split =>
            {
                var type = columns.TryGetValue(split.Groups["column"].Value.Trim('"').ToLowerInvariant(), out var column) ? column.Type : "text";
                return $"{split.Groups["column"].Value} IN (SELECT value FROM unnest(string_to_array({split.Groups["list"].Value}, " +
                    $"{split.Groups["separator"].Value})::{type}[]) AS value)";
            });
            sql = SysViews.Replace(sql, "(SELECT viewname AS name FROM pg_catalog.pg_views WHERE schemaname NOT IN ('pg_catalog', 'information_schema')) AS views");
            match = SelectTop.Match(sql);
            if (match.Success)
                sql = $"SELECT {match.Groups["rest"].Value} LIMIT {match.Groups["top"].Value}";
            return sql;
        }

        /// <summary>
        /// The tables and views of the search path that the statement names, and their columns: lower-case name to the
        /// schema's name (and a column's type).
        /// </summary>
        private static Dictionary<string, (string Name, string Type)> ReadNames(string sql, NpgsqlConnection connection)
        {
            var words = Tokens.Matches(sql)
                .Select(t => t.Groups["bracketed"].Success ? t.Groups["bracketed"].Value : t.Groups["word"].Value)
                .Where(w => w.Length > 0)
                .Select(w => w.ToLowerInvariant())
                .Distinct()
                .ToArray();
            var names = new Dictionary<string, (string Name, string Type)>();
            using var own = connection.CloneWith(connection.ConnectionString);
            own.Open();
            using var command = new NpgsqlCommand(
                "SELECT table_name, column_name, udt_name FROM information_schema.columns " +
                "WHERE table_schema = ANY (current_schemas(false)) AND lower(table_name) = ANY (@words)", own);
            command.Parameters.AddWithValue("words", words);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                names.TryAdd(reader.GetString(0).ToLowerInvariant(), (reader.GetString(0), ""));
                names.TryAdd(reader.GetString(1).ToLowerInvariant(), (reader.GetString(1), reader.GetString(2)));
            }
            return names;
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}

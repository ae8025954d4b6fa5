/*
 * Describes a relational table source for extraction: the engine (SQL Server, Oracle or
 * PostgreSQL), a table reference and the chosen columns, all persisted to and from XML.
 * GetSafeTableReference builds the table reference used by the preview and the existence searches.
 * PostgreSQL gets each dotted part quoted, while the other engines have identifiers stripped to a
 * restricted character set. Validate runs TestConnection and then LoadDatabasePreview, whose
 * column captions are the shared state used to confirm every selected column exists.
 * GetRecordsByQuery maps rows of a caller-supplied query into LocalDbData. SearchAlternative
 * reports whether a value occurs in one column, and each operation opens and disposes its own
 * connection.
 */
using System;
using System.Linq;
using System.Xml;
using System.Data;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Npgsql;


namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
    [System.Serializable()]
    public class RelationalDatabase : BaseDatabase, Brateria.Enterprise.Common.Interfaces.IRelationalDataBaseSettings
    {

        /// <summary>
        /// Fixed discriminator that marks this settings object as the relational variant among the
        /// database kinds.
        /// </summary>
        public override DatabaseTypes DatabaseType => DatabaseTypes.RelationalDatabase;


        public RelationalDatabase() : base()
        {
            // Starts with an empty list, so SaveToXml can join it and the row loops can iterate it
            // before any XML has been loaded.
            SelectedColumns = new List<string>();
        }

        /// <summary>
        /// Selects which branch every query, search and connection test takes; a value outside the
        /// three handled engines makes those methods throw.
        /// </summary>
        public RelationalDbTypes DbType { get; set; }
        /// <summary>
        /// Only round-tripped through SaveToXml and LoadFromXml here; no query in this class reads
        /// it.
        /// </summary>
        public OracleConnectionTypes OracleConnectionType { get; set; }
        /// <summary>
        /// Persisted alongside the other settings, but table references are built from Prefix and
        /// Table rather than from this value.
        /// </summary>
        public string OracleSchema { get; set; }
        /// <summary>
        /// May be a bare name or, for PostgreSQL, a dotted schema.table name, in which case Prefix
        /// is ignored.
        /// </summary>
        public string Table { get; set; }
        /// <summary>
        /// For SQL Server and Oracle it is concatenated directly before the table name, so it must
        /// carry its own trailing dot, as in "dbo.". PostgreSQL trims a trailing dot and inserts
        /// exactly one.
        /// </summary>
        public string Prefix { get; set; }





        /// <summary>
        /// Validates SQL identifiers to prevent SQL injection
        /// </summary>
        /// <param name="identifier">The SQL identifier to validate</param>
        /// <returns>The validated SQL identifier</returns>
        /// <exception cref="ArgumentException">Thrown when the identifier is invalid</exception>
        public static string ValidateSqlIdentifier(string identifier)
        {
            // Blank input yields an empty string rather than an exception, so callers decide
            // whether emptiness is an error.
            if (string.IsNullOrWhiteSpace(identifier))
                return string.Empty;

            // Remove any characters that aren't alphanumeric, underscore, or dot
            var cleanIdentifier = Regex.Replace(identifier, @"[^a-zA-Z0-9_\.]", "", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

            // Ensure identifier doesn't start with a digit (SQL identifier rules)
            if (cleanIdentifier.Length > 0 && char.IsDigit(cleanIdentifier[0]))
                throw new ArgumentException("Invalid SQL identifier: " + identifier);

            // Example: "dbo.Orders;--" is returned as "dbo.Orders", while "1Orders" throws because
            // its first remaining character is a digit.
            return cleanIdentifier;
        }

        /// <summary>
        /// Gets a safe SQL table reference with proper prefix handling
        /// </summary>
        /// <returns>A safe SQL table reference with prefix if specified</returns>
        /// <exception cref="ArgumentException">Thrown when table name is empty</exception>
        public string GetSafeTableReference()
        {
            // PostgreSQL is handled separately because its identifiers are quoted rather than
            // filtered, which keeps names with mixed case or unusual characters intact.
            if (DbType == RelationalDbTypes.PostgreSql)
            {
                if (string.IsNullOrWhiteSpace(Table))
                    throw new ArgumentException("Table name cannot be empty");

                // Example: Prefix "public." and Table "orders" give "public.orders". A Table of
                // "sales.orders" keeps its own schema and Prefix is not applied.
                string fullTableName = !Table.Contains('.') && !string.IsNullOrEmpty(Prefix)
                    ? Prefix.TrimEnd('.') + "." + Table
                    : Table;

                // Each dotted segment is quoted on its own, so "public.orders" becomes
                // "public"."orders" and a schema-qualified reference still resolves.
                return string.Join(".", fullTableName.Split('.').Select(QuotePostgreSqlIdentifier));
            }

            // Validate and sanitize both prefix and table name
            var safePrefix = ValidateSqlIdentifier(Prefix ?? string.Empty);
            // Filtering can shorten the name, for example "Ord ers" becomes "Orders", so the
            // emptiness check below runs on the cleaned value.
            var safeTable = ValidateSqlIdentifier(Table);

            if (string.IsNullOrEmpty(safeTable))
                throw new ArgumentException("Table name cannot be empty");

            // Example: Prefix "dbo." and Table "Orders" yield dbo.Orders on SQL Server. On Oracle
            // they yield dbo."Orders", which makes Oracle match the table name case-sensitively.
            return DbType switch
            {
                RelationalDbTypes.SqlServer => safePrefix + safeTable,
                RelationalDbTypes.Oracle => safePrefix + "\"" + safeTable + "\"",
                _ => throw new Exception("Unhandled database type: " + DbType.ToString())
            };
        }

        /// <summary>
        /// Loads database preview data
        /// </summary>
        /// <param name="ct">Optional cancellation token</param>
        /// <returns>DataTable with preview data (up to 20 rows)</returns>
        public override DataTable LoadDatabasePreview(CancellationToken? ct = null)
        {
            // A missing connection string or table returns null without touching the database or
            // resetting the captions list.
            if (string.IsNullOrWhiteSpace(ConnectionString) || string.IsNullOrWhiteSpace(Table))
                return null;

            // Captions are rebuilt on every call; Validate reads them right afterwards to check
            // the selected columns.
            DataListPreviewCaptions = new List<string>();

            if (DbType == RelationalDbTypes.PostgreSql)
            {
                using var conn = new NpgsqlConnection(ConnectionString);
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so Validate reports it through its general handler.
                conn.OpenAsync(ct ?? CancellationToken.None).GetAwaiter().GetResult();

                // The designer gets up to 20 sample rows; any other host fetches a single row,
                // which is enough to learn the column names.
                using var cmd = new NpgsqlCommand($"SELECT * FROM {GetSafeTableReference()} LIMIT {(Global.ExecutingAssembly == ExecutingAssembly.Designer ? 20 : 1)}", conn);

                // Apply cancellation at the command level (DbCommand.Cancel)
                using var reg = (ct ?? CancellationToken.None).Register(() => cmd.Cancel());
                // The registration disposes with the method, so cancelling the token after the
                // reader finishes has no effect.
                using var reader = cmd.ExecuteReader();

                var dataTable = new DataTable();
                // Load consumes the whole reader, so the table holds at most the LIMIT rows and
                // its columns mirror the result set.
                dataTable.Load(reader);

                foreach (DataColumn column in dataTable.Columns)
                    DataListPreviewCaptions.Add(column.ColumnName);

                return dataTable;
            }

            // Computed before the switch so an empty table name throws ArgumentException before
            // any connection is opened.
            var tableName = GetSafeTableReference();
            switch (DbType)
            {
                case RelationalDbTypes.SqlServer:
                    using (var connection = new SqlConnection(ConnectionString))
                    using (var sqlDataAdapter = new SqlDataAdapter())
                    using (var sqlCommand = connection.CreateCommand())
                    {
                        // Same row caps as the PostgreSQL branch, expressed with TOP.
                        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
                            sqlCommand.CommandText = "SELECT TOP 20 * FROM " + tableName;
                        else
                            sqlCommand.CommandText = "SELECT TOP 1 * FROM " + tableName;
                        sqlDataAdapter.SelectCommand = sqlCommand;

                        var sqlDataset = new DataSet();
                        // The token only governs opening. Wait() wraps failures in an
                        // AggregateException, which Validate unwraps in its dedicated handler.
                        if (ct == null) connection.Open(); else connection.OpenAsync(ct.Value).Wait();
                        // Fill runs the SELECT on the already open connection; Tables[0] below is
                        // the single result table it creates.
                        sqlDataAdapter.Fill(sqlDataset);
                        connection.Close();

                        // Column objects stringify to their ColumnName, giving the same captions
                        // as the PostgreSQL branch.
                        foreach (var column in sqlDataset.Tables[0].Columns)
                            DataListPreviewCaptions.Add(column.ToString());
                        return sqlDataset.Tables[0];
                    }

                case RelationalDbTypes.Oracle:
                    using (var connection = new OracleConnection(ConnectionString))
                    using (var okDataAdapter = new OracleDataAdapter())
                    using (var okCommand = connection.CreateCommand())
                    {
                        // Oracle limits rows through ROWNUM: up to 20 for the designer, exactly
                        // the first row otherwise.
                        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
                            okCommand.CommandText = "SELECT * FROM " + tableName + " WHERE ROWNUM <= 20";
                        else
                            okCommand.CommandText = "SELECT * FROM " + tableName + " WHERE ROWNUM = 1";
                        okDataAdapter.SelectCommand = okCommand;
                        var okDataSet = new DataSet();
                        // As with SQL Server, cancellation applies only while connecting, and an
                        // asynchronous failure surfaces as an AggregateException.
                        if (ct == null) connection.Open(); else connection.OpenAsync(ct.Value).Wait();
                        okDataAdapter.Fill(okDataSet);
                        connection.Close();

                        foreach (var column in okDataSet.Tables[0].Columns)
                            DataListPreviewCaptions.Add(column.ToString());
                        return okDataSet.Tables[0];
                    }
                default:
                    throw new Exception("Unhandled database type: " + DbType.ToString());
            }
        }

        /// <summary>
        /// Convenience overload that runs the query with no bound parameters.
        /// </summary>
        public List<LocalDbData> GetRecordsByQuery(string query)
        {
            return GetRecordsByQuery(query, null);
        }

        /// <summary>
        /// Runs the caller's query as given, binds any parameters, and builds one LocalDbData per
        /// row. Each record gets one field per SelectedColumns entry in list order, and after
        /// LoadFromXml that order is sorted.
        /// </summary>
        public List<LocalDbData> GetRecordsByQuery(string query, IReadOnlyDictionary<string, string> parameters)
        {
            var retval = new List<LocalDbData>();

            // PostgreSQL uses Npgsql's own parameter naming, so it bypasses the helper methods
            // used by the other engines.
            if (DbType == RelationalDbTypes.PostgreSql)
            {
                using var conn = new NpgsqlConnection(ConnectionString);
                conn.Open();

                using var cmd = new NpgsqlCommand(query, conn);
                if (parameters != null)
                {
                    foreach (var kvp in parameters)
                    {
                        // Npgsql names are stored without the marker, so "@id" and "id" both bind
                        // to the @id placeholder in the query.
                        string key = kvp.Key.TrimStart('@');
                        // A null value is bound as an empty string rather than DBNull.
                        cmd.Parameters.AddWithValue(key, object.ReferenceEquals(kvp.Value, null) ? (object)string.Empty : kvp.Value);
                    }
                }

                using NpgsqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    LocalDbData data = new LocalDbData
                    {
                        RecordId = string.IsNullOrWhiteSpace(RecordIdColumn) ? null : reader[RecordIdColumn]?.ToString(),
                    };

                    foreach (string col in SelectedColumns)
                    {
                        // GetOrdinal throws if a selected column is missing from the query's
                        // result, which aborts the whole call.
                        int ordinal = reader.GetOrdinal(col);
                        data.Fields.Add(new LocalDbField(
                            reader.IsDBNull(ordinal) ? "" : reader.GetValue(ordinal)?.ToString()
                        ));
                    }

                    retval.Add(data);
                }

                return retval;
            }

            switch (this.DbType)
            {
                case RelationalDbTypes.SqlServer:
                    using (SqlConnection conn1 = new SqlConnection(ConnectionString))
                    {
                        try
                        {
                            conn1.Open();
                            // Guard against an Open that returns without reaching the Open state;
                            // any such case is reported as a connection failure.
                            if (conn1.State != ConnectionState.Open)
                                throw new Exception("Invalid connection string: Connection failed");
                            using (SqlCommand cmd = new SqlCommand(query, conn1))
                            {
                                // Example: a key "id" is bound as "@id", while a key "@id" is kept
                                // unchanged.
                                AddSqlParameters(cmd, parameters);
                                using (SqlDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        LocalDbData data = new LocalDbData();

                                        data.RecordId = string.IsNullOrWhiteSpace(RecordIdColumn) ? null : reader[RecordIdColumn]?.ToString();

                                        foreach (string col in this.SelectedColumns)
                                        {
                                            int val = reader.GetOrdinal(col);
                                            // NULL columns still add an empty field, so field
                                            // positions stay aligned with SelectedColumns.
                                            if (reader.IsDBNull(val))
                                                data.Fields.Add(new LocalDbField(""));
                                            else
                                                data.Fields.Add(new LocalDbField(reader.GetValue(val)?.ToString()));
                                        }
                                        retval.Add(data);
                                    }

                                    return retval;
                                }
                            }
                        }
                        finally
                        {
                            // The finally closes the connection even when reading throws; the
                            // using block disposes it afterwards.
                            conn1?.Close();
                        }
                    }

                case RelationalDbTypes.Oracle:
                    using (OracleConnection conn = new OracleConnection(ConnectionString))
                    {
                        try
                        {
                            conn.Open();
                            if (conn.State != ConnectionState.Open)
                                throw new Exception("Invalid connection string: Connection failed");
                            using (OracleCommand cmd = new OracleCommand(query, conn))
                            {
                                // Keys lose any leading ':' because OracleParameter names are
                                // given without the bind marker, so ":id" and "id" both bind to
                                // :id.
                                AddOracleParameters(cmd, parameters);
                                using (OracleDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        LocalDbData data = new LocalDbData();

                                        // Same record-id rule as the other engines: a blank
                                        // RecordIdColumn yields no id.
                                        data.RecordId = string.IsNullOrWhiteSpace(RecordIdColumn) ? null : reader[RecordIdColumn]?.ToString();

                                        foreach (string col in this.SelectedColumns)
                                        {
                                            int val = reader.GetOrdinal(col);
                                            if (reader.IsDBNull(val))
                                                data.Fields.Add(new LocalDbField(""));
                                            else
                                                data.Fields.Add(new LocalDbField(reader.GetValue(val)?.ToString()));
                                        }
                                        retval.Add(data);
                                    }

                                    return retval;
                                }
                            }
                        }
                        finally
                        {
                            conn?.Close();
                        }
                    }

                default:
                    throw new Exception("Unhandled database type: " + this.DbType.ToString());
            }
        }

        private static void AddSqlParameters(SqlCommand command, IReadOnlyDictionary<string, string> parameters)
        {
            if (parameters == null)
                return;

            foreach (var kvp in parameters)
            {
                // Prefixes '@' only when it is missing, matching SQL Server's parameter syntax.
                string parameterName = kvp.Key.StartsWith('@') ? kvp.Key : "@" + kvp.Key;
                // Null values are sent as empty strings, consistent with the other engines.
                command.Parameters.Add(new SqlParameter(parameterName, object.ReferenceEquals(kvp.Value, null) ? (object)string.Empty : kvp.Value));
            }
        }

        private static void AddOracleParameters(OracleCommand command, IReadOnlyDictionary<string, string> parameters)
        {
            if (parameters == null)
                return;

            foreach (var kvp in parameters)
            {
                // TrimStart removes every leading ':', so "::id" also becomes "id".
                string parameterName = kvp.Key.TrimStart(':');
                command.Parameters.Add(new OracleParameter(parameterName, object.ReferenceEquals(kvp.Value, null) ? (object)string.Empty : kvp.Value));
            }
        }

        /// <summary>
        /// Normalizes a field's SearchValue in place according to the matching options. The steps
        /// run in a fixed order: lower-case, drop spaces, remove ignored characters, then fuzzy
        /// substitution.
        /// </summary>
        private void GenerateSearchValue(Brateria.Enterprise.Common.Structures.LocalDbField data)
        {


            if (this.IsIgnoreCase)
                data.SearchValue = data.SearchValue.ToLower();
            if (this.IsIgnoreSpaces)
                data.SearchValue = data.SearchValue.Replace(" ", "");
            // When case is ignored the characters to drop are lower-cased too, because SearchValue
            // was already lowered just above.
            foreach (char c in this.IgnoreChars)
                data.SearchValue = data.SearchValue.Replace(this.IsIgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            if (this.IsFuzzySearch)
                data.SearchValue = StringHelper.SubstituteChars(data.SearchValue, this.IsFuzzySearch);
        }

        /// <summary>
        /// Dispatches to the engine-specific lookup. All three return true when at least one row's
        /// column equals the alternative's value.
        /// </summary>
        public bool SearchAlternative(IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            switch (this.DbType)
            {
                case RelationalDbTypes.PostgreSql:
                    return this.SearchAlternativePostgreSql(alt, fieldName, ignoreLeadingZeros);

                case RelationalDbTypes.SqlServer:
                    return this.SearchAlternativeSqlServer(alt, fieldName, ignoreLeadingZeros);

                case RelationalDbTypes.Oracle:
                    return this.SearchAlternativeOracle(alt, fieldName, ignoreLeadingZeros);

                default:
                    throw new Exception("Unhandled database type: " + DbType.ToString());
            }
        }

        private static string QuotePostgreSqlIdentifier(string value)
        {
            // Doubles embedded double quotes, so a"b becomes "a""b" and the name cannot end the
            // quoted identifier early.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private bool SearchAlternativePostgreSql(IAlternative alternative, string fieldName, bool ignoreLeadingZeros)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
                throw new ArgumentException("Field name cannot be empty");

            // The ::text cast lets numeric or other column types compare against the string
            // parameter.
            string quotedField = QuotePostgreSqlIdentifier(fieldName) + "::text";
            if (ignoreLeadingZeros)
                quotedField = "ltrim(" + quotedField + ",'0')";

            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();

            // EXISTS stops at the first match and returns a boolean, so no row count is needed.
            string sql = $"SELECT EXISTS(SELECT 1 FROM {GetSafeTableReference()} WHERE {quotedField}=@value)";
            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("value", ignoreLeadingZeros
                ? alternative.Value?.TrimStart('0') ?? ""
                : alternative.Value ?? "");

            // EXISTS always yields one non-null boolean row, which makes the direct cast valid.
            return (bool)cmd.ExecuteScalar()!;
        }



        /// <summary>
        /// Searches for an alternative value in an Oracle database table
        /// </summary>
        /// <param name="alt">The alternative to search for</param>
        /// <param name="fieldName">The field name to search in</param>
        /// <param name="ignoreLeadingZeros">Whether to ignore leading zeros in comparison</param>
        /// <returns>True if the alternative value exists, false otherwise</returns>
        private bool SearchAlternativeOracle(IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            // The table reference is built before the field is checked, so an empty table name
            // fails first.
            string safeTableRef = GetSafeTableReference();
            // The field name is filtered like the table name; characters outside letters, digits,
            // underscore and dot are dropped.
            string safeField = ValidateSqlIdentifier(fieldName);

            if (string.IsNullOrEmpty(safeField))
                throw new ArgumentException("Field name cannot be empty");

            string sql;
            if (ignoreLeadingZeros)
            {
                // Use TRIM to remove leading zeros in Oracle
                sql = $"SELECT COUNT(*) FROM {safeTableRef} WHERE LTRIM({safeField}, '0') = :searchValue";
            }
            else
            {
                sql = $"SELECT COUNT(*) FROM {safeTableRef} WHERE {safeField} = :searchValue";
            }

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    conn.Open();
                    if (conn.State != ConnectionState.Open)
                        throw new Exception("Invalid connection string: Connection failed");
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        // Add parameter to prevent SQL injection
                        string searchValue = ignoreLeadingZeros ? alt.Value?.TrimStart('0') : alt.Value;
                        cmd.Parameters.Add(new OracleParameter("searchValue", searchValue ?? ""));

                        object result = cmd.ExecuteScalar();
                        // Convert is used because Oracle returns COUNT(*) as a decimal type rather
                        // than an int.
                        int count = Convert.ToInt32(result);
                        return count > 0;
                    }
                }
                finally
                {
                    conn?.Close();
                }
            }
        }



        /// <summary>
        /// Searches for an alternative value in a SQL Server database table
        /// </summary>
        /// <param name="alt">The alternative to search for</param>
        /// <param name="fieldName">The field name to search in</param>
        /// <param name="ignoreLeadingZeros">Whether to ignore leading zeros in comparison</param>
        /// <returns>True if the alternative value exists, false otherwise</returns>
        private bool SearchAlternativeSqlServer(IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            string safeTableRef = GetSafeTableReference();
            string safeField = ValidateSqlIdentifier(fieldName);

            if (string.IsNullOrEmpty(safeField))
                throw new ArgumentException("Field name cannot be empty");

            string sql;
            if (ignoreLeadingZeros)
            {
                // PATINDEX finds the first non-zero character, and the appended '.' guarantees a
                // match even when the value is all zeros. Example: '00042' gives position 4, so
                // SUBSTRING returns '42'. For '000' the '.' sits at position 4 and SUBSTRING
                // returns ''.
                sql = $"SELECT COUNT(*) FROM {safeTableRef} WHERE SUBSTRING({safeField}, PATINDEX('%[^0]%', {safeField}+'.'), LEN({safeField})) = @searchValue";
            }
            else
            {
                sql = $"SELECT COUNT(*) FROM {safeTableRef} WHERE {safeField} = @searchValue";
            }

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                try
                {
                    conn.Open();
                    if (conn.State != ConnectionState.Open)
                        throw new Exception("Invalid connection string: Connection failed");
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        // Add parameter to prevent SQL injection
                        string searchValue = ignoreLeadingZeros ? alt.Value?.TrimStart('0') : alt.Value;
                        cmd.Parameters.Add(new SqlParameter("@searchValue", searchValue ?? ""));

                        object result = cmd.ExecuteScalar();
                        // SQL Server returns COUNT(*) as int, so a direct unboxing cast works
                        // here.
                        int count = (int)result;
                        return count > 0;
                    }
                }
                finally
                {
                    conn?.Close();
                }
            }
        }





        /// <summary>
        /// Appends this class's settings as child elements of the element the base class creates.
        /// Enums are stored as their integer values, which LoadFromXml casts back.
        /// </summary>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);

            XmlElement xn = xml.CreateElement("DbType");
            xn.InnerText = ((int)this.DbType).ToString();
            xeMain.AppendChild(xn);

            xn = xml.CreateElement("OracleConnectionType");
            xn.InnerText = ((int)this.OracleConnectionType).ToString();
            xeMain.AppendChild(xn);
            xn = xml.CreateElement("OracleSchema");
            xn.InnerText = this.OracleSchema;
            xeMain.AppendChild(xn);

            xn = xml.CreateElement("Table");
            xn.InnerText = this.Table;
            xeMain.AppendChild(xn);
            xn = xml.CreateElement("Prefix");
            xn.InnerText = Prefix;
            xeMain.AppendChild(xn);
            xn = xml.CreateElement("SelectedColumns");
            // Columns are joined with ';', the same separator LoadFromXml splits on.
            xn.InnerText = string.Join(";", this.SelectedColumns);
            xeMain.AppendChild(xn);
            return xeMain;
        }

        public override Brateria.Enterprise.Common.Interfaces.ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Missing elements are handled by SettingsLoader according to optional; the integers
            // are cast back to the enums written by SaveToXml.
            this.DbType = (RelationalDbTypes)SettingsLoader.LoadInteger(xnMain, "DbType", optional);
            this.OracleConnectionType = (OracleConnectionTypes)SettingsLoader.LoadInteger(xnMain, "OracleConnectionType", optional);
            this.OracleSchema = SettingsLoader.LoadString(xnMain, "OracleSchema", optional);
            this.Table = SettingsLoader.LoadString(xnMain, "Table", optional);
            this.Prefix = SettingsLoader.LoadString(xnMain, "Prefix", optional);
            // RemoveEmptyEntries makes an empty stored string yield an empty list rather than a
            // single blank column name.
            this.SelectedColumns = SettingsLoader.LoadString(xnMain, "SelectedColumns", optional).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Sorting fixes the column order, which is also the order of fields produced by
            // GetRecordsByQuery.
            this.SelectedColumns.Sort();

            return this;
        }

        public void TestConnection()
        {
            if (DbType == RelationalDbTypes.PostgreSql)
            {
                // A five-second connect timeout keeps an unreachable server from stalling
                // validation for long.
                var builder = new NpgsqlConnectionStringBuilder(ConnectionString) { Timeout = 5 };
                if (string.IsNullOrWhiteSpace(builder.Host) || string.IsNullOrWhiteSpace(builder.Database))
                    throw new InvalidOperationException("PostgreSQL host and database are required.");
                using var conn = new NpgsqlConnection(builder.ConnectionString);
                // This branch is outside the try below, so PostgreSQL failures propagate with
                // their original message and no prefix.
                conn.Open();
                return;
            }

            try
            {
                if (this.DbType == RelationalDbTypes.SqlServer)
                {
                    bool testingDb = true;
                    var connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
                    // The connection string is parsed and checked for server and database before
                    // any connection object is created.
                    if (string.IsNullOrWhiteSpace(connectionStringBuilder.DataSource))
                        throw new Exception("Invalid connection string: Datasource not set");
                    if (string.IsNullOrWhiteSpace(connectionStringBuilder.InitialCatalog))
                        throw new Exception("Invalid connection string: Database not set");
                    // Integrated security needs no credentials; otherwise both a user id and a
                    // password are required.
                    if (!connectionStringBuilder.IntegratedSecurity)
                    {
                        if (string.IsNullOrWhiteSpace(connectionStringBuilder.UserID))
                            throw new Exception("Invalid connection string: UserID not set");
                        if (string.IsNullOrWhiteSpace(connectionStringBuilder.Password))
                            throw new Exception("Invalid connection string: Password not set");
                    }

                    if (testingDb)
                        using (var sqlConnection = new SqlConnection(connectionStringBuilder.ConnectionString))
                        {
                        }
                }

                if (this.DbType == RelationalDbTypes.Oracle)
                {
                    bool testingDb = true;
                    var connectionStringBuilder = new OracleConnectionStringBuilder(ConnectionString);
                    if (string.IsNullOrWhiteSpace(connectionStringBuilder.DataSource))
                        throw new Exception("Invalid connection string: Datasource not set");
                    // A UserID of "/" is Oracle's operating-system authentication form, so
                    // credentials are only required for other user ids.
                    if (!connectionStringBuilder.UserID.Equals("/"))
                    {
                        if (string.IsNullOrWhiteSpace(connectionStringBuilder.UserID))
                            throw new Exception("Invalid connection string: UserID not set");
                        if (string.IsNullOrWhiteSpace(connectionStringBuilder.Password))
                            throw new Exception("Invalid connection string: Password not set");
                    }

                    if (testingDb)
                    {
                        // Appends a 15-second connection timeout to the rebuilt connection string.
                        var connectionString = connectionStringBuilder.ConnectionString + ";CONNECTION TIMEOUT=15";
                        using (var oracleConnection = new OracleConnection(connectionString))
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in the SQL Server and Oracle checks is rethrown with a common
                // prefix and the inner message.
                throw new Exception("Invalid connection string: " + ex.Message);
            }
        }


        /// <summary>
        /// Collects problems instead of throwing. It starts from the base results, then tests the
        /// connection and loads the preview, and finally flags any selected column absent from the
        /// preview captions.
        /// </summary>
        public override List<ValidateResult> Validate(CancellationToken ct)
        {
            List<ValidateResult> retval = base.Validate(ct);
            try
            {
                TestConnection();
                // open connection and read and preview data
                LoadDatabasePreview(ct);
                foreach (string col in this.SelectedColumns)
                    if (!DataListPreviewCaptions.Any(p => p.Equals(col, StringComparison.InvariantCultureIgnoreCase)))
                        retval.Add(new ValidateResult($"Selected column '{col}' does not exist in the database"));
            }
            catch (AggregateException e)
            {
                // Reached when the synchronous Wait() on OpenAsync fails; the message combines the
                // inner exception with the one two levels below it, when present.
                retval.Add(new ValidateResult("Invalid connection string: " + e.InnerException.Message + " : " + e.InnerException.InnerException?.InnerException?.Message));
            }
            catch (Exception e1)
            {
                retval.Add(new ValidateResult("Invalid connection string: " + e1.Message));
            }

            return retval;
        }


    }
}

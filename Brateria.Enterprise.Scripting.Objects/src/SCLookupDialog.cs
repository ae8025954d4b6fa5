/*
 * Defines lookup dialogs that a validation script sets up so a user can search a data source and
 * pick a row. The abstract base holds the dialog's name, placement, column headers, initial search
 * values and result cap, and on the portal it registers itself as the document's active dialog. A
 * static, semicolon-delimited list of dialog locations is shared by every instance and keyed by
 * dialog name. The external-database subclass sends ExecuteLookup to an ODBC, Oracle, SQL Server
 * or delimited-file search based on DatabaseType. Each of these searches takes a dictionary of
 * column name to search text and returns one ResultRow per match, with values in ColumnHeaders
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.CsvParser;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Oracle.ManagedDataAccess.Client;

namespace Brateria.Enterprise.Scripting.Objects
{
    /// <summary>
    /// Base for all lookup dialogs; subclasses supply ExecuteLookup, and the rest of the class only
    /// stores settings and the shared location list.
    /// </summary>
    public abstract class SCLookupDialog
    {
        /// <summary>
        /// Keys of searches are column binding names and values are the user's search text; the
        /// external-database implementation returns rows whose Results follow ColumnHeaders order.
        /// </summary>
        public abstract List<ResultRow> ExecuteLookup(Dictionary<string, string> searches);

        protected ValidationScriptBase Script { get; set; }

        protected SCDocument Document { get; set; }

        /// <summary>
        /// Starts at -1, as do Left, Width and Height, until a caller assigns a value.
        /// </summary>
        public int Top { get; set; } = -1;

        public int Left { get; set; } = -1;

        public int Width { get; set; } = -1;

        public int Height { get; set; } = -1;

        /// <summary>
        /// Leaves Script, Document and Name null, so ShowDialogWeb throws for a dialog built this
        /// way.
        /// </summary>
        public SCLookupDialog()
        {
            ColumnHeaders = new List<SCGridHeader>();
            InitialValues = new Dictionary<string, string>();
            MaxResults = 100;
        }

        /// <summary>
        /// The only place Name is set, because its setter is private.
        /// </summary>
        public SCLookupDialog(SCDocument document, string name, ValidationScriptBase parent)
        {
            ColumnHeaders = new List<SCGridHeader>();
            InitialValues = new Dictionary<string, string>();
            MaxResults = 100;
            Script = parent;
            Document = document;
            Name = name;
        }

        /// <summary>
        /// Becomes the TOP count in the SQL Server query and limits matched records in both file
        /// lookups; the default is 100.
        /// </summary>
        public int MaxResults { get; set; }

        /// <summary>
        /// Gets the name of this dialog.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; private set; }

        public bool InstantSearch { get; set; }

        public string DialogTitle { get; set; }

        /// <summary>
        /// Gets or sets the location of the dialogs.
        /// Use AddToLocations can the get Location in the child class
        /// </summary>
        /// <value>
        /// The location of the dialog.
        /// </value>
        public static StringCollection DialogLocations { get; set; }

        /// <summary>
        /// By default the WinForms or Web client will include wildcard to the beginning and end of each search input.
        /// This makes this wildcard mandatory.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [require wild card]; otherwise, <c>false</c>.
        /// </value>
        public bool RequireWildCard { get; set; }

        /// <summary>
        /// Each header's BindingName must match a column in the source, and each header adds one
        /// value to every result row, in list order.
        /// </summary>
        public List<SCGridHeader> ColumnHeaders { get; set; }

        /// <summary>
        /// Gets or sets the initial search values.
        /// </summary>
        public Dictionary<string, string> InitialValues { get; set; }

        /// <summary>
        /// Does nothing unless the running assembly is the portal; the SCLookupResult from
        /// ShowDialogWeb is discarded.
        /// </summary>
        public void ShowDialog()
        {
            if (Global.ExecutingAssembly == ExecutingAssembly.Portal)
                ShowDialogWeb();
        }

        /// <summary>
        /// Throws ScriptException when Document is null or Name is blank, then sets the document's
        /// active dialog; this base version always returns null.
        /// </summary>
        protected virtual SCLookupResult ShowDialogWeb()
        {
            if (Document == null || string.IsNullOrWhiteSpace(Name))
                throw new ScriptException("Document or dialog name not set, please use the correct constructor for this dialog");

            Document.ActiveDialog = this;

            // once this method return to the C# ccode it get the Document.ActiveDialog and shows it
            // it then waits for the user to press Ok, and will have set then doc.ActiveDialog.DialogResult

            return null;
        }

        /// <summary>
        /// Gets the location of the dialog from the common list
        /// </summary>
        /// <param name="dialogName">Name of the dialog.</param>
        /// <returns></returns>
        protected string[] GetLocationByName(string dialogName)
        {
            // Each entry is split on ';' and its first field is compared with the dialog name,
            // with a null name treated as empty. The whole split array, name included, comes back,
            // e.g. "Orders;10;20" gives ["Orders","10","20"]. The first match wins, and null is
            // returned when nothing matches or the list is unset.
            if (DialogLocations != null)
                foreach (string f in DialogLocations)
                {
                    string[] i = f.Split(';');
                    if (i[0].Equals(dialogName ?? ""))
                        return i;
                }
            return null;
        }

        /// <summary>
        /// Adds to locations can the get the location of the dialog from the common list
        /// </summary>
        /// <param name="dialogName">Name of the dialog.</param>
        protected void AddLocationByName(string dialogName, string locationString)
        {
            // Builds a new collection holding every entry whose first field differs from
            // dialogName, then appends locationString. locationString is not checked, so it must
            // begin with the dialog name and ';' for GetLocationByName to find it later.
            StringCollection s = new StringCollection();
            if (DialogLocations != null)
                foreach (string f in DialogLocations)
                {
                    string[] i = f.Split(';');
                    if (!i[0].Equals(dialogName ?? ""))
                        s.Add(f);
                }
            s.Add(locationString);
            // DialogLocations is static, so this replaces the list for every dialog instance.
            DialogLocations = s;
        }
    }

    /// <summary>
    /// Adds only a constructor that requires document, name and parent; ExecuteLookup stays
    /// abstract.
    /// </summary>
    public abstract class SCLookupDialogAlternatives : SCLookupDialog
    {
        public SCLookupDialogAlternatives(SCDocument document, string name, ValidationScriptBase parent) : base(document, name, parent)
        {
        }
    }

    public abstract class SCLookupDialogCustom : SCLookupDialog
    {
        public SCLookupDialogCustom(SCDocument document, string name, ValidationScriptBase parent) : base(document, name, parent)
        {
        }

        /// <summary>
        /// Takes the search dictionary and returns custom result rows; nothing in this class calls
        /// it.
        /// </summary>
        public Func<Dictionary<string, string>, List<SCResultRow>> CustomAction { get; set; }
    }

    public class SCLookupDialogExternalDb : SCLookupDialog
    {
        /// <summary>
        /// Document and Name stay unset here, so ShowDialog on the portal throws for an instance
        /// built this way.
        /// </summary>
        public SCLookupDialogExternalDb()
        {
            // empty constructor is used for making a instants
        }

        /// <summary>
        /// Creates a dialog that gets its results from an external database
        /// </summary>
        /// <param name="document"></param>
        /// <param name="name"></param>
        /// <param name="parent"></param>
        public SCLookupDialogExternalDb(SCDocument document, string name, ValidationScriptBase parent) : base(document, name, parent)
        {
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use table name quotes].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use table name quotes]; otherwise, <c>false</c>.
        /// </value>
        public bool UseTableNameQuotes { get; set; }

        /// <summary>
        /// Gets or sets the table prefix.
        /// </summary>
        /// <value>
        /// The table prefix.
        /// </value>
        public string TablePrefix { get; set; }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        public string FileName { get; set; }

        /// <summary>
        /// LookupFile uses only the first character; LookupFileDataTable splits on the whole
        /// string.
        /// </summary>
        public string Delimiter { get; set; } = ";";

        /// <summary>
        /// Chooses which lookup method ExecuteLookup calls.
        /// </summary>
        public LookupDatabaseTypes DatabaseType { get; set; }

        /// <summary>
        /// Dispatches on DatabaseType; any value besides File, Odbc, Oracle and SqlServer throws.
        /// </summary>
        public override List<ResultRow> ExecuteLookup(Dictionary<string, string> searches)
        {
            List<ResultRow> retVal;
            switch (DatabaseType)
            {
                case LookupDatabaseTypes.File:
                    retVal = LookupFile(searches);
                    break;

                case LookupDatabaseTypes.Odbc:
                    retVal = LookupOdbc(searches);
                    break;

                case LookupDatabaseTypes.Oracle:
                    retVal = LookupOracle(searches);
                    break;

                case LookupDatabaseTypes.SqlServer:
                    retVal = LookupSqlServer(searches);
                    break;

                default:
                    throw new Exception("Unknown database type: " + DatabaseType);
            }
            return retVal;
        }

        /// <summary>
        /// Each search key must equal, case-sensitively, a ColumnHeaders BindingName, or an
        /// exception is thrown before any connection is made, because the key is placed directly
        /// into the SQL text. Every search adds a clause, and there is no row limit. For example,
        /// {Name:"Sm*"} with prefix "dbo." and table "Cust" gives "Select * FROM dbo.Cust WHERE
        /// Name LIKE ?" with value "Sm%".
        /// </summary>
        private List<ResultRow> LookupOdbc(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();

            string sql = $"Select * FROM {TablePrefix}{TableName}";

            // add on the where information (if there is any)
            for (int i = 0; i < searches.Count; i++)
            {
                // The first clause opens the WHERE and later ones join with AND; an empty
                // dictionary leaves the query unfiltered.
                if (i > 0)
                    sql = sql + " AND";
                else
                    sql = sql + " WHERE";

                if (!ColumnHeaders.Any(p => p.BindingName.Equals(searches.ElementAt(i).Key)))
                    throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);

                sql = sql + " " + searches.ElementAt(i).Key + " LIKE ?";
            }

            // then execute the SQL statement
            using (var connection = new OdbcConnection(ConnectionString))
            {
                try
                {
                    connection.Open();
                    // An open that leaves the connection closed is reported as a bad connection
                    // string.
                    if (connection.State == ConnectionState.Open)
                    {
                        using (var command = new OdbcCommand(sql, connection))
                        {
                            // use the wildchar for the search
                            for (int i = 0; i < searches.Count; i++)
                            {
                                // ODBC '?' markers bind by position, so the parameters must be
                                // added in the same dictionary order the markers were written in;
                                // here '*' becomes '%' and no padding is added.
                                command.Parameters.Add(new OdbcParameter() { ParameterName = "@" + searches.ElementAt(i).Key, Value = searches.ElementAt(i).Value?.Replace("*", "%") });
                            }

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var row = new ResultRow();
                                    foreach (SCGridHeader columnHeader in ColumnHeaders)
                                    {
                                        // Reads each header's column by name, so a BindingName
                                        // missing from the table makes the reader throw.
                                        row.Results.Add(reader[columnHeader.BindingName].ToString());
                                    }
                                    retVal.Add(row);
                                }
                                reader.Close();
                            }
                        }
                    }
                    else
                        throw new Exception("Invalid connection string: Connection failed");
                    connection.Close();
                }
                finally
                {
                    // Runs even when a read or the connection check throws, so the connection is
                    // always closed.
                    connection?.Close();
                }
            }

            return retVal;
        }

        private List<ResultRow> LookupSqlServer(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();

            // TOP(MaxResults) limits rows on the server, e.g. MaxResults 100 returns at most 100
            // rows.
            string sql = $"Select TOP({MaxResults}) * FROM {TablePrefix}{TableName}";

            bool hasWhere = false;

            // add on the where information (if there is any)
            for (int i = 0; i < searches.Count; i++)
            {
                // if search means ALL, don't put it in the search criteria
                if (searches.ElementAt(i).Value.Equals("*"))
                    continue;

                // Oracle doesnt like wildchar
                if (searches.ElementAt(i).Value.Equals("%"))
                    continue;

                // hasWhere, and not the loop index, decides between WHERE and AND, because values
                // of "*" or "%" (meaning all) are skipped and the first written clause may not be
                // at index 0.
                if (hasWhere)
                    sql = sql + " AND";
                else
                    sql = sql + " WHERE";
                hasWhere = true;

                if (!ColumnHeaders.Any(p => p.BindingName.Equals(searches.ElementAt(i).Key)))
                    throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);

                // Named marker @Key. For {Name:"Sm*"} with RequireWildCard false the clause is
                // "Name LIKE @Name" and the value becomes "%Sm%%"; with RequireWildCard true it is
                // "Sm%".
                sql = sql + " " + searches.ElementAt(i).Key + " LIKE @" + searches.ElementAt(i).Key;
            }

            // then execute the SQL statement
            using (var connection = new SqlConnection(ConnectionString))
            {
                try
                {
                    connection.Open();
                    if (connection.State == ConnectionState.Open)
                    {
                        // The parameter loop repeats the same skips as the SQL loop, so every @
                        // marker gets exactly one parameter and no extra parameters are sent.
                        using (var command = new SqlCommand(sql, connection))
                        {
                            // use the wildchar for the search
                            for (int i = 0; i < searches.Count; i++)
                            {
                                // if search means ALL, don't put it in the search criteria
                                if (searches.ElementAt(i).Value.Equals("*"))
                                    continue;

                                // Oracle doesnt like wildchar
                                if (searches.ElementAt(i).Value.Equals("%"))
                                    continue;

                                // use the wildchar for the search (if requested)
                                command.Parameters.Add(
                                    new SqlParameter()
                                    {
                                        ParameterName = "@" + searches.ElementAt(i).Key,
                                        Value = (RequireWildCard ? "" : "%") + searches.ElementAt(i).Value?.Replace("*", "%") + (RequireWildCard ? "" : "%")
                                    });
                            }

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var row = new ResultRow();
                                    foreach (SCGridHeader columnHeader in ColumnHeaders)
                                    {
                                        row.Results.Add(reader[columnHeader.BindingName].ToString());
                                    }
                                    retVal.Add(row);
                                }
                                reader.Close();
                            }
                        }
                    }
                    else
                        throw new Exception("Invalid connection string: Connection failed");
                    connection.Close();
                }
                finally
                {
                    connection?.Close();
                }
            }

            return retVal;
        }

        private List<ResultRow> LookupOracle(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();

            // Quotes wrap only TableName, not the prefix: prefix "HR." and table "Emp" with quotes
            // give HR."Emp".
            string sql = $"Select * FROM {TablePrefix}{(UseTableNameQuotes ? "\"" : "")}{TableName}{(UseTableNameQuotes ? "\"" : "")}";

            // add on the where information (if there is any)
            for (int i = 0; i < searches.Count; i++)
            {
                if (i > 0)
                    sql = sql + " AND";
                else
                    sql = sql + " WHERE";

                if (!ColumnHeaders.Any(p => p.BindingName.Equals(searches.ElementAt(i).Key)))
                    throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);

                // UPPER on the column and ToUpper on the value make the match ignore case; the
                // marker is :Key, while the parameter name is the bare key.
                sql = sql + " UPPER(" + searches.ElementAt(i).Key + ") LIKE :" + searches.ElementAt(i).Key;
            }

            // Appends a fixed cap of 100 rows, not MaxResults, joining with AND when any search
            // clause was added.
            if (sql.Contains("WHERE"))
                sql = sql + " AND ROWNUM <= 100";
            else
                sql = sql + " WHERE ROWNUM <= 100";


            // then execute the SQL statement
            using (var connection = new OracleConnection(ConnectionString))
            {
                try
                {
                    connection.Open();
                    if (connection.State == ConnectionState.Open)
                    {
                        using (var command = new OracleCommand(sql, connection))
                        {
                            // use the wildchar for the search
                            for (int i = 0; i < searches.Count; i++)
                            {
                                // Parameters are added in the same order as the :Key markers, so
                                // they line up whether the provider binds by position or by name.
                                // For example "sm*" becomes "%SM%%" unless RequireWildCard is set,
                                // in which case it is "SM%".
                                command.Parameters.Add(
                                    new OracleParameter()
                                    {
                                        ParameterName = searches.ElementAt(i).Key,
                                        Value = (RequireWildCard ? "" : "%") + searches.ElementAt(i).Value?.ToUpper().Replace("*", "%") + (RequireWildCard ? "" : "%")
                                    });
                            }

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var row = new ResultRow();
                                    foreach (SCGridHeader columnHeader in ColumnHeaders)
                                    {
                                        row.Results.Add(reader[columnHeader.BindingName].ToString());
                                    }
                                    retVal.Add(row);
                                }
                                reader.Close();
                            }
                        }
                    }
                    else
                        throw new Exception("Invalid connection string: Connection failed");
                    connection.Close();
                }
                finally
                {
                    connection?.Close();
                }
            }

            return retVal;
        }

        private List<ResultRow> LookupFile(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();

            // When both FileName and TableName are blank, ConnectionString is used as the file
            // path and stored in FileName for later calls.
            if (string.IsNullOrWhiteSpace(FileName) && string.IsNullOrWhiteSpace(TableName))
                FileName = ConnectionString;

            // The first record is read as the header row, and the delimiter is the first character
            // of Delimiter.
            using (var csv = new CsvReader(EncodingTextFileHelper.CreateStreamReader(FileName), true, Delimiter.ToCharArray()[0]))
            {
                int records = 0;
                // Malformed lines are skipped instead of ending the lookup.
                csv.DefaultParseErrorAction = ParseErrorAction.AdvanceToNextLine;

                // first figure out the header names to search on
                var header = csv.GetFieldHeaders().ToList();

                List<int> searchHeaders = new List<int>();
                List<int> resultHeaders = new List<int>();
                int index;
                // allow the wildcard from formats to work
                for (int i = 0; i < searches.Count; i++)
                {
                    // Turns SQL-style '%' into the '*' wildcard used below and writes it back into
                    // the caller's dictionary, so the caller sees the changed values.
                    searches[searches.ElementAt(i).Key] = searches.ElementAt(i).Value.Replace("%", "*");

                    // The header match ignores case, unlike the SQL branches; searchHeaders[i]
                    // holds the file column for the i-th search, and a key not found among the
                    // headers throws.
                    index = header.FindIndex(p => p.Equals(searches.ElementAt(i).Key, StringComparison.InvariantCultureIgnoreCase));
                    if (index < 0)
                        throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);
                    searchHeaders.Add(index);
                }

                for (int i = 0; i < ColumnHeaders.Count; i++)
                {
                    // resultHeaders runs parallel to ColumnHeaders, so each result value lands in
                    // header order; a missing BindingName throws before any record is read.
                    index = header.FindIndex(p => p.Equals(ColumnHeaders.ElementAt(i).BindingName, StringComparison.InvariantCultureIgnoreCase));
                    if (index < 0)
                        throw new Exception("Invalid column name: " + ColumnHeaders.ElementAt(i).BindingName);
                    resultHeaders.Add(index);
                }

                // ok. search the table for the record and start populating the list by reading the records
                while (csv.ReadNextRecord() && records < MaxResults)
                {
                    // first check if this record is even worth reading further
                    bool searchMatch = true;
                    // A record must match every non-blank search; blank values put no filter on
                    // their column.
                    for (int i = 0; i < searchHeaders.Count; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(searches.ElementAt(i).Value))
                        {
                            // Unless RequireWildCard is set, the value is wrapped in '*', so "Sm"
                            // becomes "*Sm*" and matches "Smith" or "Osmond"-style text containing
                            // it.
                            if (!WildcardMatch.EqualsWildcard(csv[searchHeaders[i]], (RequireWildCard ? "" : "*") + searches.ElementAt(i).Value + (RequireWildCard ? "" : "*"), true))
                            {
                                searchMatch = false;
                                break;
                            }
                        }
                    }

                    if (searchMatch)
                    {
                        // Only matched records count toward MaxResults, so the cap limits results
                        // and not lines scanned; the loop stops reading once the cap is reached.
                        records++;

                        var row = new ResultRow();
                        string c = "";
                        try
                        {
                            for (int i = 0; i < resultHeaders.Count; i++)
                            {
                                // These indices were already checked against the header, so each
                                // one points at an existing column.
                                row.Results.Add(csv[resultHeaders[i]]);
                            }
                        }
                        catch (IndexOutOfRangeException)
                        {
                            throw new Exception("Column name '" + c + "' does not exist");
                        }
                        retVal.Add(row);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Loads the whole file into a DataTable and filters it with a DataTable.Select expression,
        /// as an alternative to the streaming LookupFile.
        /// </summary>
        private List<ResultRow> LookupFileDataTable(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();

            if (string.IsNullOrWhiteSpace(FileName) && string.IsNullOrWhiteSpace(TableName))
                FileName = ConnectionString;

            string[] lines = null;
            // Retries the read only on the HResult noted below, sleeping one second between tries;
            // after the fifth failed attempt, or on any other error, the exception is rethrown.
            for (int i = 0; i < 5;)
            {
                try
                {
                    lines = EncodingTextFileHelper.ReadAllLines(FileName);
                }
                catch (Exception ex)
                {
                    // -2147024864 is resource being used.
                    if (ex.HResult != -2147024864)
                        throw;
                    i++;
                    if (i >= 5)
                        throw;
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            DataTable table = new DataTable();

            // The first line supplies the column names and the expected field count; later lines
            // with a different count are skipped silently.
            if (lines.Any())
            {
                int columnCount = 0;
                for (int l = 0; l < lines.Length; l++)
                {
                    string[] r = lines[l].Split(Delimiter);
                    if (l == 0)
                    {
                        foreach (string h in r)
                        {
                            DataColumn dc = new DataColumn(h);
                            dc.AllowDBNull = true;
                            table.Columns.Add(dc);
                        }

                        if (columnCount == 0)
                            columnCount = r.Length;
                        continue;
                    }

                    if (columnCount != r.Length)
                        continue;

                    for (int j = 0; j < r.Length; j++)
                    {
                        // Empty fields are stored as null, which the columns allow.
                        if (r[j] == "")
                        {
                            r[j] = null;
                        }
                    }

                    table.Rows.Add(r);
                }
            }

            string where = "";
            // Builds a DataTable filter in which each value becomes a quoted literal with quotes
            // doubled; for example {Name:"O'Br*"} gives " Name LIKE '%O''Br%%'". With no searches
            // the filter is empty and every row is selected.
            for (int i = 0; i < searches.Count; i++)
            {
                if (i > 0)
                    where = where + " AND";

                if (!ColumnHeaders.Any(p => p.BindingName.Equals(searches.ElementAt(i).Key)))
                    throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);


                where += $@" {searches.ElementAt(i).Key} LIKE '" + (RequireWildCard ? "" : "%") + searches.ElementAt(i).Value?.Replace("*", "%").Replace("'", "''") + (RequireWildCard ? "" : "%") + "'";
            }

            DataRow[] rows = table.Select(where);

            // iterate over the results!
            int recordcount = 0;
            foreach (DataRow r in rows)
            {
                // Stops adding rows once MaxResults rows have been collected.
                if (recordcount >= MaxResults)
                    break;

                var row = new ResultRow();
                string c = "";
                try
                {
                    foreach (SCGridHeader d in ColumnHeaders)
                    {
                        // c keeps the current binding name so the error below can name the failing
                        // column.
                        c = d.BindingName;
                        row.Results.Add(r[d.BindingName].ToString());
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    throw new Exception("Column name '" + c + "' does not exist");
                }
                retVal.Add(row);
                recordcount++;
            }

            return retVal;
        }
    }

    /// <summary>
    /// Always returns an empty list, whatever the searches.
    /// </summary>
    public class SCLookupDialogLocalDb : SCLookupDialog
    {
        public override List<ResultRow> ExecuteLookup(Dictionary<string, string> searches)
        {
            var retVal = new List<ResultRow>();
            return retVal;
        }
    }

    /// <summary>
    /// Result of a field formatter; the constructor sets IsValid to true, and ErrorDescription is a
    /// public field rather than a property.
    /// </summary>
    public class FieldFormatterResult
    {
        public string FormattedValue { get; set; }

        public bool IsValid { get; set; }

        public string ErrorDescription;

        public FieldFormatterResult()
        {
            IsValid = true;
        }
    }
}

// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: the parts that let a model written for SQL Server run
// on PostgreSQL: store types and collations translated at model finalizing, the database created when the
// server has none of that name, the schema created from the EF model (plus the SQL Server functions its given SQL
// calls, and the model's migrations recorded as applied) the first time a context meets a database that has none of
// the model's tables, and the T-SQL of raw SQL commands rewritten to PostgreSQL (TSqlRewriter).
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Microsoft.EntityFrameworkCore.SqlServer.StandIn
{
    internal sealed class SqlServerStandInOptionsExtension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo? _info;

        public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        public static DbContextOptionsBuilder Apply(DbContextOptionsBuilder optionsBuilder)
        {
            // Checked first so that a second UseSqlServer call on the same builder does not
            // register the three interceptors again.
            if (optionsBuilder.Options.FindExtension<SqlServerStandInOptionsExtension>() == null)
            {
                ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new SqlServerStandInOptionsExtension());
                optionsBuilder.AddInterceptors(DatabaseBootstrapInterceptor.Instance, SchemaBootstrapInterceptor.Instance, RawSqlInterceptor.Instance);
            }
            return optionsBuilder;
        }

        public void ApplyServices(IServiceCollection services)
            => new EntityFrameworkServicesBuilder(services).TryAdd<IConventionSetPlugin, SqlServerStoreTypeConventionSetPlugin>();

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "SqlServerStandIn ";

            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
                => debugInfo["SqlServerStandIn"] = "1";
        }
    }

    internal sealed class SqlServerStoreTypeConventionSetPlugin : IConventionSetPlugin
    {
        public ConventionSet ModifyConventions(ConventionSet conventionSet)
        {
            conventionSet.ModelFinalizingConventions.Add(new SqlServerStoreTypeConvention());
            return conventionSet;
        }
    }

    /// <summary>
    /// Translates SQL Server store types (nvarchar(max), uniqueidentifier, bit, datetime2 ...) to PostgreSQL
    /// ones, drops SQL Server collations, quotes [bracketed] names in index filters and default SQL, and maps
    /// DateTime to "timestamp without time zone" (SQL Server datetime2 keeps no time zone either).
    /// </summary>
    internal sealed class SqlServerStoreTypeConvention : IModelFinalizingConvention
    {
        private static readonly Regex Sized = new(@"^\s*(n?varchar|n?char|varbinary|binary|decimal|numeric|datetime2|datetimeoffset|time)\s*\(\s*(max|\d+(\s*,\s*\d+)?)\s*\)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Bracketed = new(@"\[([^\]]+)\]");

        private static readonly ValueConverter<DateTime, DateTime> UnspecifiedKind =
            new(v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified), v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));

        private static readonly ValueConverter<DateTimeOffset, DateTimeOffset> UtcOffset =
            new(v => v.ToUniversalTime(), v => v);

        public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
        {
            // SQL Server collation names mean nothing to PostgreSQL, so the model's collation and
            // each property's collation are cleared and the database default applies.
            modelBuilder.Metadata.SetCollation(null);
            foreach (var entityType in modelBuilder.Metadata.GetEntityTypes())
            {
                foreach (var property in entityType.GetDeclaredProperties())
                {
                    var columnType = property.GetColumnType();
                    if (columnType != null)
                        property.SetColumnType(Translate(columnType));
                    if (property.GetCollation() != null)
                        property.SetCollation(null);
                    var defaultSql = property.GetDefaultValueSql();
                    if (defaultSql != null)
                        property.SetDefaultValueSql(Bracketed.Replace(defaultSql, "\"$1\""));

                    var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    // Runs after the translation above, so a DateTime typed datetime2(3) still
                    // ends as plain timestamp without time zone; values are marked Unspecified
                    // both ways because Npgsql refuses UTC DateTimes there.
                    if (clrType == typeof(DateTime) && property.GetValueConverter() == null)
                    {
                        property.SetColumnType("timestamp without time zone");
                        property.SetValueConverter(UnspecifiedKind);
                    }
                    else if (clrType == typeof(DateTimeOffset) && property.GetValueConverter() == null)
                    {
                        // Offsets are shifted to UTC on write, since Npgsql writes only
                        // zero-offset values to timestamp with time zone columns.
                        property.SetValueConverter(UtcOffset);
                    }
                }
                foreach (var index in entityType.GetDeclaredIndexes())
                {
                    var filter = index.GetFilter();
                    if (filter != null)
                        index.SetFilter(Bracketed.Replace(filter, "\"$1\""));
                }
            }
        }

        /// <summary>
        /// Examples: "NVARCHAR(max)" gives "text", "nvarchar(50)" gives "character varying(50)",
        /// "decimal(18, 2)" keeps its size as "numeric(18, 2)", "varbinary(16)" drops it as
        /// "bytea", and an unlisted type such as "int" comes back trimmed and lower-cased.
        /// </summary>
        internal static string? Translate(string columnType)
        {
            var match = Sized.Match(columnType);
            if (match.Success)
            {
                var name = match.Groups[1].Value.ToLowerInvariant();
                var size = match.Groups[2].Value.ToLowerInvariant();
                return name switch
                {
                    "nvarchar" or "varchar" => size == "max" ? "text" : "character varying(" + size + ")",
                    "nchar" or "char" => size == "max" ? "text" : "character(" + size + ")",
                    "varbinary" or "binary" => "bytea",
                    "decimal" or "numeric" => "numeric(" + size + ")",
                    "datetime2" => "timestamp without time zone",
                    "datetimeoffset" => "timestamp with time zone",
                    "time" => "time without time zone",
                    _ => null
                };
            }
            return columnType.Trim().ToLowerInvariant() switch
            {
                "uniqueidentifier" => "uuid",
                "bit" => "boolean",
                "tinyint" => "smallint",
                "datetime" or "datetime2" or "smalldatetime" => "timestamp without time zone",
                "datetimeoffset" => "timestamp with time zone",
                "float" => "double precision",
                "money" or "smallmoney" => "numeric(19,4)",
                "ntext" or "text" or "nvarchar" or "varchar" or "xml" => "text",
                "image" or "varbinary" or "binary" or "rowversion" or "timestamp" => "bytea",
                "sql_variant" or "hierarchyid" or "geography" or "geometry" => null,
                var other => other
            };
        }
    }

    /// <summary>
    /// Before a context first opens a connection to a database, creates that database on the server when it
    /// does not exist yet (the first half of the EnsureCreated step), through the server's "postgres" database.
    /// </summary>
    internal sealed class DatabaseBootstrapInterceptor : DbConnectionInterceptor
    {
        public static readonly DatabaseBootstrapInterceptor Instance = new();

        private static readonly ConcurrentDictionary<string, bool> Done = new();
        private static readonly object Gate = new();

        public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        {
            EnsureDatabase(connection);
            return result;
        }

        public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
        {
            EnsureDatabase(connection);
            return ValueTask.FromResult(result);
        }

        /// <summary>
        /// Unlike SQL Server, where opening a connection to a missing database fails, this creates
        /// the database; each host, port and database is handled once per process, and a failure
        /// leaves its key unset so the next open retries.
        /// </summary>
        private static void EnsureDatabase(DbConnection connection)
        {
            if (connection is not NpgsqlConnection npgsql)
                return;
            var builder = new NpgsqlConnectionStringBuilder(npgsql.ConnectionString);
            var database = builder.Database;
            if (string.IsNullOrEmpty(database) || database == "postgres")
                return;
            var key = builder.Host + ":" + builder.Port + "/" + database;
            if (Done.ContainsKey(key))
                return;
            lock (Gate)
            {
                if (Done.ContainsKey(key))
                    return;
                builder.Database = "postgres";
                // The check runs against the postgres database on an unpooled connection; creating
                // the database needs a login allowed to do so.
                builder.Pooling = false;
                using (var server = new NpgsqlConnection(builder.ConnectionString))
                {
                    server.Open();
                    using var exists = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name)", server);
                    exists.Parameters.AddWithValue("name", database);
                    if (!(bool)exists.ExecuteScalar()!)
                    {
                        // A database name is an identifier, not a value: it is quoted, not passed as a parameter.
                        using var create = new NpgsqlCommand("CREATE DATABASE \"" + database.Replace("\"", "\"\"") + "\"", server);
                        try
                        {
                            create.ExecuteNonQuery();
                        }
                        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DuplicateDatabase)
                        {
                            // Created at the same moment by another process.
                        }
                    }
                }
                Done[key] = true;
            }
        }
    }

    /// <summary>
    /// Before the first command a context sends to a database, creates the model's tables there when none of
    /// them exist yet (the EnsureCreated step a fresh PostgreSQL database needs), on a connection of its own.
    /// </summary>
    internal sealed class SchemaBootstrapInterceptor : DbCommandInterceptor
    {
        public static readonly SchemaBootstrapInterceptor Instance = new();

        private static readonly ConcurrentDictionary<string, bool> Done = new();
        private static readonly object Gate = new();

        // SQL Server functions that given default SQL calls, and their PostgreSQL bodies.
        private static readonly Dictionary<string, string> Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sysutcdatetime"] = "CREATE OR REPLACE FUNCTION sysutcdatetime() RETURNS timestamp without time zone LANGUAGE sql VOLATILE AS $$ SELECT clock_timestamp() AT TIME ZONE 'UTC' $$;",
            ["getutcdate"] = "CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp without time zone LANGUAGE sql VOLATILE AS $$ SELECT clock_timestamp() AT TIME ZONE 'UTC' $$;",
            ["sysdatetime"] = "CREATE OR REPLACE FUNCTION sysdatetime() RETURNS timestamp without time zone LANGUAGE sql VOLATILE AS $$ SELECT clock_timestamp()::timestamp $$;",
            ["getdate"] = "CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp without time zone LANGUAGE sql VOLATILE AS $$ SELECT clock_timestamp()::timestamp $$;",
            ["newid"] = "CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql VOLATILE AS $$ SELECT gen_random_uuid() $$;",
            ["newsequentialid"] = "CREATE OR REPLACE FUNCTION newsequentialid() RETURNS uuid LANGUAGE sql VOLATILE AS $$ SELECT gen_random_uuid() $$;",
        };

        public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
        {
            EnsureSchema(command, eventData.Context);
            return result;
        }

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            EnsureSchema(command, eventData.Context);
            return ValueTask.FromResult(result);
        }

        public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
        {
            EnsureSchema(command, eventData.Context);
            return result;
        }

        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
        {
            EnsureSchema(command, eventData.Context);
            return ValueTask.FromResult(result);
        }

        public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
        {
            EnsureSchema(command, eventData.Context);
            return result;
        }

        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            EnsureSchema(command, eventData.Context);
            return ValueTask.FromResult(result);
        }

        private static void EnsureSchema(DbCommand command, DbContext? context)
        {
            if (context == null || command.Connection is not NpgsqlConnection connection)
                return;
            // The key includes the context type, so each context class on one database gets its
            // own check; if any one of its tables exists, nothing is created.
            var key = connection.Host + ":" + connection.Port + "/" + connection.Database + "|" + context.GetType().AssemblyQualifiedName;
            if (Done.ContainsKey(key))
                return;
            lock (Gate)
            {
                if (Done.ContainsKey(key))
                    return;
                var tables = context.Model.GetRelationalModel().Tables.ToList();
                // A separately opened clone keeps the bootstrap off the context's own connection
                // and its transaction.
                using (var own = connection.CloneWith(connection.ConnectionString))
                {
                    own.Open();
                    if (!tables.Any(t => TableExists(own, t.Schema, t.Name)))
                    {
                        var script = new System.Text.StringBuilder();
                        // Functions go first because CREATE TABLE defaults that call them, such as
                        // DEFAULT getutcdate(), need them to exist.
                        foreach (var function in Functions)
                        {
                            if (UsesFunction(context.GetService<IDesignTimeModel>().Model, function.Key))
                                script.AppendLine(function.Value);
                        }
                        script.AppendLine(context.Database.GenerateCreateScript());
                        script.AppendLine(context.GetService<IHistoryRepository>().GetCreateIfNotExistsScript());
                        using var create = new NpgsqlCommand(script.ToString(), own);
                        create.ExecuteNonQuery();
                        // The schema is the model's as its migrations leave it: they are recorded as applied, as on a
                        // migrated SQL Server database.
                        foreach (var migration in context.Database.GetMigrations())
                        {
                            using var applied = new NpgsqlCommand(
                                "INSERT INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES (@id, @version)", own);
                            applied.Parameters.AddWithValue("id", migration);
                            applied.Parameters.AddWithValue("version", ProductInfo.GetVersion());
                            applied.ExecuteNonQuery();
                        }
                    }
                }
                Done[key] = true;
            }
        }

        private static bool TableExists(NpgsqlConnection connection, string? schema, string name)
        {
            using var exists = new NpgsqlCommand(
                "SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_schema = @schema AND table_name = @name)", connection);
            exists.Parameters.AddWithValue("schema", schema ?? "public");
            exists.Parameters.AddWithValue("name", name);
            return (bool)exists.ExecuteScalar()!;
        }

        private static bool UsesFunction(IModel model, string function)
        {
            var call = new Regex(@"\b" + function + @"\s*\(", RegexOptions.IgnoreCase);
            return model.GetEntityTypes().SelectMany(e => e.GetProperties())
                .Any(p => (p.GetDefaultValueSql() is string sql && call.IsMatch(sql))
                    || (p.GetComputedColumnSql() is string computed && call.IsMatch(computed)));
        }
    }

    /// <summary>
    /// Rewrites the T-SQL of the raw SQL a context sends (FromSqlRaw, ExecuteSqlRaw) to PostgreSQL before it runs.
    /// </summary>
    internal sealed class RawSqlInterceptor : DbCommandInterceptor
    {
        public static readonly RawSqlInterceptor Instance = new();

        public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
        {
            Rewrite(command, eventData);
            return result;
        }

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            Rewrite(command, eventData);
            return ValueTask.FromResult(result);
        }

        public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
        {
            Rewrite(command, eventData);
            return result;
        }

        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            Rewrite(command, eventData);
            return ValueTask.FromResult(result);
        }

        private static void Rewrite(DbCommand command, CommandEventData eventData)
        {
            // Only raw SQL written in code is rewritten; queries that EF generates from LINQ are
            // already PostgreSQL and pass through untouched.
            if (eventData.CommandSource is CommandSource.FromSqlQuery or CommandSource.ExecuteSqlRaw)
                command.CommandText = TSqlRewriter.Rewrite(command.CommandText, command.Connection as NpgsqlConnection);
        }
    }
}

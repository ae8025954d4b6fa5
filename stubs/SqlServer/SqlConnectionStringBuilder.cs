// Stand-in for Microsoft.Data.SqlClient: SqlConnectionStringBuilder reads SQL Server style keys and their
// PostgreSQL (Npgsql) synonyms, so the settings may hold either; ToNpgsql gives the string Npgsql opens.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        private static readonly string[] DataSourceKeys = { "Data Source", "Server", "Address", "Addr", "Network Address", "Host" };
        private static readonly string[] InitialCatalogKeys = { "Initial Catalog", "Database" };
        private static readonly string[] UserIdKeys = { "User ID", "UID", "User", "Username", "User Name" };
        private static readonly string[] PasswordKeys = { "Password", "PWD" };
        private static readonly string[] IntegratedSecurityKeys = { "Integrated Security", "Trusted_Connection" };
        private static readonly string[] ConnectTimeoutKeys = { "Connect Timeout", "Connection Timeout", "Timeout" };

        public SqlConnectionStringBuilder()
        {
        }

        /// <summary>
        /// SqlClient throws ArgumentException for a keyword it does not support, but this builder
        /// keeps any key as written, so Npgsql keys pass through to ToNpgsql.
        /// </summary>
        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString ?? string.Empty;
        }

        public string DataSource
        {
            get => Read(DataSourceKeys);
            set => Write(DataSourceKeys, value);
        }

        public string InitialCatalog
        {
            get => Read(InitialCatalogKeys);
            set => Write(InitialCatalogKeys, value);
        }

        public string UserID
        {
            get => Read(UserIdKeys);
            set => Write(UserIdKeys, value);
        }

        public string Password
        {
            get => Read(PasswordKeys);
            set => Write(PasswordKeys, value);
        }

        public bool IntegratedSecurity
        {
            get => ReadBool(IntegratedSecurityKeys);
            set => Write(IntegratedSecurityKeys, value ? "True" : "False");
        }

        public int ConnectTimeout
        {
            get => int.TryParse(Read(ConnectTimeoutKeys), out var seconds) ? seconds : 15;
            set => Write(ConnectTimeoutKeys, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public bool TrustServerCertificate
        {
            get => ReadBool(new[] { "TrustServerCertificate", "Trust Server Certificate" });
            set => Write(new[] { "TrustServerCertificate", "Trust Server Certificate" }, value ? "True" : "False");
        }

        public bool MultiSubnetFailover
        {
            get => ReadBool(new[] { "MultiSubnetFailover", "Multi Subnet Failover" });
            set => Write(new[] { "MultiSubnetFailover", "Multi Subnet Failover" }, value ? "True" : "False");
        }

        /// <summary>The same connection as an Npgsql connection string: the host (a SQL Server instance name
        /// after '\' is dropped, a port after ',' kept), database, user, password and timeout.</summary>
        internal string ToNpgsql()
        {
            var npgsql = new NpgsqlConnectionStringBuilder();
            foreach (string key in Keys)
            {
                var value = Convert.ToString(this[key], System.Globalization.CultureInfo.InvariantCulture);
                if (Matches(DataSourceKeys, key))
                {
                    var host = value ?? string.Empty;
                    if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                        host = host.Substring(4);
                    var comma = host.IndexOf(',');
                    if (comma >= 0)
                    {
                        if (int.TryParse(host.Substring(comma + 1).Trim(), out var port))
                            npgsql.Port = port;
                        host = host.Substring(0, comma);
                    }
                    var slash = host.IndexOf('\\');
                    if (slash >= 0)
                        host = host.Substring(0, slash);
                    if (host == "." || host == "(local)" || host.Equals("(localdb)", StringComparison.OrdinalIgnoreCase))
                        host = "localhost";
                    npgsql.Host = host.Trim();
                }
                else if (Matches(InitialCatalogKeys, key))
                    npgsql.Database = value;
                else if (Matches(UserIdKeys, key))
                    npgsql.Username = value;
                else if (Matches(PasswordKeys, key))
                    npgsql.Password = value;
                else if (Matches(ConnectTimeoutKeys, key))
                    npgsql.Timeout = ConnectTimeout;
                else if (Matches(IntegratedSecurityKeys, key) || Matches(SqlServerOnlyKeys, key))
                    continue;
                else
                    npgsql[key] = this[key];
            }
            return npgsql.ConnectionString;
        }

        // Keys with no PostgreSQL meaning: left out of the Npgsql string.
        private static readonly string[] SqlServerOnlyKeys =
        {
            "Encrypt", "TrustServerCertificate", "Trust Server Certificate", "MultipleActiveResultSets", "MultiSubnetFailover",
            "Multi Subnet Failover", "Persist Security Info", "PersistSecurityInfo", "Application Name", "App", "Workstation ID", "WSID",
            "Connect Retry Count", "ConnectRetryCount", "Connect Retry Interval", "ConnectRetryInterval", "Packet Size",
            "Authentication", "Column Encryption Setting", "Application Intent", "ApplicationIntent", "Failover Partner",
            "Current Language", "Language", "AttachDbFilename", "Initial File Name", "Asynchronous Processing", "Async",
            "Context Connection", "Transaction Binding", "Type System Version", "User Instance", "Enlist", "Load Balance Timeout",
            "Pool Blocking Period", "Host Name In Certificate", "Server SPN"
        };

        private static bool Matches(string[] keys, string key) =>
            keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// This returns the value of the first synonym found, or empty when none is set. SqlClient
        /// folds synonyms such as 'Database' into 'Initial Catalog', so only one value exists
        /// there, but here several synonyms may be present at once and the order of the array
        /// decides which is read.
        /// </summary>
        private string Read(string[] keys)
        {
            foreach (var key in keys)
                if (TryGetValue(key, out var value))
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            return string.Empty;
        }

        private bool ReadBool(string[] keys)
        {
            var value = Read(keys);
            return value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("sspi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This writes under whichever synonym is already present, else under the first name, so a
        /// string that uses 'Server' keeps 'Server'. SqlClient stores each value under its
        /// canonical keyword, such as 'Data Source'.
        /// </summary>
        private void Write(string[] keys, string value)
        {
            foreach (var key in keys)
            {
                if (ContainsKey(key))
                {
                    this[key] = value;
                    return;
                }
            }
            this[keys[0]] = value;
        }
    }
}

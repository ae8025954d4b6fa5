/*
 * Holds the connection settings for the operational relational database and saves and loads them
 * as an XML element named DataBaseSettings. The connection string is kept in two fields. One is
 * the stored form produced by PasswordEncryptor, which is what goes to and from XML. The other is
 * a plain-text cache that is filled on first read and left out of serialization. Assigning the
 * connection string sets CoreSettings.IsDirty, while LoadFromXml clears that flag after reading.
 * Validate checks only SQL Server setups: it parses the string, opens a connection and looks up
 * the latest migration id, reporting every failure as a ValidateResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Xml;
using System.Reflection;

using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;

using Microsoft.Data.SqlClient;
using System.Data;
using Brateria.Enterprise.Common;
using ConfigurationMetadata = Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// The cached plain connection string is marked NonSerialized, so binary serialization carries
    /// the stored form in _connectionString but not the plain text.
    /// </summary>
    [Serializable]
    public class DataBaseSettings : IValidate, IMigrate, IRelationalDataBaseSettings
    {
        [ConfigurationMetadata.ConfigurationHelp("Encrypted-at-rest connection string for the Brateria operational database.", Sensitive = true)]
        public string ConnectionString
        {
            // The cache is null only after LoadFromXml or deserialization, so the first read after
            // either one calls DecryptSettingsValue, and later reads return the cached value.
            get
            {
                // A blank stored value returns an empty string straight away, without touching the
                // cache or calling the decryptor.
                if (string.IsNullOrWhiteSpace(_connectionString))
                    return "";

                if (_decryptedConnectionString == null)
                {
                    _decryptedConnectionString = PasswordEncryptor.DecryptSettingsValue(_connectionString);
                }

                return _decryptedConnectionString;
            }
            // Keeps both fields in step: a non-empty value stores the encryptor output and caches
            // the input as given, so a following get needs no decrypt call; null or empty sets
            // both fields to empty strings.
            set
            {
                if(!string.IsNullOrEmpty(value))
                {
                    _connectionString = PasswordEncryptor.EncryptSettingsValue(value);
                    _decryptedConnectionString = value;
                }
                else
                {
                    _connectionString = "";
                    _decryptedConnectionString = "";
                }

                // Every assignment sets the flag, including those made by both constructors and by
                // Migrate, so constructing an instance marks the settings as changed.
                CoreSettings.IsDirty = true;
            }
        }
        /// <summary>
        /// After deserialization this field is null, and the ConnectionString getter refills it
        /// from _connectionString on first access.
        /// </summary>
        [NonSerialized]
        private string _decryptedConnectionString;

        [ConfigurationMetadata.ConfigurationHelp("Relational database provider used by the operational database connection.")]
        public RelationalDbTypes DbType { get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Oracle connection-string style used when DbType is Oracle.", DependsOn = "DbType")]
		public OracleConnectionTypes OracleConnectionType { get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Oracle schema containing the Brateria tables.", DependsOn = "DbType")]
		public string OracleSchema { get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Optional prefix added to Brateria database object names.")]
        public string Prefix { get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Stores sender information in operational database records.")]
        public bool IsStoreInfoFrom { get; set; }
        [ConfigurationMetadata.ConfigurationHelp("Stores subject information in operational database records.")]
        public bool IsStoreInfoSubject {  get; set; }
        [ConfigurationMetadata.ConfigurationHelp("Stores attachment information in operational database records.")]
        public bool IsStoreInfoAttachments {  get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Legacy table override. This property is retained for compatibility and is normally left empty.")]
        public string Table { get; set; }

        public DataBaseSettings()
        {
            ConnectionString = "";
        }

        public DataBaseSettings(string appName)
        {
            _appName = appName;
            ConnectionString = "";
        }

        /// <summary>
        /// Returns a detached element created by xml, which the caller must append. Its element
        /// names and value formats match what LoadFromXml reads back.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement result = xml.CreateElement("DataBaseSettings");

            XmlElement element = xml.CreateElement("ConnectionString");
            // Writes the backing field, which holds the PasswordEncryptor output, not the plain
            // value returned by ConnectionString.
            element.InnerText = _connectionString;
            result.AppendChild(element);

            element = xml.CreateElement("DbType");
            // Enums are saved as their numeric value, so renumbering RelationalDbTypes or
            // OracleConnectionTypes would change the meaning of files that are already saved.
            element.InnerText = ((int)DbType).ToString();
            result.AppendChild(element);

			element = xml.CreateElement("OracleConnectionType");
			element.InnerText = ((int)OracleConnectionType).ToString();
			result.AppendChild(element);

			element = xml.CreateElement("OracleSchema");
			element.InnerText = OracleSchema;
			result.AppendChild(element);

			element = xml.CreateElement("Prefix");
            element.InnerText = Prefix;
            result.AppendChild(element);

            element = xml.CreateElement("IsStoreInfoFrom");
            // bool.ToString writes "True" or "False".
            element.InnerText = IsStoreInfoFrom.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("IsStoreInfoSubject");
            element.InnerText = IsStoreInfoSubject.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("IsStoreInfoAttachments");
            element.InnerText = IsStoreInfoAttachments.ToString();
            result.AppendChild(element);

            return result;
        }

        /// <summary>
        /// Loads the configuration
        /// </summary>
        /// <param name="xnMain">Configuration XML</param>
        /// <param name="optional">Whether to give an error when an item is not found in the configuration XML</param>
        public DataBaseSettings LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            // If there is no DataBaseSettings child, child is null, and that null is passed to
            // each SettingsLoader call as it is.
            XmlNode child = xnMain.SelectSingleNode("DataBaseSettings");

            DbType = (RelationalDbTypes)SettingsLoader.LoadInteger(child, "DbType", optional);
            OracleConnectionType = (OracleConnectionTypes)SettingsLoader.LoadInteger(child, "OracleConnectionType", optional);
            OracleSchema = SettingsLoader.LoadString(child, "OracleSchema", optional);
			Prefix = SettingsLoader.LoadString(child, "Prefix", optional);

            IsStoreInfoFrom = SettingsLoader.LoadBoolean(child, "IsStoreInfoFrom", optional);
            IsStoreInfoSubject = SettingsLoader.LoadBoolean(child, "IsStoreInfoSubject", optional);
            IsStoreInfoAttachments = SettingsLoader.LoadBoolean(child, "IsStoreInfoAttachments", optional);

            // The stored form goes straight into the backing field and bypasses the setter, so
            // nothing is encrypted a second time. Resetting the cache to null makes the next
            // ConnectionString read decrypt the newly loaded value.
            _connectionString = SettingsLoader.LoadString(child, "ConnectionString", optional);
            _decryptedConnectionString = null;
            // IsDirty is a static member of CoreSettings, so this clears the flag for all
            // settings, not only for this object.
            CoreSettings.IsDirty = false;

            return this;
        }

        /// <summary>
        /// Returns an empty list only when the SQL Server field checks pass, the connection opens
        /// and the row for the latest migration id is found. Any DbType other than SqlServer gives
        /// a single not-implemented message.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            var result = new List<ValidateResult>();

            try
            {
                if (DbType == RelationalDbTypes.SqlServer)
                {
                    bool valid = true;
                    // A malformed string makes the builder throw; the outer catch turns that into
                    // an "Invalid connection string" message.
                    SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder(ConnectionString);
					if (string.IsNullOrWhiteSpace(cs.DataSource))
                    {
                        valid = false;
                        result.Add(new ValidateResult("Invalid connection string: Datasource not set"));
                    }
                    if (string.IsNullOrWhiteSpace(cs.InitialCatalog))
					{
						valid = false;
						result.Add(new ValidateResult("Invalid connection string: Database not set"));
					}
					// User id and password are required only when integrated security is off. For
					// example, "Server=x;Database=y;Integrated Security=true" passes with no
					// credentials.
					if (!cs.IntegratedSecurity)
                    {
                        if(string.IsNullOrWhiteSpace(cs.UserID))
						{
							valid = false;
							result.Add(new ValidateResult("Invalid connection string: UserID not set"));
						}
					    if(string.IsNullOrWhiteSpace(cs.Password))
						{
							valid = false;
							result.Add(new ValidateResult("Invalid connection string: Password not set"));
						}
					}

                    // Every field check runs before this point, so a string missing both server
                    // and database produces two messages, and no connection is attempted.
                    if (valid)
                    {
                        using (SqlConnection cn = new SqlConnection(cs.ConnectionString))
                        {
                            try
                            {
                                cn.Open();

                                // Open throws on failure, so the else branch only covers a
                                // connection that returns without reaching the Open state.
                                if (cn.State == ConnectionState.Open)
                                {
                                    using (SqlCommand cm = new SqlCommand("SELECT * FROM [dbo].[__EFMigrationsHistory] WHERE MigrationId = @migrationId", cn))
                                    {
                                        // A null lastMigrationName becomes an empty id, which goes
                                        // through the same lookup.
                                        cm.Parameters.AddWithValue("@migrationId", SqlDbContext.lastMigrationName ?? "");

                                        try
                                        {
                                            // ExecuteScalar returns null when no row matches,
                                            // which means the expected migration has not been
                                            // applied.
                                            if(cm.ExecuteScalar() == null)
                                            {
                                                result.Add(new ValidateResult("Brateria database is out of date. Please upgrade using " + System.IO.Path.Combine(GetAssemblyDirectory(), "Sql Scripts\\Sql Server full.sql")));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A missing history table shows up as an error whose
                                            // message names dbo.__EFMigrationsHistory; that case
                                            // points to the 3.2 upgrade script rather than the
                                            // full script. Other errors are rethrown: a
                                            // SqlException is caught just below, and anything else
                                            // by the outer handler.
                                            if (ex.Message.Contains("dbo.__EFMigrationsHistory"))
                                            {
                                                result.Add(new ValidateResult("Brateria database is out of date. Please upgrade using " + System.IO.Path.Combine(GetAssemblyDirectory(), "Sql Scripts\\Sql Server Upgrade 3.2.sql")));
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    result.Add(new ValidateResult("Invalid connection string: Connection failed"));
                                }

                                cn.Close();
                            }
                            catch (SqlException sqlex)
                            {
                                result.Add(new ValidateResult("Invalid connection string: " + sqlex.Message));
                            }
                        }
                    }
                }
                else
                {
                    result.Add(new ValidateResult("Invalid connection string: The method or operation is not implemented."));
                }
            }
            catch (Exception ex)
            {
                result.Add(new ValidateResult("Invalid connection string: " + ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Turns the executing assembly's file location into a Uri path, unescapes it and takes its
        /// folder. For example, C:\App\Core.dll gives C:\App. Validate uses it to build the script
        /// paths in its messages.
        /// </summary>
        public string GetAssemblyDirectory()
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            UriBuilder uri = new UriBuilder(new Uri(codeBase));
            string path = Uri.UnescapeDataString(uri.Path);
            return System.IO.Path.GetDirectoryName(path);
        }

        public void Migrate(ConfigMigration migration)
        {
            // Both values are reassigned through their setters, so ConnectionString is encrypted
            // again and IsDirty is set.
            ConnectionString = migration.Migrate(ConnectionString, MigrationProperties.Decrypt, false);
            OracleSchema = migration.Migrate(OracleSchema, MigrationProperties.UpperCase, false);
		}

        /// <summary>
        /// Holds the PasswordEncryptor output, or an empty string after construction; this is the
        /// only form of the connection string written to XML.
        /// </summary>
        private string _connectionString;
        private readonly string _appName = "";
    }
}

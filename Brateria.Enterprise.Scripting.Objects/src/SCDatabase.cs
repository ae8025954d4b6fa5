/*
 * Exposes a wrapped database definition to scripts. Only the connection string can be changed; the
 * name, id, description and type are read-only.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCDatabase
    {
        internal IDatabase Database;

        public string Name => Database.Name;

        public Guid Id => Database.Id;

        public string Description => Database.Description;

        public DatabaseTypes ValidationRuleType => (DatabaseTypes)Database.DatabaseType;

        public string ConnectionString { get => Database.ConnectionString; set => Database.ConnectionString = value; }
    }
}

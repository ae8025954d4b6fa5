/*
 * Updates one classifier service row through Entity Framework Core. It finds the first row
 * matching the host name, index and classifier type, then sets the log folder, monitor timestamp
 * and started state, and saves. Each call opens and disposes its own context with a 30-second
 * command timeout.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.ClassBuilderBert.Repositories
{
    public class ServiceActionRepository : IServiceActionRepository
    {
        private readonly string _connectionString;

        public ServiceActionRepository(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        public bool UpdateService(string hostName, int serviceIndex, string logFolder)
        {
            using var db = CreateDbContext();

            var service = db.Services
                .Where(s => s.HostName == hostName
                            && s.ServiceIndex == serviceIndex
                            && s.ServiceType == ServiceTypes.Classifier)
                .FirstOrDefault();

            // Returns false with nothing saved when no classifier matches; when several match,
            // only the first is changed.
            if (service == null)
                return false;

            service.LogFolder = logFolder;
            // Uses local time, unlike the UTC stamps written in the manifests.
            service.LastMonitorUpdated = DateTime.Now;
            service.State = ServiceStates.Started;

            db.SaveChanges();
            return true;
        }

        private SqlDbContext CreateDbContext()
        {
            var db = new SqlDbContext
            {
                ConnString = _connectionString
            };

            db.Database.SetCommandTimeout(30);

            return db;
        }
    }
}

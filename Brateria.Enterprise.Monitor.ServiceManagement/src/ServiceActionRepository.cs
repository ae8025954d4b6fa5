using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Entity Framework Core implementation of IServiceActionRepository using SQL Server
    /// </summary>
    public class ServiceActionRepository : IServiceActionRepository
    {
        /// <summary>
        /// Only the connection string is kept; every call builds and disposes its own context, so
        /// no tracked state carries over between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Creates a new instance with a database connection string
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        public ServiceActionRepository(string connectionString)
        {
            // A null connection string fails here, at construction, rather than on the first
            // query.
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        /// <summary>
        /// Retrieves services with pending actions (start/stop/abort/restart).
        /// </summary>
        /// <param name="serverName">Name of the server</param>
        public List<Common.Structures.Services> GetServicesWithPendingActions(string serverName)
        {
            using var context = CreateDbContext();
            // Results are detached snapshots; changing them does not write to the database, so
            // flag resets must go through ResetServiceActionProperty.
            return context.Services
                .Where(s => s.HostName == serverName &&
                           (s.IsAbortPending ||
                            s.IsStartPending ||
                            s.IsStopPending ||
                            s.IsRestartPending))
                .AsNoTracking()
                .ToList();
        }

        /// <summary>
        /// Retrieves services with pending actions (start/stop/abort/restart) asynchronously.
        /// </summary>
        /// <param name="serverName">Name of the server</param>
        public async Task<List<Common.Structures.Services>> GetServicesWithPendingActionsAsync(string serverName)
        {
            using var context = CreateDbContext();
            return await context.Services
                .Where(s => s.HostName == serverName &&
                           (s.IsAbortPending ||
                            s.IsStartPending ||
                            s.IsStopPending ||
                            s.IsRestartPending))
                .AsNoTracking()
                .ToListAsync();
        }
        /// <summary>
        /// Resets pending operation flag on a service object
        /// </summary>
        /// <param name="serviceId">Id of the service being updated</param>
        /// <param name="propertyName">Name of the property to reset to false</param>
        public void ResetServiceActionProperty(int serviceId, string propertyName)
        {
            using var context = CreateDbContext();
            // Tracking is required: SetValue followed by SaveChanges only writes a change the
            // context has detected on a tracked entity.
            var service = context.Services.AsTracking().FirstOrDefault(s => s.Id == serviceId)
                ?? throw new InvalidOperationException($"Service with ID {serviceId} not found");

            // The name must exactly match (case-sensitive) a public property of type bool. A bool?
            // or misspelled name throws, but only after the row lookup has succeeded.
            var property = typeof(Common.Structures.Services).GetProperty(propertyName);
            if (property == null || property.PropertyType != typeof(bool))
            {
                throw new InvalidOperationException($"Property {propertyName} not found or invalid type");
            }

            // This only ever clears a flag; nothing in this class sets a pending flag to true.
            property.SetValue(service, false);
            context.SaveChanges();
        }

        /// <summary>
        /// Resets pending operation flag on a service object
        /// </summary>
        /// <param name="serviceId">Id of the service being updated</param>
        /// <param name="propertyName">Name of the property to reset to false</param>
        public async Task ResetServiceActionPropertyAsync(int serviceId, string propertyName)
        {
            using var context = CreateDbContext();
            // FindAsync returns a tracked entity, so the reflected assignment below is saved.
            var service = await context.Services.FindAsync(serviceId)
                ?? throw new InvalidOperationException($"Service with ID {serviceId} not found");

            var property = typeof(Common.Structures.Services).GetProperty(propertyName);
            if (property == null || property.PropertyType != typeof(bool))
            {
                throw new InvalidOperationException($"Property {propertyName} not found or invalid type");
            }

            property.SetValue(service, false);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Updates the log folder and timestamps for the monitor service of a single server.
        /// </summary>
        /// <param name="hostName">Host Name (Server Name) of the server</param>
        /// <param name="serviceIndex">Index of the service on the server object</param>
        /// <param name="logFolder">Location where the application should log its results to</param>
        public bool UpdateService(string hostName, int serviceIndex, string logFolder)
        {
            using var context = CreateDbContext();
            // Only Monitor rows match. If several rows share host and index, one unordered row is
            // updated and the rest are untouched.
            var service = context.Services.Where(s => s.HostName == hostName && s.ServiceIndex == serviceIndex && s.ServiceType == ServiceTypes.Monitor)
            .FirstOrDefault();

            if (service == null)
            {
               // A missing row is reported as false rather than thrown, unlike the other update
               // methods.
               return false;
            }

            service.LogFolder = logFolder;
            // Local time, the same clock as UpdateServiceStateAsync uses.
            service.LastMonitorUpdated = DateTime.Now;
            service.State = ServiceStates.Started;
            context.SaveChanges();
            return true;
        }

        /// <summary>
        /// Gets all services for a server (used for initial state checking on startup).
        /// </summary>
        /// <param name="serverName">Name of the server</param>
        public async Task<List<Common.Structures.Services>> GetAllServicesForServerAsync(string serverName)
        {
            using var context = CreateDbContext();
            return await context.Services
                .Where(s => s.HostName == serverName)
                .AsNoTracking()
                .ToListAsync();
        }

        /// <summary>
        /// Updates service state in database.
        /// </summary>
        /// <param name="serviceId">Id of the service to update</param>
        /// <param name="state">New service state</param>
        public async Task UpdateServiceStateAsync(int serviceId, ServiceStates state)
        {
            using var context = CreateDbContext();
            var service = await context.Services.FindAsync(serviceId)
                ?? throw new InvalidOperationException($"Service with ID {serviceId} not found");

            service.State = state;
            // Every state write also refreshes LastMonitorUpdated, even if the state did not
            // change.
            service.LastMonitorUpdated = DateTime.Now;
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Helper method to create a configured database context.
        /// </summary>
        private SqlDbContext CreateDbContext()
        {
            var context = new SqlDbContext { ConnString = _connectionString };
            // The limit applies per command, so one call with a lookup and a save can take up to
            // about 60 seconds.
            context.Database.SetCommandTimeout(30);
            return context;
        }
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Repository for service action database operations.
    /// </summary>
    public interface IServiceActionRepository
    {
        /// <summary>
        /// Retrieves services with pending actions (start/stop/abort/restart).
        /// </summary>
        Task<List<Common.Structures.Services>> GetServicesWithPendingActionsAsync(string serverName);

        /// <summary>
        /// Resets a pending action flag on a service (clears IsStartPending, IsStopPending, etc.).
        /// </summary>
        /// <param name="serviceId">ID of the service</param>
        /// <param name="propertyName">Name of the property to reset (e.g., "IsStartPending")</param>
        Task ResetServiceActionPropertyAsync(int serviceId, string propertyName);

        /// <summary>
        /// Updates the log folder and timestamps for the monitor service.
        /// </summary>
        /// <param name="hostName">Host Name (Server Name) of the server</param>
        /// <param name="serviceIndex">Index of the service on the server object</param>
        /// <param name="logFolder">Location where the application should log its results to</param>
        bool UpdateService(string hostName, int serviceIndex, string logFolder);

        /// <summary>
        /// Gets all services for a server (used for initial state checking on startup).
        /// </summary>
        /// <param name="serverName">Name of the server</param>
        Task<List<Common.Structures.Services>> GetAllServicesForServerAsync(string serverName);

        /// <summary>
        /// Updates service state in database.
        /// </summary>
        Task UpdateServiceStateAsync(int serviceId, ServiceStates state);
    }
}

using System.Threading.Tasks;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Orchestrates checking the database for pending service actions and executing them.
    /// </summary>
    public interface IServiceActionOrchestrator
    {
        /// <summary>
        /// Checks for services with pending actions and executes them.
        /// </summary>
        /// <param name="serverName">Name of the server to check services for</param>
        Task CheckAndExecuteServiceActionsAsync(string serverName);
    }
}

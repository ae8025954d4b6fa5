using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Abstraction for Windows Service Control Manager operations.
    /// </summary>
    public interface IServiceController
    {
        /// <summary>
        /// Starts a Windows service.
        /// </summary>
        /// <param name="service">Service to start</param>
        Task StartServiceAsync(Common.Structures.Services service);

        /// <summary>
        /// Stops a Windows service gracefully.
        /// </summary>
        /// <param name="service">Service to stop</param>
        Task StopServiceAsync(Common.Structures.Services service);

        /// <summary>
        /// Force-kills a Windows service.
        /// </summary>
        /// <param name="service">Service to abort</param>
        Task AbortServiceAsync(Common.Structures.Services service);

        /// <summary>
        /// Generates the Windows service name from Services model.
        /// Format: {ApplicationId}_{ServiceIndex}
        /// </summary>
        /// <param name="service">Service to get name for</param>
        string GetServiceName(Common.Structures.Services service);

        /// <summary>
        /// Checks if a Windows service is currently running.
        /// </summary>
        /// <param name="service">Service to check</param>
        Task<bool> IsServiceRunningAsync(Common.Structures.Services service);
    }
}

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// systemd implementation of IServiceController: the services run as systemd units with the
    /// names the Windows services have (BrateriaProcessService_n.service ...), driven through
    /// systemctl.
    /// </summary>
    public class SystemdServiceController : IServiceController
    {
        /// <summary>
        /// Generates service (unit) name based on service type, as WindowsServiceController does.
        /// </summary>
        public string GetServiceName(Common.Structures.Services service)
        {
            return service.ServiceType switch
            {
                ServiceTypes.Process => $"BrateriaProcessService_{service.ServiceIndex}",
                ServiceTypes.Classifier => $"BrateriaClassbuilderService_{service.ServiceIndex}",
                ServiceTypes.Monitor => $"BrateriaMonitorService_{service.ServiceIndex}",
                _ => service.DisplayName ?? $"{service.HostName}_{service.ServiceIndex}"
            };
        }

        /// <summary>
        /// Starts the unit; systemctl waits for the start job and does nothing for an active unit.
        /// </summary>
        /// <param name="service">Service to start</param>
        public async Task StartServiceAsync(Common.Structures.Services service)
        {
            await RunSystemctlAsync("start", GetServiceName(service));
        }

        /// <summary>
        /// Stops the unit; systemctl waits for the stop job and does nothing for an inactive unit.
        /// </summary>
        /// <param name="service">Service to stop</param>
        public async Task StopServiceAsync(Common.Structures.Services service)
        {
            await RunSystemctlAsync("stop", GetServiceName(service));
        }

        /// <summary>
        /// Kills every process of the unit, then stops the unit so that a Restart= setting does not
        /// bring it back.
        /// </summary>
        /// <param name="service">Service to abort</param>
        public async Task AbortServiceAsync(Common.Structures.Services service)
        {
            var serviceName = GetServiceName(service);

            if (!await IsServiceRunningAsync(service))
                return;

            await RunSystemctlAsync("kill --signal=SIGKILL", serviceName);
            await RunSystemctlAsync("stop", serviceName);
        }

        /// <summary>
        /// Checks if the unit is active.
        /// </summary>
        /// <param name="service">Service to check</param>
        public async Task<bool> IsServiceRunningAsync(Common.Structures.Services service)
        {
            var (exitCode, _) = await ExecuteSystemctlAsync("is-active --quiet", GetServiceName(service));
            return exitCode == 0;
        }

        private static async Task RunSystemctlAsync(string command, string serviceName)
        {
            var (exitCode, error) = await ExecuteSystemctlAsync(command, serviceName);
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"systemctl {command} {serviceName} failed ({exitCode}): {error}");
            }
        }

        private static async Task<(int ExitCode, string Error)> ExecuteSystemctlAsync(string command, string serviceName)
        {
            var startInfo = new ProcessStartInfo("systemctl", $"{command} {serviceName}.service")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };

            using var process = System.Diagnostics.Process.Start(startInfo)
                ?? throw new InvalidOperationException("systemctl could not be started");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output;
            return (process.ExitCode, (await error).Trim());
        }
    }
}

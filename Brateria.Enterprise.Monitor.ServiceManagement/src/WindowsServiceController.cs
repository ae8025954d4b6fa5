using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Windows Service Control Manager implementation of IServiceController
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsServiceController : IServiceController
    {
        /// <summary>
        /// Window divided by interval gives 20 polling attempts (5 s / 250 ms) in
        /// AbortServiceAsync.
        /// </summary>
        private static readonly TimeSpan RecoveryRestartWindow = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RecoveryPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The field order and 32-bit widths must mirror the native structure. Marshal.SizeOf of
        /// this struct (9 × 4 = 36 bytes) is passed as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS_PROCESS
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
            public uint ProcessId;
            public uint ServiceFlags;
        }

        /// <summary>
        /// CharSet.Unicode binds to the wide-character entry point, which matches the .NET strings
        /// passed.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr managerHandle, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(
            IntPtr serviceHandle,
            int infoLevel,
            out SERVICE_STATUS_PROCESS status,
            int bufferSize,
            out int bytesNeeded);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Generates service name based on service type
        /// </summary>
        public string GetServiceName(Common.Structures.Services service)
        {
            // Example: Process type with ServiceIndex 3 gives "BrateriaProcessService_3". Other
            // types use DisplayName, or "Host_Index" when it is null.
            return service.ServiceType switch
            {
                ServiceTypes.Process => $"BrateriaProcessService_{service.ServiceIndex}",
                ServiceTypes.Classifier => $"BrateriaClassbuilderService_{service.ServiceIndex}",
                ServiceTypes.Monitor => $"BrateriaMonitorService_{service.ServiceIndex}",
                _ => service.DisplayName ?? $"{service.HostName}_{service.ServiceIndex}"
            };
        }

        /// <summary>
        /// Starts a Windows service (idempotent - no-op if already running).
        /// </summary>
        /// <param name="service">Service to start</param>
        public async Task StartServiceAsync(Common.Structures.Services service)
        {
            var serviceName = GetServiceName(service);

            await Task.Run(() =>
            {
                // Reading Status throws InvalidOperationException when no service has this name.
                using var sc = new ServiceController(serviceName);

                // Already running, nothing to do
                if (sc.Status == ServiceControllerStatus.Running)
                    return;

                // Wait if pending, then handle if it transitions to running
                if (sc.Status == ServiceControllerStatus.StartPending)
                {
                    // WaitForStatus throws System.ServiceProcess.TimeoutException on expiry, so a
                    // slow start surfaces to the caller as an exception.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return;
                }

                // Wait for a pending stop to finish
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    // If this wait times out it throws, so Start is never called on a service that
                    // is still stopping.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }

                sc.Start();

                // Wait for running state with timeout
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            });
        }

        /// <summary>
        /// Stops a Windows service (idempotent - no-op if already stopped).
        /// </summary>
        /// <param name="service">Service to stop</param>
        public async Task StopServiceAsync(Common.Structures.Services service)
        {
            var serviceName = GetServiceName(service);

            await Task.Run(() =>
            {
                using var sc = new ServiceController(serviceName);

                // Already stopped, nothing to do
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;

                // Wait if pending, then return
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    return;
                }

                // Checked first so a service that refuses stop controls gets a clear message
                // instead of a failure from Stop.
                if (!sc.CanStop)
                {
                    throw new InvalidOperationException($"Service {serviceName} cannot be stopped");
                }

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            });
        }

        /// <summary>
        /// Force-kills a Windows service by terminating its process and clears recovery restarts.
        /// </summary>
        /// <param name="service">Service to abort</param>
        public async Task AbortServiceAsync(Common.Structures.Services service)
        {
            var serviceName = GetServiceName(service);

            await Task.Run(() =>
            {
                using var sc = new ServiceController(serviceName);

                // Abort is no-op if already stopped, so just check
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;

                // The SCM reports 0 when the service has no process, for example if it stopped
                // after the status check.
                var processId = GetServiceProcessId(serviceName);
                if (processId <= 0)
                {
                    throw new InvalidOperationException($"Could not find process ID for service {serviceName}");
                }

                // Kill the process
                try
                {
                    // GetProcessById throws ArgumentException when the process has already exited;
                    // the catch below treats that as done.
                    var process = System.Diagnostics.Process.GetProcessById(processId);
                    // Killing the tree also ends any child processes the service spawned.
                    process.Kill(true); // true = kill entire process tree

                    // Wait for process to actually terminate
                    if (!process.WaitForExit(5000))
                    {
                        throw new System.TimeoutException($"Service process {processId} did not terminate within 5 seconds");
                    }
                }
                catch (ArgumentException)
                {
                    // Process already terminated - this is fine
                }
                catch (Win32Exception ex)
                {
                    throw new InvalidOperationException($"Failed to kill service process {processId}: Access denied or invalid process", ex);
                }

                // Wait for service to transition to stopped state
                try
                {
                    // A timeout here is tolerated when the service is already starting or running
                    // again, since StopRecoveryRestart then stops it.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // Service might have been restarted by recovery - check current status
                    sc.Refresh();
                    var currentStatus = sc.Status;
                    if (currentStatus != ServiceControllerStatus.StartPending && currentStatus != ServiceControllerStatus.Running)
                    {
                        // Any other state keeps the original timeout.
                        throw; // Re-throw only if not in a valid state
                    }
                }

                // Runs even after a clean stop, because a recovery restart can start the service
                // after it has reported Stopped. A false result (no restart seen) is ignored.
                StopRecoveryRestart(
                    () => { sc.Refresh(); return sc.Status; },
                    () => sc.CanStop,
                    () => sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)),
                    () => sc.Stop(),
                    () => sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)),
                    (int)(RecoveryRestartWindow / RecoveryPollInterval),
                    () => Thread.Sleep(RecoveryPollInterval));
            });
        }

        /// <summary>
        /// Stops a recovered service (Windows restarts services whose process was killed).
        /// Polls through RecoveryRestartWindow until the recovered service becomes Running,
        /// then stops it but never starts it back up.
        /// </summary>
        internal static bool StopRecoveryRestart(
            Func<ServiceControllerStatus> getStatus,
            Func<bool> canStop,
            Action waitForRunning,
            Action stop,
            Action waitForStopped,
            int attempts,
            Action wait)
        {
            // Delegates let the loop run without a real service. With zero attempts it returns
            // false without polling.
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var status = getStatus();
                if (status == ServiceControllerStatus.StartPending)
                {
                    // A start in progress is awaited and the status re-read, so it is stopped in
                    // the same attempt. A timeout thrown by the wait propagates.
                    waitForRunning();
                    status = getStatus();
                }

                if (status == ServiceControllerStatus.Running)
                {
                    if (!canStop())
                        throw new InvalidOperationException("Recovered service cannot be stopped");

                    stop();
                    waitForStopped();
                    // True only when a running service was actually stopped; it is never
                    // restarted.
                    return true;
                }

                // Sleeps only after a non-running status, so success returns without delay.
                wait();
            }

            return false;
        }

        /// <summary>
        /// Checks if a Windows service is currently running.
        /// </summary>
        /// <param name="service">Service to check</param>
        public async Task<bool> IsServiceRunningAsync(Common.Structures.Services service)
        {
            var serviceName = GetServiceName(service);

            return await Task.Run(() =>
            {
                try
                {
                    using var sc = new ServiceController(serviceName);
                    // Pending states count as not running.
                    return sc.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    // Service doesn't exist
                    return false;
                }
            });
        }

        /// <summary>
        /// Gets the Windows service process ID from the Service Control Manager.
        /// </summary>
        internal static int GetServiceProcessId(string serviceName)
        {
            var scmHandle = OpenSCManager(null, null, 0x00000001);
            if (scmHandle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open the Service Control Manager");
            }

            try
            {
                // The nested finally blocks close the service handle before the manager handle,
                // even when a call throws.
                var serviceHandle = OpenService(scmHandle, serviceName, 0x00000004);
                if (serviceHandle == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open service {serviceName}");
                }

                try
                {
                    if (!QueryServiceStatusEx(serviceHandle, 0, out var status, Marshal.SizeOf<SERVICE_STATUS_PROCESS>(), out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not query process ID for service {serviceName}");
                    }

                    // Checked conversion throws OverflowException rather than wrapping to a
                    // negative id.
                    return checked((int)status.ProcessId);
                }
                finally
                {
                    CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                CloseServiceHandle(scmHandle);
            }
        }
    }
}

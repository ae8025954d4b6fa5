using System;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Monitor.ServiceManagement
{
    /// <summary>
    /// Carries out the start/stop/abort/restart requests that the portal stores on the Services rows
    /// of this server: each pending flag is handed to the service controller, then cleared, and the
    /// row's state is set to what the action left.
    /// </summary>
    public class ServiceActionOrchestrator : IServiceActionOrchestrator
    {
        private readonly IServiceActionRepository _repository;
        private readonly IServiceController _controller;
        private readonly IProgress<ProgressMessage> _progress;

        /// <summary>
        /// Creates a new instance over a repository and a service controller.
        /// </summary>
        /// <param name="repository">Database access to the Services rows</param>
        /// <param name="controller">Operating system service manager</param>
        /// <param name="progress">Receives a message per action and per failure; may be null</param>
        public ServiceActionOrchestrator(IServiceActionRepository repository, IServiceController controller, IProgress<ProgressMessage> progress)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _progress = progress;
        }

        /// <summary>
        /// Checks for services with pending actions and executes them. Abort comes before stop,
        /// stop before restart and restart before start, when a row holds several flags. A failed
        /// action is reported and its flag cleared as well, so it is not retried on every check.
        /// </summary>
        /// <param name="serverName">Name of the server to check services for</param>
        public async Task CheckAndExecuteServiceActionsAsync(string serverName)
        {
            var services = await _repository.GetServicesWithPendingActionsAsync(serverName);

            foreach (var service in services)
            {
                if (service.IsAbortPending)
                {
                    await ExecuteAsync(service, nameof(Common.Structures.Services.IsAbortPending), "Abort", ServiceStates.Stopped,
                        () => _controller.AbortServiceAsync(service));
                }

                if (service.IsStopPending)
                {
                    await ExecuteAsync(service, nameof(Common.Structures.Services.IsStopPending), "Stop", ServiceStates.Stopped,
                        () => _controller.StopServiceAsync(service));
                }

                if (service.IsRestartPending)
                {
                    await ExecuteAsync(service, nameof(Common.Structures.Services.IsRestartPending), "Restart", ServiceStates.Started,
                        async () =>
                        {
                            await _controller.StopServiceAsync(service);
                            await _controller.StartServiceAsync(service);
                        });
                }

                if (service.IsStartPending)
                {
                    await ExecuteAsync(service, nameof(Common.Structures.Services.IsStartPending), "Start", ServiceStates.Started,
                        () => _controller.StartServiceAsync(service));
                }
            }
        }

        private async Task ExecuteAsync(Common.Structures.Services service, string propertyName, string action, ServiceStates newState, Func<Task> execute)
        {
            var serviceName = _controller.GetServiceName(service);
            try
            {
                _progress?.Report(new ProgressMessage(action + " requested for service " + serviceName));
                await execute();
                await _repository.ResetServiceActionPropertyAsync(service.Id, propertyName);
                await _repository.UpdateServiceStateAsync(service.Id, newState);
                _progress?.Report(new ProgressMessage(action + " of service " + serviceName + " done"));
            }
            catch (Exception ex)
            {
                _progress?.Report(new ProgressMessage(action + " of service " + serviceName + " failed: " + ex.Message, ex, false, 0));
                await _repository.ResetServiceActionPropertyAsync(service.Id, propertyName);
            }
        }
    }
}

/*
 * Runs the injected monitor-log worker as a hosted background service and hands it the host's
 * stopping token, so the worker's polling loop runs for the host's lifetime and ends on shutdown.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    public class MonitorLogHostedService : BackgroundService
    {
        private readonly ILogger<MonitorLogHostedService> _logger;
        private readonly IMonitorLogWorker _worker;

        public MonitorLogHostedService(ILogger<MonitorLogHostedService> logger, IMonitorLogWorker worker)
        {
            this._logger = logger;
            this._worker = worker;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await this._worker.DoWork(stoppingToken);
        }
    }
}

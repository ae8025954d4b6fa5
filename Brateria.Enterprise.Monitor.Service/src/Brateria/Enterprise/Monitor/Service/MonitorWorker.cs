/*
 * Runs a Monitor as a hosted background service. ExecuteAsync builds it from a progress callback,
 * the service index and the configuration. It then starts the monitor on a thread-pool task and
 * joins its ThreadWorker. StopAsync asks the monitor to stop. Progress reports reach the logger
 * through ReportProgress.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Monitor.Service;

public sealed class MonitorWorker : BackgroundService
{
    private readonly ILogger<MonitorWorker> _logger;
    private readonly MonitorServiceOptions _options;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Null until ExecuteAsync creates it, so StopAsync uses ?. in case stop comes first.
    /// </summary>
    private Monitor? _monitor;

    public MonitorWorker(
        ILogger<MonitorWorker> logger,
        MonitorServiceOptions options,
        IConfiguration configuration)
    {
        _logger = logger;
        _options = options;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "MonitorWorker starting (ServiceIndex={ServiceIndex})",
            _options.ServiceIndex);

        // Progress<T> captures SynchronizationContext at construction time and marshals
        // callbacks onto it.
        var progress = new Progress<object>(data => ReportProgress(data));
        _monitor = new Monitor(progress, _options.ServiceIndex, _configuration);
        // Execute and Join block, so they run on a pool task rather than holding up host startup.
        await Task.Run(() =>
        {
            _monitor.Execute(null, stoppingToken);
            _monitor.ThreadWorker.Join();
        }, stoppingToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("MonitorWorker stopping");
        // Runs before base.StopAsync cancels the stopping token and waits for ExecuteAsync to
        // finish.
        _monitor?.Stop();
        await base.StopAsync(cancellationToken);
    }

    private void ReportProgress(object data)
    {
        // Error messages log as errors, and other messages and strings log as information. Any
        // other object is ignored.
        if (data is ProgressMessage { Type: ProgressTypes.Error } error)
            _logger.LogError("{Message}", error.Text);
        else if (data is ProgressMessage pm)
            _logger.LogInformation("{Message}", pm.Text);
        else if (data is string s)
            _logger.LogInformation("{Message}", s);
    }
}

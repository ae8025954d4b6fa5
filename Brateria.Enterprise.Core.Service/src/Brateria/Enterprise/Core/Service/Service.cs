/*
 * Runs an Importer on a thread-pool thread under the generic host, passing it the configured
 * service index and the host's stop token, and sends its progress reports to the logger.
 * ExecuteAsync creates the Importer with a Progress<object> callback and the configuration, then
 * awaits Execute. A fault is logged and not rethrown, so the host sees the worker finish normally.
 * StopAsync calls Stop on the importer before the base class cancels the token and waits for
 * ExecuteAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Service;

public sealed class CoreServiceOptions
{
    public int ServiceIndex { get; init; }
}

public sealed class CoreWorker : BackgroundService
{
    private readonly ILogger<CoreWorker> _logger;
    private readonly CoreServiceOptions _options;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Stays null until ExecuteAsync runs, which is why StopAsync uses a null-conditional call.
    /// </summary>
    private Importer? _importer;

    public CoreWorker(
        ILogger<CoreWorker> logger,
        CoreServiceOptions options,
        IConfiguration configuration)
    {
        _logger = logger;
        _options = options;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CoreWorker starting (ServiceIndex={ServiceIndex})", _options.ServiceIndex);

        Progress<object> progress = new(data => ReportProgress(data));
        _importer = new Importer(progress, _configuration);

        // The continuation has no options, so it runs on success, fault or cancellation and
        // swallows all of them; only a fault is logged.
        await Task.Run(() => _importer.Execute(_options.ServiceIndex, stoppingToken, true), stoppingToken)
            .ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.LogError(task.Exception, "CoreWorker faulted");
                }
            }, TaskScheduler.Default);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("CoreWorker stopping");
        _importer?.Stop();
        await base.StopAsync(cancellationToken);
    }

    private void ReportProgress(object? data)
    {
        // ProgressMessage values of type Error go to LogError and all other messages go to
        // LogInformation, plain strings are logged as information, and any other object is
        // ignored.
        if (data is ProgressMessage message)
        {
            if (message.Type == ProgressTypes.Error)
            {
                _logger.LogError("{Message}", message.Text);
            }
            else
            {
                _logger.LogInformation("{Message}", message.Text);
            }
        }
        else if (data is string text)
        {
            _logger.LogInformation("{Message}", text);
        }
    }
}

/*
 * Hosts the blocking ModelsLoopService loop for the generic host and passes its progress messages
 * to the logger, logging errors as errors and everything else as information.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassbuilderBert.Service;

/// <summary>
/// Runs the training loop of ModelsLoopService (section ClassBuilderBertSettings) until the host stops.
/// </summary>
public sealed class ClassBuilderWorker : BackgroundService
{
    private readonly ILogger<ClassBuilderWorker> _logger;
    private readonly IConfiguration _configuration;

    public ClassBuilderWorker(ILogger<ClassBuilderWorker> logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// The token given to Task.Run only cancels a loop that has not started yet, so a clean stop
    /// depends on Loop watching stoppingToken.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() =>
    {
        // This Progress is built on a thread-pool thread with no synchronization context, so each
        // handler call is queued to the pool and log lines can appear out of order.
        Progress<ProgressMessage> progress = new(message =>
        {
            if (message.Type == ProgressTypes.Error)
            {
                _logger.LogError("{Message}", message.Text);
            }
            else
            {
                _logger.LogInformation("{Message}", message.Text);
            }
        });
        using var service = new ModelsLoopService(true, progress, _configuration);
        service.Loop(stoppingToken);
    }, stoppingToken);
}

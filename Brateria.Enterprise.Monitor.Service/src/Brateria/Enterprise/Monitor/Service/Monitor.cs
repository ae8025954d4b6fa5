using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Monitor.ServiceManagement;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Brateria.Enterprise.Monitor.Service;

/// <summary>
/// The monitor of one server: on its own thread it writes the heartbeat of this host's Monitor
/// row (state Running, LastMonitorUpdated, LogFolder) and carries out the service actions the
/// portal requested for the services of this host, once per interval until stopped.
/// </summary>
public sealed class Monitor
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    private readonly IProgress<object> _progress;
    private readonly int _serviceIndex;
    private readonly IConfiguration _configuration;
    private readonly object _wait = new object();
    private CancellationTokenSource? _cts;
    private string _hostName = string.Empty;
    private string _logFolder = string.Empty;

    public Monitor(IProgress<object> progress, int serviceIndex, IConfiguration configuration)
    {
        _progress = progress;
        _serviceIndex = serviceIndex;
        _configuration = configuration;
    }

    public Thread ThreadWorker { get; private set; } = null!;

    /// <summary>
    /// Starts the monitor thread. The first argument is not used.
    /// </summary>
    public void Execute(string[]? args, CancellationToken cancellationToken)
    {
        // The same host name rule as the core service, so both find rows of the same HostName.
        _hostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName();
        _logFolder = _configuration["LogFolder"] is { Length: > 0 } logFolder
            ? logFolder
            : Path.Combine(AppContext.BaseDirectory, "Logs");

        var connectionString = _configuration.GetConnectionString("Brateria")
            ?? throw new InvalidOperationException("ConnectionStrings:Brateria is not configured.");
        var repository = new ServiceActionRepository(connectionString);
        IServiceController controller = OperatingSystem.IsWindows()
            ? new WindowsServiceController()
            : new SystemdServiceController();
        var orchestrator = new ServiceActionOrchestrator(repository, controller, new Progress<ProgressMessage>(AddMessage));

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ThreadWorker = new Thread(() => PollingLoop(repository, orchestrator, _cts.Token)) { IsBackground = true };
        ThreadWorker.Start();
    }

    public void Stop()
    {
        // Wake the sleeping loop so it sees the cancellation at once.
        lock (_wait)
        {
            _cts?.Cancel();
            System.Threading.Monitor.PulseAll(_wait);
        }
    }

    private void PollingLoop(IServiceActionRepository repository, IServiceActionOrchestrator orchestrator, CancellationToken token)
    {
        AddMessage(new ProgressMessage($"Monitor {_serviceIndex} started on host {_hostName}"));
        var rowReported = false;

        while (!token.IsCancellationRequested)
        {
            try
            {
                if (repository.UpdateService(_hostName, _serviceIndex, _logFolder))
                {
                    rowReported = false;
                }
                else if (!rowReported)
                {
                    // Reported once until the row appears; the services of this host are still
                    // handled.
                    AddMessage(new ProgressMessage($"No Monitor service with index {_serviceIndex} is registered for host {_hostName}", 0, ProgressTypes.Warning));
                    rowReported = true;
                }

                orchestrator.CheckAndExecuteServiceActionsAsync(_hostName).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                AddMessage(new ProgressMessage("Monitor error: " + ex.GetBaseException().Message, ex, false, 0));
            }

            lock (_wait)
            {
                if (!token.IsCancellationRequested)
                    System.Threading.Monitor.Wait(_wait, Interval);
            }
        }

        AddMessage(new ProgressMessage($"Monitor {_serviceIndex} stopped"));
    }

    /// <summary>
    /// Passes the message on and appends it to the day's log file in the layout the portal reads:
    /// LogFolder/host/yyyyMM/SvcMonitor_index_host_yyyyMMdd.txt.
    /// </summary>
    private void AddMessage(ProgressMessage message)
    {
        _progress.Report(message);

        try
        {
            var now = DateTime.Now;
            var folder = Path.Combine(_logFolder, _hostName, now.ToString("yyyyMM"));
            Directory.CreateDirectory(folder);
            var line = now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (message.Type == ProgressTypes.Error ? "ERROR\t" : "") + message.Text;
            lock (_wait)
            {
                File.AppendAllText(Path.Combine(folder, $"SvcMonitor_{_serviceIndex}_{_hostName}_{now:yyyyMMdd}.txt"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

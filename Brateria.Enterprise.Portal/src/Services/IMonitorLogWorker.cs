/*
 * Declares a log worker: DoWork takes a stopping token, Logs holds key-value pairs, and
 * OnLogUpdated is a settable callback.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMonitorLogWorker
    {
        Action OnLogUpdated { get; set; }

        List<KeyValuePair<string, string>> Logs { get; }

        Task DoWork(CancellationToken stoppingToken);
    }
}

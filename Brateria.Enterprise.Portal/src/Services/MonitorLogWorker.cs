/*
 * Polls log files in an endless loop and keeps the tail of each one in Logs, notifying a
 * subscriber after every pass. Callers fill Logs with pairs whose key is a file path. Each pass
 * replaces every value with the file's last 60000 bytes of text or a status message, then invokes
 * OnLogUpdated. The loop sleeps 20 ms between passes and stops when the token is cancelled.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;

    public class MonitorLogWorker : IMonitorLogWorker
    {
        public Action OnLogUpdated { get; set; }

        public List<KeyValuePair<string, string>> Logs { get; } = new List<KeyValuePair<string, string>>();

        private readonly ILogger _logger;

        public MonitorLogWorker(ILogger<MonitorLogWorker> logger)
        {
            this._logger = logger;
        }

        public async Task DoWork(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Any failure, such as a file disappearing between the Exists check and the open,
                // is swallowed; entries already replaced keep their new text, OnLogUpdated is
                // skipped, and the next pass retries.
                try
                {
                    // Files are read only while someone is subscribed and at least one path is
                    // registered, so an idle worker does nothing but wait.
                    if (this.OnLogUpdated?.GetInvocationList().Any() == true && this.Logs.Any())
                    {
                        for (int i = 0; i < this.Logs.Count; i++)
                        {
                            var logFile = this.Logs[i].Key;
                            if (string.IsNullOrWhiteSpace(logFile))
                            {
                                this.Logs[i] = new KeyValuePair<string, string>(logFile, "Log file path is not configured for this service");
                            }
                            else if (File.Exists(logFile))
                            {
                                this.Logs[i] = new KeyValuePair<string, string>(logFile, this.ReadAllLinesNonExclusive(logFile));
                            }
                            else
                            {
                                this.Logs[i] = new KeyValuePair<string, string>(logFile, "This service has no active logging");
                            }
                        }

                        this.OnLogUpdated?.Invoke();
                    }
                }
                catch (Exception)
                { }

                // The delay observes the token, so a cancellation during the wait throws out of
                // DoWork instead of waiting for the loop condition.
                await Task.Delay(20, stoppingToken);
            }
        }

        public string ReadAllLinesNonExclusive(string logFilePath)
        {
            var result = new StringBuilder();

            // FileShare.ReadWrite lets the file be opened even while another process still has it
            // open for writing.
            using (var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sr = new StreamReader(fs, leaveOpen: false))
                {
                    // Load only the last part of the file (max. 60000 bytes)
                    sr.BaseStream.Seek(sr.BaseStream.Length - Math.Min(sr.BaseStream.Length, 60000), SeekOrigin.Begin);

                    // Because the seek lands on a byte offset, the first line read can be a
                    // partial line; for a 100000-byte file reading starts at byte 40000.
                    while (sr.ReadLine() is { } line)
                    {
                        result.AppendLine(line);
                    }
                }
            }

            return result.ToString();
        }
    }
}

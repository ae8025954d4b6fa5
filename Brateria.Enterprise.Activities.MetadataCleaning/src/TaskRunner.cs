using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Activities.MetadataCleaning;

/// <summary>
/// Runs one piece of work under a time limit while watching the memory of this process. The work
/// gets a token that is cancelled when either limit is hit; the call then throws TimeoutException
/// or OutOfMemoryException, whether or not the work has observed the token.
/// </summary>
internal static class TaskRunner
{
    public static async Task RunWithMonitoringAsync(Func<CancellationToken, Task> work, TimeSpan timeout,
        long allowedMemoryBytes, int memoryCheckIntervalMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(work);
        using var cts = new CancellationTokenSource();
        var memoryExceeded = false;
        var workTask = Task.Run(() => work(cts.Token), cts.Token);
        var timeoutTask = Task.Delay(timeout, cts.Token);
        var monitorTask = Task.Run(async () =>
        {
            using var process = Process.GetCurrentProcess();
            while (!cts.IsCancellationRequested)
            {
                process.Refresh();
                if (allowedMemoryBytes > 0 && process.WorkingSet64 > allowedMemoryBytes)
                {
                    memoryExceeded = true;
                    return;
                }
                try { await Task.Delay(Math.Max(1, memoryCheckIntervalMilliseconds), cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        });

        var finished = await Task.WhenAny(workTask, timeoutTask, monitorTask).ConfigureAwait(false);
        if (finished == workTask)
        {
            cts.Cancel();
            await workTask.ConfigureAwait(false);
            return;
        }
        cts.Cancel();
        if (finished == monitorTask && memoryExceeded)
            throw new OutOfMemoryException($"The process used more than {allowedMemoryBytes / (1024 * 1024)} MB while the work ran.");
        if (finished == timeoutTask)
            throw new TimeoutException($"The work did not finish within {timeout.TotalSeconds:0.#} seconds.");
        // The monitor ended without exceeding memory: only cancellation ends it, so wait for the work.
        await workTask.ConfigureAwait(false);
    }
}

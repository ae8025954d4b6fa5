/*
 * Lets content searches run one at a time and tracks which run is the latest. BeginRun cancels the
 * previous token source and issues the next run id. A run then calls WaitForTurnAsync, rechecks
 * IsCurrent after each await, and must always call EndRun. EndRun disposes the run's token source
 * and releases the semaphore only if the run acquired it. CancelActiveRun advances the id so the
 * active run stops being current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch
{
    internal sealed class ContentSearchRunCoordinator : IDisposable
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly object _runLock = new();
        private CancellationTokenSource? _activeCancellationTokenSource;
        /// <summary>
        /// A run is current only while its id matches this, its token source is the active one and
        /// that source is not cancelled.
        /// </summary>
        private int _activeRunId;

        public ContentSearchRun BeginRun()
        {
            lock (_runLock)
            {
                _activeCancellationTokenSource?.Cancel();

                var cancellationTokenSource = new CancellationTokenSource();
                _activeCancellationTokenSource = cancellationTokenSource;

                return new ContentSearchRun(++_activeRunId, cancellationTokenSource);
            }
        }

        public void CancelActiveRun()
        {
            lock (_runLock)
            {
                if (_activeCancellationTokenSource == null)
                    return;

                // Advancing the id makes the active run fail IsCurrent even before its
                // cancellation is observed.
                _activeRunId++;
                _activeCancellationTokenSource.Cancel();
            }
        }

        public async Task<bool> WaitForTurnAsync(ContentSearchRun run)
        {
            // If the run is cancelled while waiting, this throws and HasTurn stays false, so
            // EndRun releases nothing.
            await _semaphore.WaitAsync(run.CancellationToken);
            run.HasTurn = true;

            return IsCurrent(run);
        }

        public bool IsCurrent(ContentSearchRun run)
        {
            if (run == null)
                return false;

            lock (_runLock)
            {
                return run.RunId == _activeRunId
                    && ReferenceEquals(_activeCancellationTokenSource, run.CancellationTokenSource)
                    && !run.CancellationTokenSource.IsCancellationRequested;
            }
        }

        public void EndRun(ContentSearchRun run)
        {
            if (run == null)
                return;

            lock (_runLock)
            {
                // Clears the active source only if it belongs to this run, so a newer run's source
                // is kept.
                if (ReferenceEquals(_activeCancellationTokenSource, run.CancellationTokenSource))
                    _activeCancellationTokenSource = null;
            }

            run.CancellationTokenSource.Dispose();

            // Releases the semaphore only if this run acquired it, so a run that never got its
            // turn cannot free another run's slot.
            if (run.HasTurn)
                _semaphore.Release();
        }

        public void Dispose()
        {
            lock (_runLock)
            {
                _activeCancellationTokenSource?.Cancel();
                _activeCancellationTokenSource?.Dispose();
                _activeCancellationTokenSource = null;
            }

            _semaphore.Dispose();
        }
    }

    internal sealed class ContentSearchRun
    {
        internal ContentSearchRun(int runId, CancellationTokenSource cancellationTokenSource)
        {
            RunId = runId;
            CancellationTokenSource = cancellationTokenSource;
        }

        internal int RunId { get; }

        internal CancellationTokenSource CancellationTokenSource { get; }

        internal bool HasTurn { get; set; }

        public CancellationToken CancellationToken => CancellationTokenSource.Token;
    }
}

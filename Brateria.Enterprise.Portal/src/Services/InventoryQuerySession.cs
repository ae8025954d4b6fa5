/*
 * Tracks one cancellable inventory query per Blazor circuit. Begin cancels any earlier query and
 * hands out a fresh token, while Stop or a dropped connection cancels the current one. Dispose
 * cancels it and releases its source, and one lock guards both the source and the disposed flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Brateria.Enterprise.Portal.Services
{
    public sealed class InventoryQuerySession : CircuitHandler, IDisposable
    {
        private readonly object gate = new();
        private CancellationTokenSource? current;
        private bool disposed;

        public CancellationToken Begin(CancellationToken parent)
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // The older query is cancelled before its source is disposed, so only the token
                // from the latest Begin stays live.
                current?.Cancel();
                current?.Dispose();
                // Linked to the caller's token, so cancelling either the caller's token or this
                // session stops the query.
                current = CancellationTokenSource.CreateLinkedTokenSource(parent);
                return current.Token;
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                // After Dispose, Stop does nothing. Otherwise the source is cancelled but kept, so
                // its token stays cancelled until the next Begin replaces it.
                if (!disposed) current?.Cancel();
            }
        }

        public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken ct)
        {
            Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                current?.Cancel();
                current?.Dispose();
                current = null;
            }
        }
    }
}

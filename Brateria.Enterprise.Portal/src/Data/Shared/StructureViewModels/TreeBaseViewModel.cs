/*
 * Abstract base for tree view models: the public Dispose calls the abstract Dispose(true) and then
 * suppresses finalization, and subclasses can track teardown through isDisposed.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Portal.Data.Shared.StructureViewModels
{
    public abstract class TreeBaseViewModel : IDisposable
    {
        protected bool isDisposed = false;

        protected abstract void Dispose(bool isDispose);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

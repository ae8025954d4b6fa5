/*
 * Abstract disposable base: public Dispose calls the derived Dispose(true), then suppresses
 * finalization; subclasses guard repeats with isDisposed.
 */
using System;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels
{
    public abstract class TreeBaseViewModel : IDisposable
    {
        protected bool isDisposed;
        protected abstract void Dispose(bool isDispose);
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Base view model with a settable, overridable name and a dispose path that subclasses extend by
 * overriding Dispose(bool).
 */
using System;

namespace Brateria.Enterprise.Portal.Data
{
    public class BaseViewModel : IDisposable
    {
        private string _name;
        private bool _isDisposed = false;
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes all managed resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here without further effect in this class.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
        }
    }
}

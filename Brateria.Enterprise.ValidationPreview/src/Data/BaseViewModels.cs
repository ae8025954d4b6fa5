/*
 * Holds a view model base whose Dispose body runs only once, guarded by a flag, and a plain record
 * that pairs a key and value with display and description text.
 */
using Microsoft.JSInterop;
using System;

namespace Brateria.Enterprise.ValidationPreview.Data
{    
    public class BaseViewModel : IDisposable
    {
        public virtual string Name { get => _name; set => _name = value; }
        private string _name;

        private bool _isDisposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived classes override this to free their own state, and the flag makes repeat calls
        /// return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
        }
    }

    public class FieldCollInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string DescriptionValue { get; set; }
    }
}

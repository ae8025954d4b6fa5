/*
 * Creates the .NET object reference that lets browser script call back into a JsInteropHelper, and
 * passes it to page script functions. CallLoadEventsHelper must run first, because it creates the
 * helper and the reference that CallInitalizeCanvasHelper reuses.
 */
using Microsoft.JSInterop;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation
{
    /// <summary>
    /// Provides interop functionality between the Validation component and JavaScript.
    /// </summary>
    public class JsInteropValidation : IDisposable
    {
        #region private members

        private readonly IJSRuntime _jsRuntime;

        private DotNetObjectReference<JsInteropHelper>? _objRef;

        private JsInteropHelper? _jsInteropHelper;

        private bool _isDisposed;

        #endregion private members

        public JsInteropValidation(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public async ValueTask<string> CallLoadEventsHelper(ValidationBatchViewModel vm)
        {
            _jsInteropHelper= new JsInteropHelper(vm);
            _objRef = DotNetObjectReference.Create(_jsInteropHelper);
            // Returns the string produced by the LoadEvents script function; the reference passed
            // along lets script call the helper's JSInvokable methods.
            return await _jsRuntime.InvokeAsync<string>("LoadEvents", "test", _objRef);
        }

        public async ValueTask<string> CallInitalizeCanvasHelper(ValidationBatchViewModel vm)
        {
            // Sends the reference stored by CallLoadEventsHelper, which is still null if that
            // method has not yet run.
            return await _jsRuntime.InvokeAsync<string>("initializeCanvas", _objRef);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // The reference is disposed before the helper, so the helper is released only
                // after script can no longer reach it.
                _objRef?.Dispose();
                _jsInteropHelper?.Dispose();
                _jsInteropHelper = null;
            }
            _isDisposed = true;
        }   
    }
}

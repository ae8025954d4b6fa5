/*
 * Wraps the IJSRuntime calls that start the zone viewer in the browser. CallLoadEventsHelper
 * creates a JsInteropHelper for the view model and a DotNetObjectReference to it, then passes that
 * reference to LoadEvents. CallInitalizeCanvasHelper passes the same stored reference to
 * initializeCanvas, so it has to be called after CallLoadEventsHelper. Dispose releases the
 * reference and the helper.
 */
using Microsoft.JSInterop;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class JsInteropZoneSelection : IDisposable
    {
        private readonly IJSRuntime _jsRuntime;
        private DotNetObjectReference<JsInteropHelper>? _objRef;
        private JsInteropHelper? _jsInteropHelper;
        private bool _isDisposed;
        public JsInteropZoneSelection(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        internal DotNetObjectReference<JsInteropHelper>? GetObjRef()
        {
            return _objRef;
        }
        public ValueTask<string> CallLoadEventsHelper(ZoneSelectionBatchViewModel vm)
        {
            _jsInteropHelper = new JsInteropHelper(vm);
            // The reference lets JavaScript call the helper's [JSInvokable] methods; it is kept
            // for initializeCanvas and GetObjRef.
            _objRef = DotNetObjectReference.Create(_jsInteropHelper);
            return _jsRuntime.InvokeAsync<string>(
                   "LoadEvents", "test", _objRef);
        }
        public ValueTask<string> CallInitalizeCanvasHelper(ZoneSelectionBatchViewModel vm)
        {
            return _jsRuntime.InvokeAsync<string>(
                   "initializeCanvas", _objRef);
        }
        public ValueTask EnableDraggableByHeader(string elementId, string headerClass = "windowheader")
        {
            return _jsRuntime.InvokeVoidAsync("makeElementDraggableByHeader", elementId, headerClass);
        }


        #region Dispose
        public void Dispose()
        {
            Log.Debug("Disposing ZoneSelection");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            Log.Debug("Disposing ZoneSelection {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                // The reference is disposed before the helper, so JavaScript can no longer reach a
                // helper whose view model is being cleared.
                _objRef?.Dispose();
                _jsInteropHelper?.Dispose();
                _jsInteropHelper = null;
            }
            _isDisposed = true;
        }
        #endregion
    }
}

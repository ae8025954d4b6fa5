/*
 * Calls the review page's JavaScript through IJSRuntime. CallLoadEventsHelper creates a
 * JsInteropHelper for the batch view model, wraps it in a DotNetObjectReference and passes it to
 * LoadEvents, so script can call the helper's JSInvokable methods. CallInitalizeCanvasHelper
 * passes that same reference to initializeCanvas, so it needs CallLoadEventsHelper to run first.
 */
using Microsoft.JSInterop;

namespace Brateria.Enterprise.Portal.Data.DocReview;

public class JsInteropDocReview : IDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private DotNetObjectReference<JsInteropHelper>? _objRef;
    private JsInteropHelper? _jsInteropHelper;
    private bool _isDisposed;

    public JsInteropDocReview(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public ValueTask<string> CallLoadEventsHelper(DocReviewBatchViewModel vm)
    {
        _jsInteropHelper = new JsInteropHelper(vm);
        _objRef = DotNetObjectReference.Create(_jsInteropHelper);
        return _jsRuntime.InvokeAsync<string>("LoadEvents", "test", _objRef);
    }

    public ValueTask<string> CallInitalizeCanvasHelper(DocReviewBatchViewModel vm)
    {
        return _jsRuntime.InvokeAsync<string>("initializeCanvas", _objRef);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls do nothing.
        if (_isDisposed)
            return;
        if (disposing)
        {
            // Disposing the reference stops script from calling the helper; the helper then drops
            // its view model.
            _objRef?.Dispose();
            _jsInteropHelper?.Dispose();
            _jsInteropHelper = null;
        }
        _isDisposed = true;
    }
}

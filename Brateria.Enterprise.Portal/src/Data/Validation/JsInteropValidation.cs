/*
 * Creates a JsInteropHelper for a batch view model and wraps it in a DotNetObjectReference. That
 * reference is handed to browser script so the script can call back into .NET. Disposal releases
 * both the reference and the helper.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Data.Validation;

public class JsInteropValidation : IDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private DotNetObjectReference<JsInteropHelper> _objRef;
    private JsInteropHelper _jsInteropHelper;
    private bool _isDisposed = false;

    public JsInteropValidation(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// This must run before CallInitalizeCanvasHelper, because that method passes the reference
    /// created here.
    /// </summary>
    public ValueTask<string> CallLoadEventsHelper(ValidationBatchViewModel vm)
    {
        _jsInteropHelper = new JsInteropHelper(vm);
        _objRef = DotNetObjectReference.Create(_jsInteropHelper);
        return _jsRuntime.InvokeAsync<string>("LoadEvents", "test", _objRef);
    }

    public ValueTask<string> CallInitalizeCanvasHelper(ValidationBatchViewModel vm)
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
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // The reference is disposed first, so script calls can no longer reach the helper
            // before its view model is cleared.
            _objRef?.Dispose();
            _jsInteropHelper?.Dispose();
            _jsInteropHelper = null!;
        }

        _isDisposed = true;
    }
}

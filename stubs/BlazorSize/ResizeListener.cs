// Stand-in for BlazorPro.BlazorSize: raises OnResized when the browser window is resized (at most every 100 ms),
// through the module wwwroot/blazorSize.js. Subscribing starts listening; removing the last handler stops it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BlazorPro.BlazorSize
{
    public interface IResizeListener
    {
        event EventHandler<BrowserWindowSize> OnResized;

        Task<BrowserWindowSize> GetBrowserWindowSize();
    }

    public sealed class ResizeListener : IResizeListener, IAsyncDisposable
    {
        private const string ModulePath = "./_content/BlazorPro.BlazorSize/blazorSize.js";
        private readonly IJSRuntime _js;
        private DotNetObjectReference<ResizeListener> _self;
        private IJSObjectReference _module;
        private IJSObjectReference _listener;
        private EventHandler<BrowserWindowSize> _onResized;

        public ResizeListener(IJSRuntime js)
        {
            _js = js;
        }

        public event EventHandler<BrowserWindowSize> OnResized
        {
            add
            {
                var first = _onResized == null;
                _onResized += value;
                if (first)
                {
                    _ = StartAsync();
                }
            }
            remove
            {
                _onResized -= value;
                if (_onResized == null)
                {
                    _ = StopAsync();
                }
            }
        }

        public async Task<BrowserWindowSize> GetBrowserWindowSize() =>
            await (await ModuleAsync()).InvokeAsync<BrowserWindowSize>("getSize");

        [JSInvokable]
        public void RaiseOnResized(BrowserWindowSize size) => _onResized?.Invoke(this, size);

        private async Task<IJSObjectReference> ModuleAsync() =>
            _module ??= await _js.InvokeAsync<IJSObjectReference>("import", ModulePath);

        private async Task StartAsync()
        {
            _self ??= DotNetObjectReference.Create(this);
            _listener = await (await ModuleAsync()).InvokeAsync<IJSObjectReference>("listen", _self);
        }

        private async Task StopAsync()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                await listener.InvokeVoidAsync("dispose");
                await listener.DisposeAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
            if (_module != null)
            {
                await _module.DisposeAsync();
            }
            _self?.Dispose();
        }
    }

    public static class ResizeListenerServiceCollectionExtensions
    {
        /// <summary>
        /// The library also has an overload that takes a configure action for ResizeOptions, such
        /// as the report rate; this stub offers only the registration without options.
        /// </summary>
        public static IServiceCollection AddResizeListener(this IServiceCollection services) =>
            services.AddScoped<IResizeListener, ResizeListener>();
    }
}

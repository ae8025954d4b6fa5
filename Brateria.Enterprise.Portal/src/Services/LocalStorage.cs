/*
 * Wraps the browser's localStorage through JS interop, storing each value as JSON text under a
 * string key and deserializing it back to the type the caller asks for.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using Microsoft.JSInterop;
    using System.Text.Json;

    public class LocalStorage
    {
        protected IJSRuntime JSRuntimeInstance { get; set; }

        public LocalStorage(IJSRuntime jsRuntime)
        {
            this.JSRuntimeInstance = jsRuntime;
        }

        public ValueTask SetItem(string key, object data)
        {
            return this.JSRuntimeInstance.InvokeVoidAsync("localStorage.setItem", key, JsonSerializer.Serialize(data));
        }

        public async Task<T> GetItem<T>(string key)
        {
            var serializedString = await this.JSRuntimeInstance.InvokeAsync<string>("localStorage.getItem", key);
            // localStorage.getItem yields null for a missing key, and an empty string is treated
            // the same way, so both return default(T) instead of reaching the deserializer.
            return !string.IsNullOrEmpty(serializedString) ? JsonSerializer.Deserialize<T>(serializedString) : default(T);
        }

        public ValueTask RemoveItem(string key)
        {
            return this.JSRuntimeInstance.InvokeVoidAsync("localStorage.removeItem", key);
        }
    }
}

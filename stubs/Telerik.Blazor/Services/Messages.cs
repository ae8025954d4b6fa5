// Stand-in for Telerik UI for Blazor: the components' own texts, from the registered ITelerikStringLocalizer
// when it has the key, otherwise English.
using Telerik.Blazor.Services;

namespace Telerik.Blazor.Components
{
    internal static class Messages
    {
        public static string Get(IServiceProvider services, string key, string fallback)
        {
            var localizer = services?.GetService(typeof(ITelerikStringLocalizer)) as ITelerikStringLocalizer;
            var text = localizer?[key];
            return string.IsNullOrEmpty(text) ? fallback : text;
        }
    }
}

/*
 * Supplies Telerik component text by looking up each key in the TelerikMessages resources under
 * TelerikMessages.Culture.
 */
using Brateria.Enterprise.Portal.Resources;
using Telerik.Blazor.Services;

namespace Brateria.Enterprise.Portal.Services
{
    public class SampleResxLocalizer : ITelerikStringLocalizer
    {
        public string this[string name] => GetStringFromResource(name);

        public string GetStringFromResource(string key) => TelerikMessages.ResourceManager.GetString(key, TelerikMessages.Culture);
    }
}

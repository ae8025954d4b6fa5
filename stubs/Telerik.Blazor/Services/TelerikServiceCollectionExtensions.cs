// Stand-in for Telerik UI for Blazor: the service registration Program.cs calls. The stand-in components need
// no services of their own, so it only returns the collection.
namespace Microsoft.Extensions.DependencyInjection
{
    public static class TelerikServiceCollectionExtensions
    {
        public static IServiceCollection AddTelerikBlazor(this IServiceCollection services) => services;
    }
}

using Microsoft.Extensions.DependencyInjection;
using Brateria.Components.Interop;

namespace Brateria.Components.UiProviders;

public static class EvviviaServiceCollectionExtensions
{
    /// <summary>
    /// Registers the UI provider the controls draw with and the six browser interop services, one
    /// per circuit (they hold the circuit's <c>IJSRuntime</c>).
    /// </summary>
    public static IServiceCollection AddEvviviaUi<TProvider>(this IServiceCollection services)
        where TProvider : class, IEvviviaUiProvider
    {
        services.AddSingleton<IEvviviaUiProvider, TProvider>();
        services.AddScoped<EvviviaDialogInterop>();
        services.AddScoped<EvviviaDisclosureInterop>();
        services.AddScoped<EvviviaFilesInterop>();
        services.AddScoped<EvviviaFormsInterop>();
        services.AddScoped<EvviviaMonacoInterop>();
        services.AddScoped<EvviviaPopoverInterop>();
        return services;
    }
}

/*
 * Registers ModalService with scoped lifetime, so each dependency-injection scope gets one shared
 * instance.
 */
using Brateria.Enterprise.Portal.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Brateria.Enterprise.Portal.Extensions;

public static class ServiceCollectionExtensions 
{ 
    public static IServiceCollection AddBlazorModal(this IServiceCollection services)
    {
        return services.AddScoped<ModalService>();
    }
}

/*
 * Registers the secret store, the secret manager and the per-application authentication settings
 * in dependency injection. AddBrateriaSecurity picks the store by operating system and registers
 * SecretConfigurationManager as a singleton that is built on first resolve. Each
 * Add…AuthenticationConfiguration method calls it first and then registers its own singleton
 * settings object; two of these objects are filled from the Authentication section.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Security.CredentialStore;

namespace Brateria.Enterprise.Security.Extensions;

public static class SecureConfigurationExtensions
{
    public static IServiceCollection AddBrateriaSecurity(this IServiceCollection services, IConfiguration configuration, string applicationPrefix)
    {
        // Register the appropriate secret store
        if (OperatingSystem.IsWindows())
        {
            // The store instance is created here at registration, while the manager below is built
            // on first resolve from the captured configuration and prefix.
            services.AddSingleton<ISecretStore>(new WindowsCredentialManagerStore(applicationPrefix));
        }
        else
        {
            // For non-Windows platforms, use a no-op store
            services.AddSingleton<ISecretStore>(new NoOpSecretStore());
        }

        services.AddSingleton<SecretConfigurationManager>(sp =>
        {
            var secretStore = sp.GetRequiredService<ISecretStore>();
            return new SecretConfigurationManager(configuration, secretStore, applicationPrefix);
        });

        return services;
    }

    public static IServiceCollection AddApiAuthenticationConfiguration(this IServiceCollection services, IConfiguration configuration, string applicationPrefix)
    {
        // Calling several of these methods on one collection repeats the registrations, and the
        // container resolves the last singleton added for a service type.
        services.AddBrateriaSecurity(configuration, applicationPrefix);

        services.AddSingleton(sp =>
        {
            var secretManager = sp.GetRequiredService<SecretConfigurationManager>();
            var authSection = configuration.GetSection("Authentication");

            var secureConfig = new SecureAuthenticationConfiguration(secretManager);
            // Bind fills the object first and the nested step then runs on the same section, so
            // anything it sets is applied after the bound values.
            authSection.Bind(secureConfig);
            secureConfig.ApplyNestedAuthenticationConfiguration(authSection);

            return secureConfig;
        });

        return services;
    }

    public static IServiceCollection AddDossierManagerAuthenticationConfiguration(this IServiceCollection services, IConfiguration configuration, string applicationPrefix)
    {
        services.AddBrateriaSecurity(configuration, applicationPrefix);

        // Registered by type, so the container constructs it and the Authentication section is not
        // bound here.
        services.AddSingleton<DossierManagerAuthenticationConfiguration>();

        return services;
    }

    public static IServiceCollection AddPortalAuthenticationConfiguration(this IServiceCollection services, IConfiguration configuration, string applicationPrefix)
    {
        services.AddBrateriaSecurity(configuration, applicationPrefix);

        services.AddSingleton(sp =>
        {
            var portalConfig = new PortalAuthenticationConfiguration(sp.GetRequiredService<SecretConfigurationManager>());
            // Unlike the API variant, only Bind is applied, with no nested step.
            configuration.GetSection("Authentication").Bind(portalConfig);
            return portalConfig;
        });

        return services;
    }
}

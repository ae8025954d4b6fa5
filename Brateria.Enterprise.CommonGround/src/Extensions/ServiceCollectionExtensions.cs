/*
 * Registers typed HTTP clients for the catalogi, zaken and documenten endpoints, an authentication
 * service, a facade client and an options validator in a dependency-injection container. Settings
 * come either from a configuration section or from a delegate. Each typed client's setup lambda
 * reads the bound ZgwConfiguration to set its base address and timeout. Reading that value makes
 * the options factory run the validator, so bad URLs or timeouts throw before any client is built.
 * The validator gathers every problem before returning, so all of them are reported together.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Services;

namespace Brateria.Enterprise.CommonGround.Extensions;

/// <summary>
/// Extension methods for registering ZGW API services with dependency injection
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds ZGW API clients and authentication services to the service collection
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Configuration</param>
    /// <param name="configurationSectionName">Configuration section name (defaults to "ZgwConfiguration")</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddZgwApiClients(
        this IServiceCollection services,
        IConfiguration configuration,
        string configurationSectionName = "ZgwConfiguration")
    {
        // Register configuration
        services.Configure<ZgwConfiguration>(configuration.GetSection(configurationSectionName));
        // Registered as IValidateOptions, so the options factory calls Validate when
        // ZgwConfiguration is first built. A failure surfaces as an OptionsValidationException at
        // that moment, not while this method runs.
        services.AddSingleton<IValidateOptions<ZgwConfiguration>, ZgwConfigurationValidator>();
        
        // Register authentication service
        services.AddScoped<IZgwAuthenticationService, ZgwAuthenticationService>();
        
        // Register API clients with HttpClient
        services.AddHttpClient<ICatalogiApiClient, CatalogiApiClient>((serviceProvider, client) =>
        {
            // IOptions is a singleton, so the value and its validation are produced once. This
            // lambda runs each time the factory builds a CatalogiApiClient and reuses that same
            // value.
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            // Validation has already rejected blank or relative URLs, so this constructor gets an
            // absolute URL. Request paths resolve against it by standard Uri rules: without a
            // trailing slash, the last path segment of the base is replaced.
            client.BaseAddress = new Uri(config.CatalogiApiUrl);
            // After validation TimeoutSeconds is at least 1. For example, 30 gives each request on
            // this client a 30-second limit.
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        // Same setup as the catalogi client but pointed at ZakenApiUrl. Each typed client gets its
        // own base address and shares the one timeout setting.
        services.AddHttpClient<IZakenApiClient, ZakenApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            client.BaseAddress = new Uri(config.ZakenApiUrl);
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        // Same setup again with DocumentenApiUrl as the base address.
        services.AddHttpClient<IDocumentenApiClient, DocumentenApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            client.BaseAddress = new Uri(config.DocumentenApiUrl);
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        // Register facade client
        services.AddScoped<IZgwApiClient, ZgwApiClient>();
        
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
    
    /// <summary>
    /// Adds ZGW API clients and authentication services to the service collection with explicit configuration
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configureOptions">Configuration options delegate</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddZgwApiClients(
        this IServiceCollection services,
        Action<ZgwConfiguration> configureOptions)
    {
        // Register configuration
        services.Configure(configureOptions);
        // The delegate runs when the options are first built, and the validator then checks its
        // result just as for the section-bound overload.
        services.AddSingleton<IValidateOptions<ZgwConfiguration>, ZgwConfigurationValidator>();
        
        // Register authentication service
        services.AddScoped<IZgwAuthenticationService, ZgwAuthenticationService>();
        
        // Register API clients with HttpClient
        services.AddHttpClient<ICatalogiApiClient, CatalogiApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            client.BaseAddress = new Uri(config.CatalogiApiUrl);
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        services.AddHttpClient<IZakenApiClient, ZakenApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            client.BaseAddress = new Uri(config.ZakenApiUrl);
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        services.AddHttpClient<IDocumentenApiClient, DocumentenApiClient>((serviceProvider, client) =>
        {
            var config = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZgwConfiguration>>().Value;
            client.BaseAddress = new Uri(config.DocumentenApiUrl);
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        });
        
        // Register facade client
        services.AddScoped<IZgwApiClient, ZgwApiClient>();
        
        return services;
    }
}

/// <summary>
/// Validator for ZGW configuration options
/// </summary>
internal class ZgwConfigurationValidator : IValidateOptions<ZgwConfiguration>
{
    /// <summary>
    /// Each rule is checked on its own and adds its own message. For example, a blank
    /// CatalogiApiUrl together with TimeoutSeconds of 0 yields two messages in one result.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, ZgwConfiguration options)
    {
        var failures = new List<string>();
        
        // Validate required URLs
        if (string.IsNullOrWhiteSpace(options.CatalogiApiUrl))
        {
            failures.Add("CatalogiApiUrl is required");
        }
        else if (!Uri.TryCreate(options.CatalogiApiUrl, UriKind.Absolute, out _))
        {
            failures.Add("CatalogiApiUrl must be a valid absolute URL");
        }
        
        if (string.IsNullOrWhiteSpace(options.DocumentenApiUrl))
        {
            failures.Add("DocumentenApiUrl is required");
        }
        else if (!Uri.TryCreate(options.DocumentenApiUrl, UriKind.Absolute, out _))
        {
            failures.Add("DocumentenApiUrl must be a valid absolute URL");
        }
        
        if (string.IsNullOrWhiteSpace(options.ZakenApiUrl))
        {
            failures.Add("ZakenApiUrl is required");
        }
        else if (!Uri.TryCreate(options.ZakenApiUrl, UriKind.Absolute, out _))
        {
            failures.Add("ZakenApiUrl must be a valid absolute URL");
        }
        
        // Validate timeout
        if (options.TimeoutSeconds <= 0)
        {
            failures.Add("TimeoutSeconds must be greater than 0");
        }
        
        // Validate retry configuration
        if (options.MaxRetryAttempts < 0)
        {
            failures.Add("MaxRetryAttempts must be greater than or equal to 0");
        }
        
        // Validate authentication configuration
        var authFailures = ValidateAuthenticationConfiguration(options.Authentication);
        failures.AddRange(authFailures);
        
        // Fail carries the whole list of messages; an empty list means success.
        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }
    
    /// <summary>
    /// Each supported type has its own required fields, and all of them are checked. A JWT setup
    /// missing both ClientId and Secret therefore reports two messages.
    /// </summary>
    private static List<string> ValidateAuthenticationConfiguration(ZgwAuthenticationConfiguration auth)
    {
        var failures = new List<string>();
        
        switch (auth.Type)
        {
            case ZgwAuthenticationType.JWT:
                if (string.IsNullOrWhiteSpace(auth.ClientId))
                {
                    failures.Add("Authentication.ClientId is required for JWT authentication");
                }
                if (string.IsNullOrWhiteSpace(auth.Secret))
                {
                    failures.Add("Authentication.Secret is required for JWT authentication");
                }
                break;
            
            case ZgwAuthenticationType.ApiKey:
                if (string.IsNullOrWhiteSpace(auth.ApiKey))
                {
                    failures.Add("Authentication.ApiKey is required for API Key authentication");
                }
                if (string.IsNullOrWhiteSpace(auth.ApiKeyHeaderName))
                {
                    failures.Add("Authentication.ApiKeyHeaderName is required for API Key authentication");
                }
                break;
            
            // Any Type other than JWT or ApiKey lands here and fails. A new enum member needs its
            // own case above before configuration using it can pass.
            default:
                failures.Add($"Unsupported authentication type: {auth.Type}");
                break;
        }
        
        return failures;
    }
}

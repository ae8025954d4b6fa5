/*
 * Checks the startup configuration in a fixed order: the authentication options first, then the
 * Brateria connection string. A configuration that is missing both reports only the authentication
 * section.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security;

namespace Brateria.Enterprise.Portal.StartupValidation;

/// <summary>
/// Stops startup with an InvalidOperationException naming the first required key that is missing.
/// </summary>
public static class PortalAppSettingsValidator
{
    public static void ValidateOrThrow(
        IConfiguration configuration,
        IWebHostEnvironment environment,
        SecretConfigurationManager secretManager,
        AuthenticationOptions.AuthenticationOptions? authConfig)
    {
        if (authConfig == null)
        {
            throw new InvalidOperationException("Authentication section is required.");
        }

        // A blank or whitespace-only connection string fails in the same way as a missing one.
        if (string.IsNullOrWhiteSpace(configuration.GetConnectionString("Brateria")))
        {
            throw new InvalidOperationException("ConnectionStrings:Brateria is required.");
        }
    }
}

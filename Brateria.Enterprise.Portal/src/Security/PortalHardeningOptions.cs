/*
 * Turns configuration into two hardening switches: detailed errors can only be on in development,
 * and security headers follow the PortalHardening setting, then the legacy top-level
 * AddSecurityHeaders setting, and otherwise default to on outside development.
 */
namespace Brateria.Enterprise.Portal.Security;

public sealed class PortalHardeningOptions {
    public const string SectionName = "PortalHardening";
    const string LegacySecurityHeadersSettingName = "AddSecurityHeaders";

    public bool DetailedErrors { get; private init; }
    public bool SecurityHeadersEnabled { get; private init; }

    public static PortalHardeningOptions FromConfiguration(IConfiguration configuration, bool isDevelopment) {
        var detailedErrors = configuration.GetValue<bool?>($"{SectionName}:DetailedErrors");
        var securityHeaders = configuration.GetValue<bool?>($"{SectionName}:SecurityHeaders:Enabled");
        var legacySecurityHeaders = configuration.GetValue<bool?>(LegacySecurityHeadersSettingName);
        // Example: in development with DetailedErrors unset, errors are detailed. Outside
        // development they are never detailed, whatever the setting says.
        return new PortalHardeningOptions {
            DetailedErrors = isDevelopment && detailedErrors.GetValueOrDefault(true),
            SecurityHeadersEnabled = securityHeaders
                ?? legacySecurityHeaders ?? !isDevelopment
        };
    }
}

/*
 * Checks two paths of the secret provider: in JsonFile mode the secrets file is read, an
 * application's own section overrides the shared values, and ApplyBrateriaRuntimeSecrets puts the
 * results into process environment variables; and the portal authentication registration carries
 * the configured type through. The class shares the environment collection with ValidatorTests,
 * which also sets process environment variables, so xunit runs them one at a time.
 */
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Security.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class SecretProviderTests
{
    [Fact]
    public void JsonFileModeExportsTheSecretsWithTheApplicationsOwnOverride()
    {
        var secrets = Path.Combine(TestPdf.NewFolder(), "secrets.json");
        // The shared section gives a value for every key; the Portal application's own section
        // overrides only the third one.
        File.WriteAllText(secrets, """
            { "BrateriaSecrets": { "SettingsEncryptionKey": "settings-key", "LicenseEncryptionKey": "license-key", "FoxitKey": "shared" },
              "Applications": { "Portal": { "BrateriaSecrets": { "FoxitKey": "portal-only" } } } }
            """);
        var builder = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SecretProvider:Mode"] = "JsonFile",
            ["SecretProvider:JsonFile:Path"] = secrets,
            ["BrateriaSecrets:LicenseEncryptionKey"] = "from-appsettings",
        });

        // Added after the in-memory source, so the file wins: the license key comes out as
        // license-key, not from-appsettings.
        builder.AddBrateriaSecretProvider("Portal", "Production");
        builder.Build().ApplyBrateriaRuntimeSecrets("Production");

        Assert.Equal("settings-key", Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY"));
        Assert.Equal("license-key", Environment.GetEnvironmentVariable("BRATERIA_LICENSE_ENCRYPTION_KEY"));
        // The Portal section beats the shared value for the same key.
        Assert.Equal("portal-only", Environment.GetEnvironmentVariable("BRATERIA_FOXIT_KEY"));
    }

    [Fact]
    public void ThePortalAuthenticationConfigurationCarriesTheConfiguredAuthenticationType()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SecretProvider:Mode"] = "Environment",
            ["Authentication:AuthenticationType"] = "OAuth",
        }).Build();

        using var services = new ServiceCollection().AddPortalAuthenticationConfiguration(configuration, "Portal").BuildServiceProvider();

        Assert.Equal("OAuth", services.GetRequiredService<PortalAuthenticationConfiguration>().AuthenticationType);
    }
}

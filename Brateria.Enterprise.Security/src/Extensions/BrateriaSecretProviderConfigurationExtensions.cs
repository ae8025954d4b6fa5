/*
 * Connects one secret source to configuration at startup, and later copies selected secrets into
 * process environment variables. AddBrateriaSecretProvider builds the sources registered so far to
 * read SecretProvider:Mode. It then adds the matching source (Azure Key Vault, an encrypted file,
 * a JSON file, or a snapshot of environment variables) and appends an in-memory
 * SecretProvider:ActiveMode marker. After the final configuration is built,
 * ApplyBrateriaRuntimeSecrets reads that marker, fetches the settings and license keys plus two
 * optional keys, and sets them as process variables. GetRuntimeSecret picks its reader from the
 * marker, so the startup method must run before the runtime one.
 */
using Azure.Extensions.AspNetCore.Configuration.Secrets;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Brateria.Enterprise.Security.Extensions;

public static class BrateriaSecretProviderConfigurationExtensions
{
    /// <summary>
    /// Used whenever SecretProvider:SharedApplicationPrefix is absent, both when adding vault
    /// providers and when reading vault secrets at runtime.
    /// </summary>
    private const string SharedApplicationPrefixDefault = "Brateria.Enterprise.Shared";

    /// <summary>
    /// Forwards the host's EnvironmentName to the string overload.
    /// </summary>
    public static IConfigurationBuilder AddBrateriaSecretProvider(
        this IConfigurationBuilder configurationBuilder,
        string applicationPrefix,
        IHostEnvironment environment)
    {
        return configurationBuilder.AddBrateriaSecretProvider(applicationPrefix, environment.EnvironmentName);
    }

    public static IConfigurationBuilder AddBrateriaSecretProvider(
        this IConfigurationBuilder configurationBuilder,
        string applicationPrefix,
        string environmentName)
    {
        // Build() creates providers only from the sources added so far, so SecretProvider:Mode and
        // the mode's own settings must come from sources registered before this call.
        var bootstrapConfiguration = configurationBuilder.Build();
        var secretProviderMode = bootstrapConfiguration["SecretProvider:Mode"];
        if (string.IsNullOrWhiteSpace(secretProviderMode))
        {
            throw new InvalidOperationException(
                "SecretProvider:Mode must be configured. Allowed modes are 'KeyVault', 'EncryptedFile', 'JsonFile' and 'Environment'.");
        }

        // Modes match ignoring case, e.g. "keyvault" selects this branch, but the marker written
        // below always uses the spelling "KeyVault".
        if (secretProviderMode.Equals("KeyVault", StringComparison.OrdinalIgnoreCase))
        {
            AddKeyVault(configurationBuilder, bootstrapConfiguration, applicationPrefix);
            // Records the application prefix so GetRuntimeSecretFromKeyVault can try the
            // application-specific secret name before the shared one. It is added after the vault
            // providers, so it takes precedence over any earlier source that sets the same key.
            configurationBuilder.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["SecretProvider:KeyVault:ActiveApplicationPrefix"] = applicationPrefix
            });
            return AddActiveModeMarker(configurationBuilder, "KeyVault");
        }

        if (secretProviderMode.Equals("EncryptedFile", StringComparison.OrdinalIgnoreCase))
        {
            AddEncryptedFile(configurationBuilder, bootstrapConfiguration, applicationPrefix);
            return AddActiveModeMarker(configurationBuilder, "EncryptedFile");
        }

        if (secretProviderMode.Equals("JsonFile", StringComparison.OrdinalIgnoreCase))
        {
            AddJsonFile(configurationBuilder, bootstrapConfiguration, applicationPrefix);
            return AddActiveModeMarker(configurationBuilder, "JsonFile");
        }

        if (secretProviderMode.Equals("Environment", StringComparison.OrdinalIgnoreCase))
        {
            AddEnvironmentSecrets(configurationBuilder);
            return AddActiveModeMarker(configurationBuilder, "Environment");
        }

        // Any other non-blank mode fails startup instead of running with no secret source.
        throw new InvalidOperationException(
            $"Unsupported SecretProvider:Mode '{secretProviderMode}'. Allowed modes are 'KeyVault', 'EncryptedFile', 'JsonFile' and 'Environment'.");
    }

    public static IConfiguration ApplyBrateriaRuntimeSecrets(
        this IConfiguration configuration,
        IHostEnvironment environment)
    {
        return configuration.ApplyBrateriaRuntimeSecrets(environment.EnvironmentName);
    }

    /// <summary>
    /// Expects configuration built after AddBrateriaSecretProvider. If ActiveMode is absent it
    /// falls back to Mode, and it throws when both are blank.
    /// </summary>
    public static IConfiguration ApplyBrateriaRuntimeSecrets(
        this IConfiguration configuration,
        string environmentName)
    {
        var activeMode = configuration["SecretProvider:ActiveMode"]
            ?? configuration["SecretProvider:Mode"];

        if (string.IsNullOrWhiteSpace(activeMode))
        {
            throw new InvalidOperationException(
                "SecretProvider is not active. Configure SecretProvider:Mode and call AddBrateriaSecretProvider during startup.");
        }

        // Both required keys are read and checked before any variable is set, so a missing key
        // throws without changing the process environment.
        var encryptionKey = GetRuntimeSecret(configuration, "BrateriaSecrets:SettingsEncryptionKey");
        var licenseEncryptionKey = GetRuntimeSecret(configuration, "BrateriaSecrets:LicenseEncryptionKey");

        if (string.IsNullOrWhiteSpace(encryptionKey))
        {
            throw new InvalidOperationException("BrateriaSecrets:SettingsEncryptionKey is required.");
        }

        if (string.IsNullOrWhiteSpace(licenseEncryptionKey))
        {
            throw new InvalidOperationException("BrateriaSecrets:LicenseEncryptionKey is required.");
        }

        SetProcessEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", encryptionKey);
        SetProcessEnvironmentVariable("BRATERIA_LICENSE_ENCRYPTION_KEY", licenseEncryptionKey);
        // These two keys are optional: SetProcessEnvironmentVariable skips blank or missing
        // values, leaving any existing variable of that name as it was.
        SetProcessEnvironmentVariable("BRATERIA_FOXIT_SN", GetRuntimeSecret(configuration, "BrateriaSecrets:FoxitSn"));
        SetProcessEnvironmentVariable("BRATERIA_FOXIT_KEY", GetRuntimeSecret(configuration, "BrateriaSecrets:FoxitKey"));

        return configuration;
    }

    /// <summary>
    /// Adds vault providers only when KeyVault:VaultUri is set, and a blank URI makes this a silent
    /// no-op. Unlike KeyVault mode, it writes neither the ActiveMode marker nor
    /// ActiveApplicationPrefix.
    /// </summary>
    public static IConfigurationBuilder AddOptionalBrateriaAzureKeyVault(
        this IConfigurationBuilder configurationBuilder,
        string applicationPrefix)
    {
        var bootstrapConfiguration = configurationBuilder.Build();
        var vaultUri = bootstrapConfiguration["KeyVault:VaultUri"];
        if (string.IsNullOrWhiteSpace(vaultUri))
        {
            return configurationBuilder;
        }

        AddAzureKeyVaultProviders(configurationBuilder, bootstrapConfiguration, applicationPrefix, vaultUri);

        return configurationBuilder;
    }

    private static void AddKeyVault(
        IConfigurationBuilder configurationBuilder,
        IConfiguration bootstrapConfiguration,
        string applicationPrefix)
    {
        // Keys are tried from most to least specific, and the first non-blank value wins.
        var vaultUri = GetFirstConfiguredValue(
            bootstrapConfiguration,
            "SecretProvider:KeyVault:VaultUri",
            "SecretProvider:VaultUri",
            "KeyVault:VaultUri");

        if (string.IsNullOrWhiteSpace(vaultUri))
        {
            throw new InvalidOperationException("SecretProvider:KeyVault:VaultUri is required when SecretProvider:Mode=KeyVault.");
        }

        AddAzureKeyVaultProviders(configurationBuilder, bootstrapConfiguration, applicationPrefix, vaultUri);
    }

    private static void AddAzureKeyVaultProviders(
        IConfigurationBuilder configurationBuilder,
        IConfiguration bootstrapConfiguration,
        string applicationPrefix,
        string vaultUriValue)
    {
        // Rejects relative URIs and any scheme other than https, e.g. an "http" URI throws here
        // before any client is created.
        if (!Uri.TryCreate(vaultUriValue, UriKind.Absolute, out var vaultUri)
            || !Uri.UriSchemeHttps.Equals(vaultUri.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Key Vault URI must be an absolute HTTPS URI.");
        }

        var secretClient = new SecretClient(vaultUri, new DefaultAzureCredential());
        // The default applies only when the key is absent.
        var sharedApplicationPrefix = bootstrapConfiguration["SecretProvider:SharedApplicationPrefix"]
            ?? SharedApplicationPrefixDefault;

        // The shared-prefix provider is added first and the application-prefix provider second.
        // Later configuration sources take precedence, so when both yield the same key the
        // application value wins.
        configurationBuilder.AddAzureKeyVault(
            secretClient,
            new BrateriaKeyVaultSecretManager(sharedApplicationPrefix));

        // The case-insensitive comparison avoids registering the same prefix twice, e.g. an
        // applicationPrefix equal to the shared prefix adds only one provider. Both providers use
        // the same SecretClient.
        if (!applicationPrefix.Equals(sharedApplicationPrefix, StringComparison.OrdinalIgnoreCase))
        {
            configurationBuilder.AddAzureKeyVault(
                secretClient,
                new BrateriaKeyVaultSecretManager(applicationPrefix));
        }
    }

    private static void AddEncryptedFile(
        IConfigurationBuilder configurationBuilder,
        IConfiguration bootstrapConfiguration,
        string applicationPrefix)
    {
        // Path and thumbprint each try a nested key first and a flat key second.
        var path = GetFirstConfiguredValue(
            bootstrapConfiguration,
            "SecretProvider:EncryptedFile:Path",
            "SecretProvider:EncryptedFilePath");
        var thumbprint = GetFirstConfiguredValue(
            bootstrapConfiguration,
            "SecretProvider:EncryptedFile:CertificateThumbprint",
            "SecretProvider:CertificateThumbprint");

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("SecretProvider:EncryptedFile:Path is required when SecretProvider:Mode=EncryptedFile.");
        }

        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            throw new InvalidOperationException("SecretProvider:EncryptedFile:CertificateThumbprint is required when SecretProvider:Mode=EncryptedFile.");
        }

        // Store name and location default to "My" and "LocalMachine" when neither of their keys is
        // set, and they are passed to the source as strings.
        configurationBuilder.Add(new BrateriaEncryptedFileConfigurationSource
        {
            Path = path,
            CertificateThumbprint = thumbprint,
            ApplicationPrefix = applicationPrefix,
            CertificateStoreName = GetFirstConfiguredValue(
                bootstrapConfiguration,
                "SecretProvider:EncryptedFile:CertificateStoreName",
                "SecretProvider:CertificateStoreName") ?? "My",
            CertificateStoreLocation = GetFirstConfiguredValue(
                bootstrapConfiguration,
                "SecretProvider:EncryptedFile:CertificateStoreLocation",
                "SecretProvider:CertificateStoreLocation") ?? "LocalMachine"
        });
    }

    private static void AddJsonFile(
        IConfigurationBuilder configurationBuilder,
        IConfiguration bootstrapConfiguration,
        string applicationPrefix)
    {
        // Only one key is read here, with no second key to fall back on as the other modes have.
        var path = bootstrapConfiguration["SecretProvider:JsonFile:Path"];
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("SecretProvider:JsonFile:Path is required when SecretProvider:Mode=JsonFile.");
        }

        configurationBuilder.Add(new BrateriaJsonFileConfigurationSource
        {
            Path = path,
            ApplicationPrefix = applicationPrefix
        });
    }

    /// <summary>
    /// Added last, this in-memory source takes precedence over any earlier source that also sets
    /// SecretProvider:ActiveMode, including the base configuration.
    /// </summary>
    private static IConfigurationBuilder AddActiveModeMarker(IConfigurationBuilder configurationBuilder, string mode)
    {
        configurationBuilder.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SecretProvider:ActiveMode"] = mode
        });

        return configurationBuilder;
    }

    /// <summary>
    /// Takes a one-time snapshot of every environment variable at registration, so variables
    /// changed later are not seen through this source.
    /// </summary>
    private static void AddEnvironmentSecrets(IConfigurationBuilder configurationBuilder)
    {
        // Because keys compare ignoring case, variables that map to the same key ignoring case
        // collapse into one entry: the one enumerated last.
        var environmentSecrets = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var rawKey = entry.Key?.ToString();
            // Variables with a blank name or a null value are skipped and get no Loaded marker.
            if (string.IsNullOrWhiteSpace(rawKey) || entry.Value is null)
            {
                continue;
            }

            // The double-underscore convention becomes the configuration delimiter, e.g.
            // BrateriaSecrets__SettingsEncryptionKey maps to
            // BrateriaSecrets:SettingsEncryptionKey, which is the key GetRuntimeSecret looks up.
            var materializedKey = rawKey.Replace("__", ConfigurationPath.KeyDelimiter);
            environmentSecrets[materializedKey] = entry.Value.ToString();
            // Each loaded variable also gets a SecretProvider:Loaded marker set to "true". In
            // Environment mode, GetRuntimeSecret returns a value only when this marker exists, so
            // the same key set by another source is ignored.
            environmentSecrets["SecretProvider:Loaded:" + SecretProviderKey.Marker(materializedKey)] = "true";
        }

        configurationBuilder.AddInMemoryCollection(environmentSecrets);
    }

    /// <summary>
    /// Whitespace-only values count as unset. Returns null when no key has a value or when no keys
    /// are given.
    /// </summary>
    private static string? GetFirstConfiguredValue(IConfiguration configuration, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = configuration[key];
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static void SetProcessEnvironmentVariable(string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>
    /// Resolves the mode again on each call. For file and Environment modes, a value counts only if
    /// its SecretProvider:Loaded marker equals "true". KeyVault mode queries the vault directly
    /// instead of the built configuration. Any other or missing mode yields null, which
    /// ApplyBrateriaRuntimeSecrets treats as a missing secret.
    /// </summary>
    private static string? GetRuntimeSecret(IConfiguration configuration, string key)
    {
        var activeMode = configuration["SecretProvider:ActiveMode"]
            ?? configuration["SecretProvider:Mode"];

        if (activeMode?.Equals("EncryptedFile", StringComparison.OrdinalIgnoreCase) == true
            || activeMode?.Equals("JsonFile", StringComparison.OrdinalIgnoreCase) == true)
        {
            var isLoaded = configuration[$"SecretProvider:Loaded:{SecretProviderKey.Marker(key)}"] == "true";
            return isLoaded ? configuration[key] : null;
        }

        if (activeMode?.Equals("KeyVault", StringComparison.OrdinalIgnoreCase) == true)
        {
            return GetRuntimeSecretFromKeyVault(configuration, key);
        }

        if (activeMode?.Equals("Environment", StringComparison.OrdinalIgnoreCase) == true)
        {
            var isLoaded = configuration[$"SecretProvider:Loaded:{SecretProviderKey.Marker(key)}"] == "true";
            return isLoaded ? configuration[key] : null;
        }

        return null;
    }

    /// <summary>
    /// Reads the application-prefix secret name, then the shared-prefix one, through a new client
    /// and blocking calls. A 404 on both yields null, and any other failure propagates.
    /// </summary>
    private static string? GetRuntimeSecretFromKeyVault(IConfiguration configuration, string key)
    {
        // The URI lookup and HTTPS check from startup are repeated, because this reads the final
        // configuration rather than the bootstrap one.
        var vaultUri = GetFirstConfiguredValue(
            configuration,
            "SecretProvider:KeyVault:VaultUri",
            "SecretProvider:VaultUri",
            "KeyVault:VaultUri");

        if (string.IsNullOrWhiteSpace(vaultUri))
        {
            throw new InvalidOperationException("SecretProvider:KeyVault:VaultUri is required when SecretProvider:Mode=KeyVault.");
        }

        if (!Uri.TryCreate(vaultUri, UriKind.Absolute, out var uri) || !Uri.UriSchemeHttps.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Key Vault URI must be an absolute HTTPS URI.");
        }

        var sharedApplicationPrefix = configuration["SecretProvider:SharedApplicationPrefix"]
            ?? SharedApplicationPrefixDefault;

        // The shared name is computed up front and is the fallback after the application-specific
        // lookup.
        var secretName = BrateriaKeyVaultSecretManager.GetSecretName(sharedApplicationPrefix, key);
        var applicationPrefix = configuration["SecretProvider:KeyVault:ActiveApplicationPrefix"];
        try
        {
            var client = new SecretClient(uri, new DefaultAzureCredential());
            // The application-specific name is tried only when ActiveApplicationPrefix is set and
            // differs from the shared prefix ignoring case; otherwise only the shared name is
            // read.
            if (!string.IsNullOrWhiteSpace(applicationPrefix)
                && !applicationPrefix.Equals(sharedApplicationPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A 404 on the application-specific name falls through to the shared name below.
                try
                {
                    return client.GetSecret(BrateriaKeyVaultSecretManager.GetSecretName(applicationPrefix, key)).Value.Value;
                }
                catch (Azure.RequestFailedException ex) when (ex.Status == 404)
                {
                }
            }

            var response = client.GetSecret(secretName);
            return response.Value.Value;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }
}

namespace Brateria.Enterprise.Security;

using Azure.Extensions.AspNetCore.Configuration.Secrets;
using Azure.Security.KeyVault.Secrets;

/// <summary>
/// Key Vault secret manager that filters secrets by application-specific prefix.
/// This ensures each microservice only loads its own secrets from a shared vault.
/// </summary>
public sealed class BrateriaKeyVaultSecretManager(string applicationPrefix) : KeyVaultSecretManager
{
    /// <summary>
    /// The prefix is computed once. Dots become dashes, so "a.b" loads secrets whose names start
    /// with "a-b-".
    /// </summary>
    private readonly string _secretNamePrefix = GetSecretPrefix(applicationPrefix);

    /// <summary>
    /// Determines whether a secret should be loaded based on its name prefix.
    /// </summary>
    /// <param name="secret">The secret properties from Key Vault.</param>
    /// <returns>True if the secret name matches this application's prefix; otherwise false.</returns>
    public override bool Load(SecretProperties secret)
    {
        // The match ignores case. The trailing dash stops "orders" from loading "ordersx-Key".
        return secret.Name.StartsWith(this._secretNamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the configuration key for a given secret by stripping the prefix and converting delimiters.
    /// </summary>
    /// <param name="secret">The Key Vault secret.</param>
    /// <returns>The configuration key suitable for IConfiguration binding.</returns>
    public override string GetKey(KeyVaultSecret secret)
    {
        return MapSecretNameToConfigurationKey(this._secretNamePrefix, secret.Name);
    }

    /// <summary>
    /// Generates a properly encoded Key Vault secret name from a configuration key.
    /// Converts ":" to "-" and "_" to "-" for Azure Key Vault compatibility.
    /// </summary>
    /// <param name="applicationPrefix">The application prefix (e.g., "security-enterprise").</param>
    /// <param name="configurationKey">The configuration key (e.g., "AllowedConsumers:0:Secret").</param>
    /// <returns>The encoded secret name (e.g., "security-enterprise-AllowedConsumers-0-Secret").</returns>
    public static string GetSecretName(string applicationPrefix, string configurationKey)
    {
        var secretPrefix = GetSecretPrefix(applicationPrefix);
        // The encoding is lossy: "A_B" and "A:B" both become "A-B", and reading it back yields
        // "A:B".
        var encodedKey = configurationKey.Replace(":", "-").Replace("_", "-");
        return secretPrefix + encodedKey;
    }

    /// <summary>
    /// Returns the Key Vault secret-name prefix (dots converted to dashes, trailing dash appended)
    /// for a given application prefix. Use this when writing code that must compose
    /// fully-qualified secret names (e.g. policy templates) to stay in lock-step with
    /// <see cref="GetSecretName"/> and the prefix matching this class's
    /// <see cref="Load"/> logic.
    /// </summary>
    /// <param name="applicationPrefix">The application prefix (e.g., "security-enterprise").</param>
    /// <returns>The secret name prefix (e.g., "security-enterprise-").</returns>
    public static string GetSecretPrefix(string applicationPrefix)
    {
        return applicationPrefix.Replace(".", "-") + "-";
    }

    /// <summary>
    /// Reverses <see cref="GetSecretName"/> for secrets loaded by this application,
    /// returning the corresponding configuration key.
    /// </summary>
    public static string GetConfigurationKey(string applicationPrefix, string secretName)
    {
        return MapSecretNameToConfigurationKey(GetSecretPrefix(applicationPrefix), secretName);
    }

    private static string MapSecretNameToConfigurationKey(string secretNamePrefix, string secretName)
    {
        if (!secretName.StartsWith(secretNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Names without this prefix are returned unchanged.
            return secretName;
        }

        var encoded = secretName.Substring(secretNamePrefix.Length);
        // Without "--", every dash is a separator: "Db-Password" becomes "Db:Password". If any
        // "--" is present, only double dashes separate: "My-App--Key" becomes "My-App:Key".
        if (!encoded.Contains("--", StringComparison.Ordinal))
        {
            return encoded.Replace("-", ":");
        }

        return encoded.Replace("--", ":");
    }
}

using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security.CredentialStore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Security;

/// <summary>
/// Resolves secrets by the configured SecretProvider:Mode. A blank mode uses a fallback chain:
/// local credential store, then configuration, then Key Vault, then the caller's default.
/// </summary>
public class SecretConfigurationManager {
    private readonly IConfiguration _configuration;
    private readonly ISecretStore _secretStore;
    private readonly SecretClient? _keyVaultClient;
    private readonly string _applicationPrefix;

    public SecretConfigurationManager(IConfiguration configuration, ISecretStore secretStore, string applicationPrefix) {
        _configuration = configuration;
        _secretStore = secretStore;
        _applicationPrefix = applicationPrefix;

        // Initialize Azure Key Vault client if configured
        var provider = _configuration["SecretProvider:Mode"];
        // The vault client is only built when the mode is blank or "KeyVault". Under any other
        // mode it stays null, so the vault methods below throw.
        var useKeyVaultByDefault = string.IsNullOrWhiteSpace(provider) ||
                                   provider.Equals("KeyVault", System.StringComparison.OrdinalIgnoreCase);
        // The ?? operator skips only null, so an empty string in an earlier key stops the chain.
        // That empty value then fails the check below and leaves the client unset.
        var vaultUri = _configuration["SecretProvider:KeyVault:VaultUri"] ??
                       _configuration["SecretProvider:VaultUri"] ??
                       _configuration["KeyVault:VaultUri"];
        if (useKeyVaultByDefault && !string.IsNullOrEmpty(vaultUri)) {
            try {
                // If construction fails here, for example because the URI is malformed, the error
                // is only logged. The client stays null and IsKeyVaultAvailable reports false.
                var credential = new DefaultAzureCredential(false);
                _keyVaultClient = new SecretClient(new System.Uri(vaultUri), credential);
            } catch (System.Exception ex) {
                // Log warning but don't fail - this allows graceful degradation
                System.Console.WriteLine($"Warning: Could not initialize Azure Key Vault client: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Gets a secret from the configured provider
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <param name="defaultValue">Default value if secret is not found</param>
    /// <returns>The secret value</returns>
    public string GetSecret(string key, string? defaultValue = null) {
        // The mode is compared case-insensitively. An unrecognised mode reaches the fallback chain
        // without the local store, because AllowLocalCredentialStore needs a blank mode.
        var provider = _configuration["SecretProvider:Mode"];
        // In KeyVault mode only the vault is read. A missing client, a missing secret or a read
        // error all fall to the default or throw.
        if (provider?.Equals("KeyVault", System.StringComparison.OrdinalIgnoreCase) == true) {
            return GetRequiredOrDefault(key, GetFromKeyVault(key), defaultValue);
        }

        if (provider?.Equals("EncryptedFile", System.StringComparison.OrdinalIgnoreCase) == true ||
            provider?.Equals("JsonFile", System.StringComparison.OrdinalIgnoreCase) == true) {
            // A value counts only if its marker SecretProvider:Loaded:<hex of key> equals exactly
            // "true". The same key coming from any other configuration source is ignored in these
            // modes.
            var loadedValue = _configuration["SecretProvider:Loaded:" + SecretProviderKey.Marker(key)] == "true"
                ? _configuration[key]
                : null;
            return GetRequiredOrDefault(key, loadedValue, defaultValue);
        }

        if (provider?.Equals("Environment", System.StringComparison.OrdinalIgnoreCase) == true) {
            var loadedValue = _configuration["SecretProvider:Loaded:" + SecretProviderKey.Marker(key)] == "true"
                ? _configuration[key]
                : null;
            return GetRequiredOrDefault(key, loadedValue, defaultValue);
        }

        // 1. First try platform secret store for local non-Docker execution.
        if (AllowLocalCredentialStore && _secretStore.IsAvailable) {
            // An empty value from the store is treated as missing and the lookup moves on.
            var secretStoreValue = _secretStore.GetSecret(key);
            if (!string.IsNullOrEmpty(secretStoreValue)) {
                return secretStoreValue;
            }
        }

        // 2. Then try configuration sources (includes appsettings.local.json, environment variables, etc.)
        var configValue = _configuration[key];
        // An empty configuration value cannot override later sources; it is treated as absent.
        if (!string.IsNullOrEmpty(configValue)) {
            return configValue;
        }

        // 3. Finally try Key Vault
        var keyVaultValue = GetFromKeyVault(key);
        if (!string.IsNullOrEmpty(keyVaultValue)) {
            return keyVaultValue;
        }

        // 4. Use default value if provided
        if (defaultValue != null) {
            // A default of "" is returned as is, so callers can pass "" to make a missing secret
            // non-fatal.
            return defaultValue;
        }

        throw new System.InvalidOperationException($"Secret '{key}' not found in any configuration source");
    }

    /// <summary>
    /// Stores a secret in the platform secret store
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <param name="value">The secret value</param>
    /// <param name="comment">Optional comment for the secret</param>
    public void StoreSecretInCredentialManager(string key, string value, string? comment = null) {
        _secretStore.StoreSecret(key, value, comment);
    }

    /// <summary>
    /// Removes a secret from the platform secret store
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <returns>True if the secret was removed, false if it didn't exist</returns>
    public bool RemoveSecretFromCredentialManager(string key) {
        return _secretStore.RemoveSecret(key);
    }

    /// <summary>
    /// Lists all secrets stored with the current context in the platform secret store
    /// </summary>
    /// <returns>List of secret keys</returns>
    public IEnumerable<string> ListCredentialManagerSecrets() {
        return _secretStore.ListSecrets();
    }

    /// <summary>
    /// Stores a secret in Azure Key Vault
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <param name="value">The secret value</param>
    public async Task StoreSecretInKeyVaultAsync(string key, string value) {
        // The vault methods throw when no client exists, rather than returning null or false.
        if (_keyVaultClient == null) {
            throw new System.InvalidOperationException("Azure Key Vault is not configured. Please set KeyVault:VaultUri in configuration.");
        }

        try {
            await _keyVaultClient.SetSecretAsync(GetKeyVaultSecretName(key), value);
        } catch (System.Exception ex) {
            throw new System.InvalidOperationException($"Failed to store secret in Azure Key Vault: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Retrieves a secret from Azure Key Vault
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <returns>The secret value, or null if not found</returns>
    public async Task<string?> GetSecretFromKeyVaultAsync(string key) {
        if (_keyVaultClient == null) {
            throw new System.InvalidOperationException("Azure Key Vault is not configured. Please set KeyVault:VaultUri in configuration.");
        }

        try {
            var secret = await _keyVaultClient.GetSecretAsync(GetKeyVaultSecretName(key));
            // A 404 yields null. Every other failure is wrapped in an InvalidOperationException
            // that keeps the original as the inner exception.
            return secret.Value.Value;
        } catch (Azure.RequestFailedException ex) when (ex.Status == 404) {
            // Secret not found
            return null;
        } catch (System.Exception ex) {
            throw new System.InvalidOperationException($"Failed to read secret from Azure Key Vault: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Removes a secret from Azure Key Vault
    /// </summary>
    /// <param name="key">The secret key name</param>
    /// <returns>True if the secret was removed, false if it didn't exist</returns>
    public async Task<bool> RemoveSecretFromKeyVaultAsync(string key) {
        if (_keyVaultClient == null) {
            throw new System.InvalidOperationException("Azure Key Vault is not configured. Please set KeyVault:VaultUri in configuration.");
        }

        try {
            // Wait for the deletion to complete
            var deleteOperation = await _keyVaultClient.StartDeleteSecretAsync(GetKeyVaultSecretName(key));
            // This returns true only after the delete operation reports completion. A secret that
            // does not exist surfaces as 404 and yields false.
            await deleteOperation.WaitForCompletionAsync();

            return true;
        } catch (Azure.RequestFailedException ex) when (ex.Status == 404) {
            // Secret not found
            return false;
        } catch (System.Exception ex) {
            throw new System.InvalidOperationException($"Failed to delete secret from Azure Key Vault: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Lists all secrets stored in Azure Key Vault with the application prefix
    /// </summary>
    /// <returns>List of secret keys</returns>
    public async Task<IEnumerable<string>> ListKeyVaultSecretsAsync() {
        if (_keyVaultClient == null) {
            throw new System.InvalidOperationException("Azure Key Vault is not configured. Please set KeyVault:VaultUri in configuration.");
        }

        var secrets = new List<string>();
        var prefix = GetKeyVaultPrefix();

        try {
            await foreach (var secretProperties in _keyVaultClient.GetPropertiesOfSecretsAsync()) {
                // Names are matched on the application prefix case-insensitively and then mapped
                // back to configuration keys.
                if (secretProperties.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    secrets.Add(BrateriaKeyVaultSecretManager.GetConfigurationKey(_applicationPrefix, secretProperties.Name));
                }
            }
        } catch (System.Exception ex) {
            throw new System.InvalidOperationException($"Failed to list secrets from Azure Key Vault: {ex.Message}", ex);
        }

        return secrets;
    }

    /// <summary>
    /// Checks if the platform secret store is available
    /// </summary>
    public bool IsCredentialManagerAvailable => _secretStore.IsAvailable;

    /// <summary>
    /// Checks if Azure Key Vault is configured and accessible
    /// </summary>
    public bool IsKeyVaultAvailable => _keyVaultClient != null;

    /// <summary>
    /// The local credential store is only consulted when no mode is configured.
    /// </summary>
    private bool AllowLocalCredentialStore {
        get {
            var provider = _configuration["SecretProvider:Mode"];
            return string.IsNullOrWhiteSpace(provider);
        }
    }

    /// <summary>
    /// This is a synchronous read. Every failure becomes an empty string so the callers fall
    /// through, and non-404 errors are only written to the console.
    /// </summary>
    private string GetFromKeyVault(string key) {
        if (_keyVaultClient == null) {
            return string.Empty;
        }

        try {
            var secret = _keyVaultClient.GetSecret(GetKeyVaultSecretName(key));
            return secret.Value.Value;
        } catch (Azure.RequestFailedException ex) when (ex.Status == 404) {
            return string.Empty;
        } catch (System.Exception ex) {
            System.Console.WriteLine($"Warning: Could not read secret from Azure Key Vault for key '{key}': {ex.Message}");
            return string.Empty;
        }
    }

    private string GetKeyVaultSecretName(string key) {
        return BrateriaKeyVaultSecretManager.GetSecretName(_applicationPrefix, key);
    }

    private string GetKeyVaultPrefix() {
        return BrateriaKeyVaultSecretManager.GetSecretPrefix(_applicationPrefix);
    }

    /// <summary>
    /// An empty value counts as missing. A null default throws, while an empty-string default is
    /// returned.
    /// </summary>
    private static string GetRequiredOrDefault(string key, string? value, string? defaultValue) {
        if (!string.IsNullOrEmpty(value)) {
            return value;
        }

        if (defaultValue != null) {
            return defaultValue;
        }

        throw new System.InvalidOperationException($"Secret '{key}' not found in the configured secret provider");
    }
}

internal static class SecretProviderKey {
    /// <summary>
    /// The marker is the uppercase hex of the key's UTF-8 bytes. For example, "Ab" gives bytes 0x41
    /// 0x62 and the marker "4162".
    /// </summary>
    public static string Marker(string configurationKey) {
        return Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(configurationKey));
    }
}

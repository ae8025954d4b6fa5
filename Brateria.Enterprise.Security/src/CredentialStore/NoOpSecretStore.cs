/*
 * Stands in for the OS credential store where none is available: it reports itself unavailable,
 * reads return an empty string or an empty list, and storing or removing throws
 * PlatformNotSupportedException.
 */
namespace Brateria.Enterprise.Security.CredentialStore;

/// <summary>
/// No-op implementation of ISecretStore for non-Windows platforms
/// </summary>
public sealed class NoOpSecretStore : ISecretStore
{
    public bool IsAvailable => false;

    public string GetSecret(string key)
    {
        // A missing secret comes back as an empty string, not null or an exception.
        return string.Empty;
    }

    public void StoreSecret(string key, string value, string? comment = null)
    {
        throw new PlatformNotSupportedException("Local OS credential storage is not supported on this platform. Use Azure Key Vault or environment variables instead.");
    }

    public bool RemoveSecret(string key)
    {
        throw new PlatformNotSupportedException("Local OS credential storage is not supported on this platform.");
    }

    public IEnumerable<string> ListSecrets()
    {
        return Enumerable.Empty<string>();
    }
}

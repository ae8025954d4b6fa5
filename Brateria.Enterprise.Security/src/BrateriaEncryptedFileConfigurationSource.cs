/*
 * Holds the encrypted-file provider's settings, and Build creates a provider that reads them. The
 * store defaults to LocalMachine\My, and an empty ApplicationPrefix turns application overrides
 * off.
 */
namespace Brateria.Enterprise.Security;

using Microsoft.Extensions.Configuration;

internal sealed class BrateriaEncryptedFileConfigurationSource : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new BrateriaEncryptedFileConfigurationProvider(this);
    }

    public string Path { get; init; } = string.Empty;

    public string CertificateThumbprint { get; init; } = string.Empty;

    public string CertificateStoreName { get; init; } = "My";

    public string CertificateStoreLocation { get; init; } = "LocalMachine";

    public string ApplicationPrefix { get; init; } = string.Empty;
}

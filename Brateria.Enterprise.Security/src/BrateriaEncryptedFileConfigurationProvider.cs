/*
 * Supplies configuration from a file holding CMS enveloped data whose plaintext is JSON. Load
 * reads the file, DecodeCmsPayload turns PEM, base64 or raw content into DER bytes, and DecryptCms
 * opens them with the private-key certificate that FindCertificate picks by thumbprint. The JSON
 * is flattened into Data, values under Applications:<ApplicationPrefix> are laid over the
 * top-level keys, and a marker key is then added for every loaded key.
 */
namespace Brateria.Enterprise.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

internal sealed class BrateriaEncryptedFileConfigurationProvider(BrateriaEncryptedFileConfigurationSource source)
    : ConfigurationProvider
{
    public override void Load()
    {
        // A missing file is an error rather than an empty configuration, so loading fails when the
        // secrets file is absent.
        if (!File.Exists(source.Path))
        {
            throw new InvalidOperationException("Encrypted secrets file '" + source.Path + "' does not exist.");
        }

        var encryptedBytes = File.ReadAllBytes(source.Path);
        var decryptedJson = this.DecryptCms(encryptedBytes);

        // The plaintext is re-encoded and handed to the JSON configuration provider, which
        // flattens nested objects into colon-separated keys such as Db:Password.
        using var memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(decryptedJson));
        var jsonConfiguration = new ConfigurationBuilder()
            .AddJsonStream(memoryStream)
            .Build();

        // Null-valued keys (object and array nodes) are dropped, as is the whole Applications
        // subtree, which only feeds the override step; keys compare case-insensitively.
        this.Data = jsonConfiguration.AsEnumerable()
            .Where(kv => kv.Value is not null && !IsApplicationScopedKey(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase);

        // Must run after Data is built so that application-scoped values replace top-level ones.
        this.ApplyApplicationScopedOverrides(jsonConfiguration);

        // Create marker entries to track which secrets were loaded
        foreach (var key in this.Data.Keys.ToArray())
        {
            // The keys are snapshotted with ToArray because adding to Data while enumerating it
            // would throw; marker keys therefore get no markers of their own.
            this.Data["SecretProvider:Loaded:" + SecretProviderKey.Marker(key)] = "true";
        }
    }

    private void ApplyApplicationScopedOverrides(IConfiguration configuration)
    {
        if (string.IsNullOrWhiteSpace(source.ApplicationPrefix))
        {
            return;
        }

        // Example: ApplicationPrefix Orders turns Applications:Orders:Db:Password into
        // Db:Password, overwriting any top-level db:password regardless of case.
        var applicationSectionPrefix = "Applications:" + source.ApplicationPrefix + ":";

        var appSpecificValues = configuration.AsEnumerable()
            .Where(kv => kv.Value is not null
                && kv.Key.StartsWith(applicationSectionPrefix, StringComparison.OrdinalIgnoreCase));

        foreach (var kv in appSpecificValues)
        {
            var normalizedKey = kv.Key.Substring(applicationSectionPrefix.Length);
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                continue;
            }

            this.Data[normalizedKey] = kv.Value!;
        }
    }

    private static bool IsApplicationScopedKey(string key)
    {
        return key.Equals("Applications", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("Applications:", StringComparison.OrdinalIgnoreCase);
    }

    private string DecryptCms(byte[] encryptedBytes)
    {
        var cmsBytes = DecodeCmsPayload(encryptedBytes);
        // The lookup runs outside the try block, so a missing certificate keeps its own message
        // instead of being reported as a decryption failure.
        var certificate = this.FindCertificate();

        try
        {
            var enveloped = new EnvelopedCms();
            enveloped.Decode(cmsBytes);
            // The collection gives Decrypt the private key for the recipient; a
            // CryptographicException from Decode or Decrypt is rethrown with it as the inner
            // exception.
            enveloped.Decrypt(new X509Certificate2Collection(certificate));

            var decryptedBytes = enveloped.ContentInfo.Content;
            return System.Text.Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Failed to decrypt encrypted secrets file with the configured certificate.",
                ex);
        }
    }

    private X509Certificate2 FindCertificate()
    {
        // Parsing ignores case, so "my" maps to StoreName.My.
        if (!Enum.TryParse<StoreName>(source.CertificateStoreName, true, out var storeName))
        {
            throw new InvalidOperationException(
                "Invalid certificate store name '" + source.CertificateStoreName + "'.");
        }

        if (!Enum.TryParse<StoreLocation>(source.CertificateStoreLocation, true, out var storeLocation))
        {
            throw new InvalidOperationException(
                "Invalid certificate store location '" + source.CertificateStoreLocation + "'.");
        }

        using var store = new X509Store(storeName, storeLocation);
        store.Open(OpenFlags.ReadOnly);

        // Normalize thumbprint - remove spaces and direction marks and convert to uppercase
        var normalizedThumbprint = NormalizeThumbprint(source.CertificateThumbprint);

        // validOnly is false, so expired or untrusted certificates still match; the first match
        // with a private key is used, since decryption needs it.
        X509Certificate2Collection certificates = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            normalizedThumbprint,
            false);

        var certificate = certificates
            .OfType<X509Certificate2>()
            .FirstOrDefault(c => c.HasPrivateKey);

        return certificate is not null
            ? certificate
            : throw new InvalidOperationException(
                $"Certificate '{source.CertificateThumbprint}' with private key was not found in {storeLocation}\\{storeName}.");
    }

    private static byte[] DecodeCmsPayload(byte[] encryptedBytes)
    {
        // The bytes are read as text only to detect armored forms.
        var content = System.Text.Encoding.UTF8.GetString(encryptedBytes).Trim();
        const string beginMarker = "-----BEGIN CMS-----";

        if (content.StartsWith(beginMarker, StringComparison.Ordinal))
        {
            // Dropping every line that starts with five dashes removes the BEGIN and END markers;
            // the remaining lines are trimmed and joined into one base64 string.
            var base64Body = string.Concat(content
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => !line.StartsWith("-----", StringComparison.Ordinal))
                .Select(line => line.Trim()));

            return Convert.FromBase64String(base64Body);
        }

        try
        {
            return Convert.FromBase64String(content);
        }
        catch (FormatException)
        {
            // Content that is not valid base64 is taken to be binary DER and returned unchanged.
            return encryptedBytes;
        }
    }

    private static string NormalizeThumbprint(string thumbprint)
    {
        // Example: "ab cd EF" becomes "ABCDEF".
        return thumbprint
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u200E", string.Empty, StringComparison.Ordinal) // LTR mark
            .Replace("\u200F", string.Empty, StringComparison.Ordinal) // RTL mark
            .ToUpperInvariant();
    }
}

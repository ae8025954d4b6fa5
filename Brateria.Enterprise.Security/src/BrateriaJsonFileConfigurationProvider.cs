/*
 * Loads configuration from a plain JSON file into Data and drops the Applications subtree. It then
 * copies values under Applications:<ApplicationPrefix> over matching top-level keys and adds a
 * marker key for each loaded key, following the same steps as the encrypted-file provider but
 * without decryption.
 */
namespace Brateria.Enterprise.Security;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

/// <summary>
/// Configuration provider that loads secrets from a plain JSON file.
/// </summary>
internal sealed class BrateriaJsonFileConfigurationProvider(BrateriaJsonFileConfigurationSource source)
    : ConfigurationProvider
{
    public override void Load()
    {
        // A missing file is an error, not an empty configuration.
        if (!File.Exists(source.Path))
        {
            throw new InvalidOperationException(
                "JSON secrets file '" + source.Path + "' does not exist or is not accessible.");
        }

        try
        {
            using var fileStream = File.OpenRead(source.Path);
            var jsonConfiguration = new ConfigurationBuilder()
                .AddJsonStream(fileStream)
                .Build();

            // Null-valued nodes are objects and arrays that the JSON provider flattens away. Keys
            // compare case-insensitively, so Applications:Orders:db:password replaces Db:Password.
            this.Data = jsonConfiguration.AsEnumerable()
                .Where(kv => kv.Value is not null && !IsApplicationScopedKey(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(source.ApplicationPrefix))
            {
                var applicationSectionPrefix = "Applications:" + source.ApplicationPrefix + ":";
                var appSpecificValues = jsonConfiguration.AsEnumerable()
                    .Where(kv => kv.Value is not null
                        && kv.Key.StartsWith(applicationSectionPrefix, StringComparison.OrdinalIgnoreCase));

                foreach (var kv in appSpecificValues)
                {
                    var normalizedKey = kv.Key.Substring(applicationSectionPrefix.Length);
                    if (!string.IsNullOrWhiteSpace(normalizedKey))
                    {
                        this.Data[normalizedKey] = kv.Value!;
                    }
                }
            }

            // Create marker entries to track which secrets were loaded
            foreach (var key in this.Data.Keys.ToArray())
            {
                // The keys are snapshotted with ToArray because adding to Data while enumerating
                // it would throw.
                this.Data["SecretProvider:Loaded:" + SecretProviderKey.Marker(key)] = "true";
            }
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            // Both parsing exception types become a single InvalidOperationException that names
            // the file.
            throw new InvalidOperationException(
                "JSON secrets file '" + source.Path + "' contains invalid configuration JSON.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures after the existence check, such as a locked file or missing
            // permission, are reported the same way.
            throw new InvalidOperationException(
                "JSON secrets file '" + source.Path + "' could not be read. Check the path and file permissions.");
        }
    }

    private static bool IsApplicationScopedKey(string key)
    {
        return key.Equals("Applications", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("Applications:", StringComparison.OrdinalIgnoreCase);
    }
}

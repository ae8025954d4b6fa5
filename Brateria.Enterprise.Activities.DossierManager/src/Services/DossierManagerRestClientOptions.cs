/*
 * Builds RestSharp client options for a DossierManager base URL and optionally switches off server
 * certificate checks. The short Create overload reads the switch from a JSON settings file in the
 * application's base directory, going through the file loader, the JSON reader and a
 * case-insensitive property lookup. A missing file, blank text, absent section or key, or a
 * non-boolean value all yield false. When the switch is on, a warning goes to the progress sink
 * and a callback that accepts every certificate is installed.
 */
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Brateria.Enterprise.Common.Structures;
using RestSharp;

namespace Brateria.Enterprise.Activities.DossierManager.Services;

internal static class DossierManagerRestClientOptions
{
    internal const string ConfigurationFileName = "brateria.appsettings.json";
    internal const string AllowInvalidServerCertificatesPath = "DossierManager:AllowInvalidServerCertificates";

    private const string DossierManagerSectionName = "DossierManager";
    private const string AllowInvalidServerCertificatesName = "AllowInvalidServerCertificates";

    /// <summary>
    /// Trailing commas and comments are allowed so hand-edited settings files still parse; other
    /// malformed JSON still throws from Parse.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    internal static RestClientOptions Create(string baseUrl, IProgress<ProgressMessage> progress, int processId)
    {
        return Create(baseUrl, LoadAllowInvalidServerCertificates(), progress, processId);
    }

    internal static RestClientOptions Create(
        string baseUrl,
        bool allowInvalidServerCertificates,
        IProgress<ProgressMessage> progress = null,
        int processId = 0)
    {
        var options = new RestClientOptions(baseUrl);
        // With the flag off, the options keep RestSharp's default certificate validation.
        if (!allowInvalidServerCertificates)
        {
            return options;
        }

        // The warning is sent only when a progress sink is given, but the callback below is
        // installed either way.
        if (progress != null)
        {
            progress.Report(new ProgressMessage(
                $"WARNING: {AllowInvalidServerCertificatesPath}=true disables TLS certificate validation for DossierManager URL '{baseUrl}'.",
                processId,
                ProgressTypes.Normal));
        }

        options.RemoteCertificateValidationCallback = AcceptAnyServerCertificate;
        return options;
    }

    internal static bool LoadAllowInvalidServerCertificates()
    {
        return LoadAllowInvalidServerCertificates(AppContext.BaseDirectory);
    }

    internal static bool LoadAllowInvalidServerCertificates(string basePath)
    {
        string filePath = Path.Combine(basePath, ConfigurationFileName);
        // A missing settings file means false rather than an error.
        if (!File.Exists(filePath))
        {
            return false;
        }

        return ReadAllowInvalidServerCertificates(File.ReadAllText(filePath));
    }

    internal static bool ReadAllowInvalidServerCertificates(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        using JsonDocument document = JsonDocument.Parse(json, JsonOptions);
        // A root that is not a JSON object also yields false here.
        if (!TryGetProperty(document.RootElement, DossierManagerSectionName, out JsonElement dossierManager))
        {
            return false;
        }

        if (!TryGetProperty(dossierManager, AllowInvalidServerCertificatesName, out JsonElement value))
        {
            return false;
        }

        // For example, true or "True" gives true, while "yes", 1 or null gives false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out bool parsed) && parsed,
            _ => false
        };
    }

    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            property = default;
            return false;
        }

        foreach (JsonProperty candidate in element.EnumerateObject())
        {
            // Names match case-insensitively, and with duplicate keys the first match wins.
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                return true;
            }
        }

        property = default;
        return false;
    }

    private static bool AcceptAnyServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // This ignores sslPolicyErrors, so every server certificate is accepted.
        return true;
    }
}

/*
 * Decides whether a return URL is safe to redirect to. Single-slash site paths pass on form alone,
 * absolute http or https URLs pass only when their host is in a list built from the DossierManager
 * settings, and ResolveDossierManagerReturnUrl otherwise falls back to the configured portal URL.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Brateria.Enterprise.Portal.Services
{
    public static class SafeRedirect
    {
        public static bool IsAllowed(string? url, System.Collections.Generic.IEnumerable<string>? allowedHosts)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var trimmed = url.Trim();
            // Any control character, such as an embedded newline or tab, rejects the URL outright.
            if (trimmed.Any(char.IsControl)) return false;
            // Browsers read a leading "//" or "/\" as a host, and "/%2f" or "/%5c" are encoded
            // forms of these.
            if (trimmed.StartsWith('/'))
                return !trimmed.StartsWith("//") && !trimmed.StartsWith(@"/\") &&
                    !trimmed.StartsWith("/%2f", System.StringComparison.OrdinalIgnoreCase) &&
                    !trimmed.StartsWith("/%5c", System.StringComparison.OrdinalIgnoreCase);
            // Only the host is compared, ignoring port and case; other schemes or non-absolute
            // strings fall through to false.
            if (System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var uri) &&
                (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
                return allowedHosts != null && allowedHosts.Any(h => !string.IsNullOrWhiteSpace(h) && string.Equals(h, uri.Host, System.StringComparison.OrdinalIgnoreCase));
            return false;
        }

        public static System.Collections.Generic.IReadOnlyList<string> GetDossierManagerAllowedHosts(IConfiguration configuration)
        {
            var hosts = new System.Collections.Generic.List<string>();
            var portalUrl = configuration.GetValue<string>("DossierManager:PortalUrl");
            if (!string.IsNullOrWhiteSpace(portalUrl) && System.Uri.TryCreate(portalUrl, System.UriKind.Absolute, out var portalUri))
                hosts.Add(portalUri.Host);
            var configured = configuration.GetSection("DossierManager:AllowedReturnUrlHosts").Get<string[]>();
            if (configured != null)
                foreach (var host in configured.Where(h => !string.IsNullOrWhiteSpace(h)))
                    hosts.Add(host.Trim());
            return hosts;
        }

        public static string? ResolveDossierManagerReturnUrl(string? returnUrl, IConfiguration configuration)
        {
            var allowedHosts = GetDossierManagerAllowedHosts(configuration);
            if (IsAllowed(returnUrl, allowedHosts))
                return returnUrl;
            // Used whenever the check fails, including null input; null if the key is unset.
            return configuration.GetValue<string>("DossierManager:PortalUrl");
        }
    }
}

/*
 * Works out the absolute public origin used for federated-authentication URLs and joins relative
 * paths onto it. A configured Authentication:PublicOrigin value always wins and must pass
 * validation, or an exception is thrown. Only when that setting is absent, and the caller allows
 * it, is the origin taken from the current request. TryNormalizePublicOrigin reduces a valid value
 * to scheme, host and a non-default port, which BuildUri then combines with paths.
 */
namespace Brateria.Enterprise.Portal.Services {
    using System;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Configuration;

    public sealed class PortalDataException : Exception {
        public PortalDataException(string message)
            : base(message) {
        }
    }

    internal static class PortalFederationUrls {
        public const string PublicOriginKey = "Authentication:PublicOrigin";

        public static Uri ResolvePublicOrigin(IConfiguration configuration, HttpRequest request, bool allowRequestFallback, bool requireHttps) {
            var configured = configuration[PublicOriginKey];
            if (!string.IsNullOrWhiteSpace(configured)) {
                if (TryNormalizePublicOrigin(configured, PublicOriginKey, requireHttps, out var publicOrigin, out var error)) {
                    return publicOrigin;
                }

                // An invalid configured value fails hard rather than falling back to the request
                // origin.
                throw new InvalidOperationException(error);
            }

            // The fallback needs the flag, a non-null request and a Host value; otherwise the
            // method throws.
            if (allowRequestFallback && request != null && request.Host.HasValue) {
                return ResolveRequestOrigin(request);
            }

            throw new InvalidOperationException("Authentication:PublicOrigin must be configured as an absolute HTTPS origin for federated authentication.");
        }

        public static Uri BuildUri(Uri publicOrigin, string relativePath) {
            if (publicOrigin == null) {
                throw new ArgumentNullException(nameof(publicOrigin));
            }

            // Null, whitespace or a lone "/" returns the origin itself.
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath == "/") {
                return publicOrigin;
            }

            var path = relativePath.Trim();
            if (path.StartsWith("~/", StringComparison.Ordinal)) {
                path = path.Substring(2);
            }

            path = path.TrimStart('/');
            return new Uri(publicOrigin, path);
        }

        public static bool TryNormalizePublicOrigin(string value, string key, bool requireHttps, out Uri publicOrigin, out string error) {
            publicOrigin = null;
            error = null;

            if (string.IsNullOrWhiteSpace(value)) {
                error = $"{key} must be configured as an absolute HTTPS origin for federated authentication.";
                return false;
            }

            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) {
                error = $"{key} must be an absolute URI.";
                return false;
            }

            if (!IsHttpOrHttps(uri)) {
                error = $"{key} must use http or https.";
                return false;
            }

            if (requireHttps && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                error = $"{key} must be an absolute HTTPS URI outside Development.";
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.AbsolutePath.Trim('/'))) {
                error = $"{key} must be an origin only, for example https://portal.example.com.";
                return false;
            }

            var builder = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port);
            publicOrigin = builder.Uri;
            return true;
        }

        public static bool IsHttpOrHttps(Uri uri) {
            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private static Uri ResolveRequestOrigin(HttpRequest request) {
            // Host.ToUriComponent includes any port, and the trailing slash gives the origin a
            // root path for later combination.
            if (!Uri.TryCreate(request.Scheme + "://" + request.Host.ToUriComponent() + "/", UriKind.Absolute, out var uri)) {
                throw new InvalidOperationException("The current request host is not a valid absolute origin.");
            }

            return uri;
        }
    }
}

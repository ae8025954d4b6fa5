using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Brateria.Enterprise.Activities.Soev.Helpers
{
    /// <summary>
    /// Process-wide HttpClient for the last host name and API key, shared by every caller.
    /// </summary>
    public static class SoevClientProvider
    {
        private static readonly object _lock = new object();
        private static HttpClient? _httpClient;
        private static string? _configuredHostName;
        private static string? _configuredApiKey;

        public static HttpClient InitializeClient(string hostName, string apiKey)
        {
            lock (_lock)
            {
                // When host and key match, the existing client is returned, so each run reuses one
                // connection pool.
                if (_httpClient != null
                    && string.Equals(_configuredHostName, hostName, StringComparison.Ordinal)
                    && string.Equals(_configuredApiKey, apiKey, StringComparison.Ordinal))
                {
                    return _httpClient;
                }

                // A change to either value replaces the client without disposing the old one, since
                // a run with the other settings may still be using it; it is released once no run
                // holds it. A bare host name is reached over https.
                _httpClient = new HttpClient
                {
                    BaseAddress = new Uri(hostName.Contains("://") ? hostName : "https://" + hostName)
                };
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                _configuredHostName = hostName;
                _configuredApiKey = apiKey;
                return _httpClient;
            }
        }

        public static HttpClient GetClient()
        {
            if (_httpClient == null)
            {
                throw new InvalidOperationException("Soev client is not initialized. Please call InitializeClient first.");
            }
            return _httpClient;
        }
    }
}

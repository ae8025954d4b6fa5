/*
 * Keeps one process-wide Elasticsearch client, created lazily with double-checked locking.
 * InitializeClient builds it on the first call only, from the host, basic credentials, default
 * index and an optional certificate fingerprint. Later calls return that same client and ignore
 * their arguments. GetClient only reads the client and throws until InitializeClient has run.
 */
using Elastic.Clients.Elasticsearch;
using System;
using Brateria.Enterprise.Activities.ElasticFeeder.Helpers;

namespace Brateria.Enterprise.Activities.ElasticFeeder.Helpers
{
    public static class ElasticsearchClientProvider
    {
        private static readonly object _lock = new();
        private static ElasticsearchClient? _client;

        public static ElasticsearchClient InitializeClient(string hostName, string userName, string password, string defaultIndex, string? certificateFingerprint = null)
        {
            if (_client == null)
            {
                lock (_lock)
                {
                    // This second check inside the lock stops two threads that both saw null from
                    // each building a client.
                    if (_client == null)
                    {
                        var settings = new ElasticsearchClientSettings(new Uri(hostName))
                            .Authentication(new Elastic.Transport.BasicAuthentication(userName, password))
                            .DefaultIndex(defaultIndex);

                        // A null, empty or whitespace fingerprint leaves the settings without one.
                        if (!string.IsNullOrWhiteSpace(certificateFingerprint))
                        {
                            settings = settings.CertificateFingerprint(certificateFingerprint);
                        }

                        _client = new ElasticsearchClient(settings);
                    }
                }
            }

            return _client;
        }

        public static ElasticsearchClient GetClient()
        {
            if (_client == null)
            {
                throw new InvalidOperationException("ElasticsearchClient is not initialized. Please call InitializeClient first.");
            }

            return _client;
        }
    }
}

/*
 * Scores candidate texts against a query by posting them in fixed-size batches to an HTTP rerank
 * service, then puts the per-batch scores back into one array in the input order. Rerank splits
 * the list and calls RerankBatch for each slice. RerankBatch builds the JSON request, sends it
 * synchronously through one HttpClient shared by every instance, and reads either a bare array or
 * a results-wrapped array. A single failed batch makes the whole call return null.
 * RerankProviderFactory builds the provider only for the Http backend with an endpoint set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch
{
    /// <summary>
    /// Cross-encoder reranker reached over HTTP using a <c>POST /rerank</c> contract:
    /// <code>
    /// {
    ///   "model": "BAAI/bge-reranker-v2-m3",
    ///   "query": "...",
    ///   "documents": [ "...", ... ],
    ///   "texts": [ "...", ... ],
    ///   "return_documents": false
    /// }
    /// </code>
    /// response:
    /// <code>
    /// { "results": [ { "index": 0, "score": 7.41 }, ... ] }
    /// </code>
    ///
    /// Candidates are sent in chunks of 32 per request. Chunking keeps payload and latency
    /// bounded for long candidate lists.
    /// </summary>
    public sealed class HttpRerankProvider : IRerankProvider, IDisposable
    {
        /// <summary>
        /// Static, so all instances reuse one connection pool. The 60-second timeout applies to
        /// each batch request, and Dispose leaves the client alone.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _endpoint;
        private readonly string _apiKey;
        private readonly string _model;
        private const int RerankChunkSize = 32;

        public HttpRerankProvider(string endpoint, string apiKey, string model)
        {
            // Trailing slashes are removed so appending /rerank never doubles a slash. A null
            // endpoint becomes empty, which makes IsAvailable false and Rerank return null.
            _endpoint = (endpoint ?? "").TrimEnd('/');
            _apiKey = apiKey ?? "";
            _model = string.IsNullOrWhiteSpace(model) ? "BAAI/bge-reranker-v2-m3" : model;
        }

        public string Name => "rerank:" + _model;

        public bool IsAvailable()
        {
            // Don't do a cheap GET on /rerank: many servers reply 405 to it. Only checks that an endpoint is configured.
            return !string.IsNullOrWhiteSpace(_endpoint);
        }

        public IReadOnlyList<double> Rerank(string query, IReadOnlyList<string> candidates)
        {
            // Null means no scores at all, as distinct from an array of zeros.
            if (string.IsNullOrWhiteSpace(_endpoint) || candidates == null || candidates.Count == 0) return null;
            var align = new double[candidates.Count];
            // Example: 70 candidates give batches starting at 0, 32 and 64 with sizes 32, 32 and
            // 6. Each batch's local index i lands at start + i in the aligned array.
            for (int start = 0; start < candidates.Count; start += RerankChunkSize)
            {
                var batch = candidates.Skip(start).Take(RerankChunkSize).ToList();
                var batchScores = RerankBatch(query, batch);
                // One failed batch discards the scores already gathered, so callers never get a
                // partly filled array.
                if (batchScores == null) return null;
                for (int i = 0; i < batch.Count; i++)
                    align[start + i] = batchScores[i];
            }
            return align;
        }

        private double[] RerankBatch(string query, List<string> candidates)
        {
            try
            {
                // The same candidate list is sent under both documents and texts, so servers
                // expecting either field name accept one request.
                var payload = new
                {
                    model = _model,
                    query,
                    documents = candidates,
                    texts = candidates,
                    return_documents = false,
                };
                var json = JsonSerializer.Serialize(payload);
                using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/rerank");
                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(_apiKey))
                    msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);

                // Blocks the calling thread until the response arrives or the shared timeout
                // fires. A timeout throws, and the catch below turns it into null.
                var resp = Http.SendAsync(msg).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(body);
                JsonElement results;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    results = doc.RootElement;
                else if (doc.RootElement.TryGetProperty("results", out var wrapped) && wrapped.ValueKind == JsonValueKind.Array)
                    results = wrapped;
                else return null;

                // Scores are placed by the server's index, not by result order, so results sorted
                // by score still line up. Candidates the server leaves out keep a score of 0.
                var scores = new double[candidates.Count];
                bool any = false;
                foreach (var item in results.EnumerateArray())
                {
                    if (item.TryGetProperty("index", out var iProp))
                    {
                        var idx = iProp.GetInt32();
                        // Out-of-range indices are skipped rather than failing the batch.
                        if (idx < 0 || idx >= scores.Length) continue;
                        if (item.TryGetProperty("score", out var sProp)) scores[idx] = sProp.GetDouble();
                        else if (item.TryGetProperty("relevance_score", out var r)) scores[idx] = r.GetDouble();
                        else continue;
                        any = true;
                    }
                }
                // Null when no result carried a usable index and score, so an empty or
                // unrecognised reply counts as a failed batch.
                return any ? scores : null;
            }
            catch { return null; }
        }

        public void Dispose() { }
    }

    public static class RerankProviderFactory
    {
        public static IRerankProvider Create(ContentMatchOptions opt)
        {
            switch (opt.RerankBackend)
            {
                case RerankBackendMode.Http:
                    if (string.IsNullOrWhiteSpace(opt.RerankEndpoint)) return null;
                    return new HttpRerankProvider(opt.RerankEndpoint, opt.RerankApiKey, opt.RerankModel);
                default:
                    return null;
            }
        }
    }
}

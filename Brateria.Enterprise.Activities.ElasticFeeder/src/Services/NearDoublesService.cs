/*
 * Exports the single attached document of a process into a family of numbered Elasticsearch
 * indices. Execute checks the settings and joins the words of the first OCR result into one text.
 * It then initializes the shared client. On a worker task it resolves the current write index and
 * indexes the document, routed by dossier id. ResolveCurrentWriteIndexAsync probes numbered
 * indices from 1 upward, creating the first one or the next one when none exists or the newest is
 * full. A failed index, count or create response becomes an InvalidOperationException.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Elastic.Clients.Elasticsearch;
using Elastic.Transport.Products.Elasticsearch;
using Brateria.Enterprise.Activities.ElasticFeeder.Dto;
using Brateria.Enterprise.Activities.ElasticFeeder.Helpers;
using Brateria.Enterprise.Activities.ElasticFeeder.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ElasticFeeder.Services
{
    public class NearDoublesService
    {
        private ElasticsearchClient? _elasticClient;
        /// <summary>
        /// Document count at which the newest numbered index counts as full, so writing moves to
        /// the next number.
        /// </summary>
        private const long DefaultMaxDocsPerPhysicalIndex = 5_000_000;

        protected IProgress<ProgressMessage> _progress;
        protected int _processId;
        protected CancellationToken _ct;
        public NearDoublesService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            try
            {
                // Only ExportSettings carry the connection data; any other profile type yields
                // null and the export is rejected.
                var settings = baseSettings as ExportSettings;

                if (settings == null)
                {
                    throw new Exception("Export settings not set.");
                }
                if (docProcess.Attachments.Count > 1)
                {
                    throw new Exception("Exporting multiple documents is not allowed");
                }
                // The attachment stays selected only while the export runs and is cleared in the
                // finally block.
                var doc = docProcess.Attachments[0];
                docProcess.SelectedDocument = doc;
                // The client is shared process-wide, so only the first call's settings take
                // effect; later exports reuse it.
                _elasticClient = ElasticsearchClientProvider.InitializeClient(settings.HostName,
                    settings.UserName,
                    settings.Password,
                    settings.IndexName,
                    settings.CertificateFingerprint);

                var sb = new StringBuilder();
                // Only the first media item and its first OCR result are read. Each word is
                // followed by a space, so the text ends with one.
                foreach (var p in doc.Media[0].OcrResults[0].Pages)
                {
                    foreach (var w in p.Words)
                        sb.Append(w.Text + " ");
                }


                // Runs the async calls on the thread pool and blocks on Result, keeping Execute
                // synchronous; failures arrive wrapped in an AggregateException.
                return Task.Run(async () =>
                {
                    // The external process id is used when present and must parse as an integer,
                    // e.g. "4711" gives dossier 4711. Otherwise the internal id is used.
                    var dossierId = int.Parse(docProcess.ProcessIdExternal ?? docProcess.ProcessId.ToString());
                    var currentWriteIndex = await ResolveCurrentWriteIndexAsync(settings.IndexName, _ct);

                    // Id and DocumentId both take the external document id. The dossier id is also
                    // the routing key, so the documents of one dossier share a shard.
                    return await IndexDocumentAsync(currentWriteIndex, new ElasticDocumentDto
                    {
                        Id = doc.DocumentIdExternal,
                        DocumentId = doc.DocumentIdExternal,
                        Content = sb.ToString(),
                        DossierId = dossierId
                    }, routingKey: dossierId.ToString());
                }, _ct).Result;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace; the finally block still runs.
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the attachment never stays selected.
                docProcess.SelectedDocument = null;
            }
        }

        /// <summary>
        /// Writes the document to the named index with the given routing and returns true or
        /// throws, never false. It relies on _elasticClient having been set by Execute.
        /// </summary>
        public async Task<bool> IndexDocumentAsync<T>(string indexName, T document, string routingKey) where T : class
        {
            var indexResponse = await _elasticClient.IndexAsync(document, idx => idx.Index(indexName).Routing(routingKey), _ct);

            if (!indexResponse.IsValidResponse)
            {
                throw new InvalidOperationException($"Failed to index document. Error: {indexResponse.DebugInformation}");
            }

            return true;
        }

        /// <summary>
        /// indexFormat is a composite format string whose {0} takes the index number, e.g.
        /// "docs-{0}" gives docs-1, docs-2. The highest existing number is the write target unless
        /// it is full.
        /// </summary>
        private async Task<string> ResolveCurrentWriteIndexAsync(string indexFormat, CancellationToken ct)
        {
            var i = 1;
            string? lastExisting = null;

            while (true)
            {
                // Trace: with docs-1 and docs-2 present, the loop stops at i = 3 with lastExisting
                // docs-2.
                var candidate = string.Format(indexFormat, i);
                var exists = await IndexExistsAsync(candidate, ct);

                if (!exists)
                {
                    break;
                }

                lastExisting = candidate;
                i++;
            }

            // No numbered index exists yet, so number 1 is created and used.
            if (lastExisting == null)
            {
                var firstIndex = string.Format(indexFormat, 1);
                await EnsureIndexExistsAsync(firstIndex, ct);
                return firstIndex;
            }

            // Only the newest index is counted; lower numbers are not chosen again.
            var countResponse = await _elasticClient.CountAsync(c => c.Indices(lastExisting), ct);

            if (!countResponse.IsValidResponse)
            {
                throw new InvalidOperationException($"Failed to count documents in index '{lastExisting}'. Error: {countResponse.DebugInformation}");
            }

            // E.g. docs-2 holding 5,000,000 documents is full, so docs-3, the first missing number
            // still held in i, is created.
            if (countResponse.Count >= DefaultMaxDocsPerPhysicalIndex)
            {
                var nextIndex = string.Format(indexFormat, i);
                await EnsureIndexExistsAsync(nextIndex, ct);
                return nextIndex;
            }

            return lastExisting;
        }

        private async Task<bool> IndexExistsAsync(string indexName, CancellationToken ct)
        {
            var response = await _elasticClient.Indices.ExistsAsync(indexName, ct);
            return response.Exists;
        }

        /// <summary>
        /// Creates the index with default settings when it is missing. The prior existence check
        /// makes a repeat call do nothing.
        /// </summary>
        private async Task EnsureIndexExistsAsync(string indexName, CancellationToken ct)
        {
            if (await IndexExistsAsync(indexName, ct))
            {
                return;
            }

            var createResponse = await _elasticClient.Indices.CreateAsync(indexName, ct);

            if (!createResponse.IsValidResponse)
            {
                throw new InvalidOperationException($"Failed to create index '{indexName}'. Error: {createResponse.DebugInformation}");
            }
        }
    }
}

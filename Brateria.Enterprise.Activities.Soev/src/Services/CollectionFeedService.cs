/*
 * Pushes a case's documents to the SOEV ingest endpoint in one request. Execute checks the
 * settings and attachments, then gets the shared HttpClient from SoevClientProvider. It turns each
 * export document into a push DTO and wraps them in a collection built from the first attachment's
 * dossier and case fields. It then posts the JSON as one multipart form part. The response is
 * reported to progress before its status is checked, and SelectedDocument is cleared however
 * Execute ends.
 */
using Brateria.Enterprise.Activities.Soev.Dto;
using Brateria.Enterprise.Activities.Soev.Helpers;
using Brateria.Enterprise.Activities.Soev.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Soev.Services
{
    public class CollectionFeedService
    {
        /// <summary>
        /// Set on each Execute from the shared provider; this class does not own it and never
        /// disposes it.
        /// </summary>
        private HttpClient _httpClient;
        protected IProgress<ProgressMessage> _progress;
        protected int _processId;
        protected System.Threading.CancellationToken _ct;

        public CollectionFeedService(System.IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
        {
            this._progress = progress;
            this._processId = processId;
            this._ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // A profile of any other type becomes null here and is rejected below with a plain
            // message instead of a cast exception.
            var settings = baseSettings as ExportSettings;
            try
            {
                if (settings == null)
                {
                    throw new Exception("Export settings not set.");
                }

                if (docProcess.Attachments.Count == 0)
                {
                    throw new Exception("No documents available for SOEV export");
                }
                // The first attachment supplies only the collection's dossier and case IDs; the
                // pushed documents come from CurrentExportDocuments.
                var doc = docProcess.Attachments[0];
                this._httpClient = SoevClientProvider.InitializeClient(settings.HostName, settings.ApiKey);

                List<DocumentPushRequestDto> documentPushRequestDtoList = new List<DocumentPushRequestDto>();
                //Create DocumentPushRequestDtos from the WorkflowDocuments in docProcess.CurrentExportDocuments
                foreach (WorkflowDocument document in docProcess.CurrentExportDocuments)
                {
                    DocumentPushRequestDto documentPushRequestDto = this.CreateDocumentPushRequestDto(document);
                    // Documents without a Dm_DocumentId are skipped, so the list can be empty and
                    // the request is still sent.
                    if (documentPushRequestDto != null)
                    {
                        documentPushRequestDtoList.Add(documentPushRequestDto);
                    }

                }

                // Create the IngestDocuments object with the collection and documents
                var sourceId = doc.DynamicFields.FirstOrDefault(p => p.Key.Equals("Dm_DossierId", StringComparison.OrdinalIgnoreCase)).Value;
                // Keys match ignoring case; the case ID becomes the collection name and the
                // dossier ID its source ID.
                var name = doc.DynamicFields.FirstOrDefault(p => p.Key.Equals("Dm_CaseId", StringComparison.OrdinalIgnoreCase)).Value;
                CollectionCreate collectionCreateDto = new CollectionCreate
                {
                    SourceId = sourceId,
                    Name = name,
                    DataType = "parsed_text"
                };

                var ingestObject = new IngestDocuments
                {
                    Collection = collectionCreateDto,
                    Documents = documentPushRequestDtoList
                };

                // Serialize the data structure that should be sent
                var jsonOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                // WhenWritingNull here applies to every property, so a dossier or case lookup that
                // found nothing leaves source_id or name out of the JSON rather than writing null.
                var json = JsonSerializer.Serialize(ingestObject, jsonOptions);

                // Prepare the HTTP request to SOEV
                var requestUri = new Uri("ingest", UriKind.Relative);
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var multipart = new MultipartFormDataContent();
                // The whole payload travels as one form field named data, and this StringContent
                // is labelled text/plain.
                multipart.Add(new StringContent(json, Encoding.UTF8), "data");

                request.Content = multipart;

                // Blocks on the async call because Execute is synchronous; the token from
                // construction cancels both the send and the body read.
                using var response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _ct).GetAwaiter().GetResult();
                var content = response.Content.ReadAsStringAsync(_ct).GetAwaiter().GetResult();

                // Reporting before EnsureSuccessStatusCode puts SOEV's error body in the progress
                // log before the HttpRequestException is thrown.
                _progress.Report(new ProgressMessage($"SOEV ingest response ({(int)response.StatusCode} {response.StatusCode}): {content}", _processId, ProgressTypes.Normal));

                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on success and on every exception, including the early settings and
                // attachment checks.
                docProcess.SelectedDocument = null;
            }
        }

        /// <summary>
        /// Creates a DocumentPushRequestDto from a WorkflowDocument and its primary text media.
        /// </summary>
        public DocumentPushRequestDto CreateDocumentPushRequestDto(WorkflowDocument doc)
        {
            // Only the first media entry is used, so each document needs at least one.
            var media = doc.Media[0];
            //Get the metadata from the WorkflowDocument if available
            var sourceId = doc.DynamicFields.FirstOrDefault(p => p.Key.Equals("Dm_DocumentId", StringComparison.OrdinalIgnoreCase)).Value; 
            
            using var reader = new StreamReader(doc.Media[0].MarkdownFile);
            var text = reader.ReadToEnd();
            if (sourceId == null)
            {
                return null;
            }

            // Title falls back to an empty string; a null Author, Language or date is left out of
            // the JSON by the serializer options.
            var documentPushRequest = new DocumentPushRequestDto
            {
                SourceId = sourceId,
                Author = doc.PropAuthor,
                Filename = doc.OriginalFileName,
                ContentType = "text/plain",
                Title = doc.PropTitle ?? "",
                Language = doc.PropLanguage,
                CreatedAt = doc.PropDateCreated,
                ModifiedAt = doc.PropDateLastSaved,
                Text = text
            };

            return documentPushRequest;
        }

        /// <summary>
        /// Blank input or a JSON null gives an empty dictionary; any other text must be a JSON
        /// object with string values, or deserialization throws.
        /// </summary>
        private static Dictionary<string, string> ParseMetadata(string metadata)
        {
            if (string.IsNullOrWhiteSpace(metadata))
            {
                return new Dictionary<string, string>();
            }

            return JsonSerializer.Deserialize<Dictionary<string, string>>(metadata) ?? new Dictionary<string, string>();
        }

        
    }
}

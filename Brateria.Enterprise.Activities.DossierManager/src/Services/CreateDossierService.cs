/*
 * Makes sure a dossier exists in the DossierManager service for a document process, then uploads
 * each attachment of the process into that dossier. Execute passes each create-dossier setting
 * through the field populator, then checks, defaults and parses the results. It looks the dossier
 * up by case id, and when that gives no id and creation is allowed, it creates the dossier. Each
 * attachment is then posted as a multipart request with its merged extraction metadata, and the
 * returned ids are added to the attachment's dynamic fields. Every HTTP call uses the same loop of
 * up to five attempts, reports its progress and rethrows the last failure.
 */
using Brateria.Dossiers.Contracts.V1.Dossier.Dto;
using Brateria.Dossiers.Contracts.V1.Dossier.Query;
using Brateria.DossierManager.Contracts.V1.Dossier.Command;
using Brateria.DossierManager.Contracts.V1.Dossier.Dto;
using Brateria.DossierManager.Contracts.V1.Document.Dto;
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Brateria.Enterprise.Activities.DossierManager.Services
{
    /// <summary>
    /// Holds only the progress sink, process id and cancellation token given at construction; each
    /// call builds its own REST client and request.
    /// </summary>
    public class CreateDossierService
    {
        /// <summary>
        /// Sent as the only EXTSYS_Groups value when the query or the document request has no
        /// groups, so that field is always present in those requests.
        /// </summary>
        private const string MissingExternalGroupsPlaceholder = "__BRATERIA_NO_EXTERNAL_GROUPS__";

        /// <summary>
        /// Progress sink that receives every status, retry and error message, each tagged with
        /// _processId.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public CreateDossierService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }


        /// <summary>
        /// Create dossier in dossiermanager when it dose not exit.
        /// </summary>
        /// <param name="docProcess"></param>
        /// <param name="baseSettings"></param>
        /// <param name="pop"></param>
        /// <returns>true on succes.</returns>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {

            try
            {
                // Only ExportSettings is accepted; any other SettingsProfile, including null, ends
                // the run here.
                if (baseSettings is not ExportSettings settings)
                {
                    throw new Exception("Exportsettings not set.");
                }

                // Both casts use as, so a profile of another type gives null here rather than an
                // exception; HostName is used as the base URL and PassWord is sent as the
                // X-API-Key header on every request.
                var authenticationData = settings.AuthenticationSettings as AuthenticationSettings;
                var exportTypeSettingsCreateDossier = settings.ExportTypeSettings as ExportTypeSettingsCreateDossier;


                // Each create-dossier setting is passed through pop.ConvertText together with
                // docProcess before it is used.
                var dossierName = pop.ConvertText(exportTypeSettingsCreateDossier.DossierName, docProcess);
                var applicantName = pop.ConvertText(exportTypeSettingsCreateDossier.ApplicantName, docProcess);
                var virtualTenantAsString = pop.ConvertText(exportTypeSettingsCreateDossier.VirtualTenantId, docProcess);
                Guid? virtualTenantId;
                virtualTenantId = default;
                // VirtualTenantId is optional: blank text leaves it null, while text that is not a
                // Guid is rethrown with the offending value in the message.
                try
                {
                    if (!string.IsNullOrWhiteSpace(virtualTenantAsString))
                    {
                        virtualTenantId = new Guid(virtualTenantAsString);
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"VirtualTenantId {virtualTenantAsString} is not a valid Guid");
                }

                var workflowIdmainAsString = pop.ConvertText(exportTypeSettingsCreateDossier.WorkflowIdMain, docProcess);
                Guid workflowIdmain = Guid.Empty;
                // WorkflowIdMain is required: there is no blank check, so an empty or null result
                // also fails in the Guid constructor and is reported here.
                try
                {
                    workflowIdmain = new Guid(workflowIdmainAsString);
                }
                catch (Exception)
                {
                    throw new Exception($"WorkflowIdMain '{workflowIdmainAsString}' is not a valid Guid");
                }

                var workflowIdexportAsString = pop.ConvertText(exportTypeSettingsCreateDossier.WorkflowIdExport, docProcess);
                Guid? workflowIdexport;
                workflowIdexport = default;
                // Same optional handling as VirtualTenantId: blank gives null, non-Guid text
                // throws.
                try
                {
                    if (!string.IsNullOrWhiteSpace(workflowIdexportAsString))
                    {
                        workflowIdexport = new Guid(workflowIdexportAsString);
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"WorkflowIdExport '{workflowIdexportAsString}' is not a valid Guid");
                }


                var deadlineAsString = pop.ConvertText(exportTypeSettingsCreateDossier.Deadline, docProcess);

                // Default deadline is 28 days after today's local date, kept whenever the
                // converted Deadline text is blank.
                DateOnly deadline = DateOnly.FromDateTime(DateTime.Now.AddDays(28));
                try
                {
                    if (!string.IsNullOrWhiteSpace(deadlineAsString))
                    {
                        // Only exactly eight digits in year, month, day order parse; a value with
                        // separators or an impossible day throws and is reported as a format
                        // error.
                        deadline = DateOnly.ParseExact(deadlineAsString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);
                    }

                }
                catch (Exception)
                {
                    throw new Exception($"Deadline '{deadlineAsString}' is not a valid yyyyMMdd date format");
                }

                var creationUsername = pop.ConvertText(exportTypeSettingsCreateDossier.CreationUsername, docProcess);
                // A converted value takes precedence; otherwise CreationInfo supplies the user,
                // and if both are blank the run fails before any request is sent.
                if (string.IsNullOrWhiteSpace(creationUsername))
                {
                    if (string.IsNullOrWhiteSpace(docProcess.CreationInfo?.CreationUsername))
                    {
                        throw new Exception($"No creation user was specified and default CreationUsername was not set");
                    }
                    creationUsername = docProcess.CreationInfo.CreationUsername;
                }

                var creationUserIdpTenantId = pop.ConvertText(exportTypeSettingsCreateDossier.CreationUserIdpTenantId, docProcess);
                // Same fallback for the identity-provider tenant; the final string must also be a
                // Guid, because each Generate method below parses it with new Guid and throws on
                // any other text.
                if (string.IsNullOrWhiteSpace(creationUserIdpTenantId))
                {
                    if (string.IsNullOrWhiteSpace(docProcess.CreationInfo?.CreationIdpTenantId))
                    {
                        throw new Exception($"No creation Idp tenant ID was specified and default CreationIdpTenantId was not set");
                    }
                    creationUserIdpTenantId = docProcess.CreationInfo.CreationIdpTenantId;
                }

                // May be null; every request builder replaces a null list with an empty one.
                var creationUserGroups = docProcess.CreationInfo?.CreationUserGroups;


                // Both the lookup and the create send dossierName as CaseId, so the two calls must
                // keep using the same value.
                var getDossierQuery = GenerateQueryDossierRequestDto(
                    dossierName,
                    creationUserGroups,
                    creationUserIdpTenantId,
                    creationUsername,
                    virtualTenantId
                );

                int dossierId = SendQueryDossierRequest(
                    authenticationData.HostName,
                    authenticationData.PassWord,
                    getDossierQuery);


                // The lookup returns -1 when the service answered without a dossier; any id of
                // zero or below is treated as missing.
                if (dossierId <= 0)
                {
                    // With IsAllowCreateDossier off, a missing dossier is an error rather than a
                    // skipped export.
                    if (!exportTypeSettingsCreateDossier.IsAllowCreateDossier)
                    {
                        throw new Exception("Dossier does not exist and creation is not allowed");
                    }

                    var requestDto = GenerateCreateDossierRequestDto(
                        dossierName,
                        applicantName,
                        creationUserGroups,
                        creationUserIdpTenantId,
                        creationUsername,
                        virtualTenantId,
                        workflowIdmain,
                        workflowIdexport,
                        deadline
                    );

                    dossierId = SendCreateDossierRequest(
                        authenticationData.HostName,
                        authenticationData.PassWord,
                        requestDto
                    );
                }
                // Attachments are uploaded one by one; a failed upload throws out of the loop, so
                // attachments already sent keep their uploads and added fields, and later ones are
                // not sent.
                foreach (var doc in docProcess.Attachments)
                {
                    var docMetadataDictionaryString = GetDocumentMetadataDictionaryString(docProcess, doc);

                    var createDocumentRequestDto = GenerateCreateDocumentRequestDto(
                        docProcess,
                        doc,
                        dossierId,
                        creationUserGroups,
                        creationUserIdpTenantId,
                        creationUsername,
                        virtualTenantId,
                        docMetadataDictionaryString
                    );

                    // Only the first media file of the attachment is uploaded, named after the
                    // attachment's user file name.
                    Guid documentId = SendCreateDocumentRequest(
                        authenticationData.HostName,
                        authenticationData.PassWord,
                        createDocumentRequestDto,
                        doc.Media[0].FileName,
                        doc.UserFileName
                        );
                    // Adds the dossier id, the case id (the dossier name) and the new document id
                    // to the attachment's dynamic fields.
                    doc.DynamicFields.Add(new KeyValuePair<string, string>("Dm_DossierId", dossierId.ToString()));
                    doc.DynamicFields.Add(new KeyValuePair<string, string>("DM_CaseId", dossierName));
                    doc.DynamicFields.Add(new KeyValuePair<string, string>("DM_DocumentId", documentId.ToString()));

                }
            }
            catch (Exception) //NOSONAR
            {
                throw;
            }
            // Reached only when every step succeeded; each failure leaves by exception, so false
            // is never returned.
            return true;
        }


        /// <summary>
        /// Merges process-level results with this document's results into one JSON object of field
        /// name to value. A name that appears twice, within one set or across both, keeps the last
        /// value.
        /// </summary>
        private string GetDocumentMetadataDictionaryString(IDocumentProcess docProcess, WorkflowDocument doc)
        {
            var results = new Dictionary<string, string>();
            if (docProcess.ExtractionResults?.Results != null)
            {
                foreach (var result in docProcess.ExtractionResults.Results)
                {
                    results[result.ExtractionField.Name] = result.Value;
                }
            }


            // Process results are written first so document results overwrite them: process
            // {Amount: 10, Ref: A} with document {Ref: B} gives {"Amount":"10","Ref":"B"}.
            if (doc.ExtractionResults?.Results != null)
            {
                foreach (var result in doc.ExtractionResults.Results)
                {
                    results[result.ExtractionField.Name] = result.Value;
                }
            }
            // With no results at all, null is returned and passed on as the MetadataFields form
            // value.
            if (!results.Any())
            {
                return null;
            }

            return JsonSerializer.Serialize(results);
        }
        /// <summary>
        /// Send a CreateDossierRequest to the DossierManager version 1 API. .
        /// </summary>
        /// <param name="baseUrl">the base url of dossiermanager</param>
        /// <param name="apiKey">The API key for authentication.</param>
        /// <param name="requestDto">The request dto</param>
        /// <returns>DossierId</returns>
        private int SendCreateDossierRequest(string baseUrl, string apiKey, ExternalSystemCreateDossierRequestDto requestDto)
        {
            try
            {
                var url = $"{baseUrl}/api/dossiermanager/v1/dossier/external";
                // DossierManagerRestClientOptions.Create builds the options for this endpoint URL
                // from the progress sink and process id; the request itself targets "/" under that
                // URL.
                var options = DossierManagerRestClientOptions.Create(url, _progress, _processId);

                var client = new RestClient(options);
                
                var request = new RestRequest("/", Method.Post );

                request.AddHeader("X-API-Key", apiKey);
                var createDossierCommand = new ExternalSystemCreateDossierCommand
                {
                    Dossier = requestDto
                };

                // The DTO is wrapped in a command and sent as a JSON body, unlike the document
                // upload, which sends form fields.
                request.AddJsonBody(createDossierCommand);
                const int maxRetries = 5;
                const int retryDelay = 2000; // ms
                RestResponse<ExternalSystemCreateDossierResponseDto> response = null;
                // Each failed attempt is reported as a warning and blocks the thread for 2000 ms,
                // so five failures take at least ten seconds before the exception below.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    response = client.Execute<ExternalSystemCreateDossierResponseDto>(request);
                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage("SendCreateDossierRequest request to dossierManager sent successfully", _processId, ProgressTypes.Normal));
                        // The returned DossierId is cast to int; this is the id the attachments
                        // are filed under.
                        return (int)response.Data.DossierId;
                    }
                    else if (attempt <= maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {retryDelay}ms...", _processId, ProgressTypes.Warning));
                        Thread.Sleep(retryDelay);
                    }
                }

                // Built from the last attempt's status code, error text, exception message and raw
                // body.
                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");

            }
            catch (Exception e)
            {
                // The failure is reported, then the original exception is rethrown unchanged to
                // Execute.
                _progress.Report(new ProgressMessage("Error sending CreateDossier request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Send a DossierGetByCaseIdQuery to the DossierManager version 1 API. .
        /// </summary>
        /// <param name="baseUrl">the base url of dossiermanager</param>
        /// <param name="apiKey">The API key for authentication.</param>
        /// <param name="query">The query</param>
        /// <returns>DossierId, or -1 when no dossier was found.</returns>
        private int SendQueryDossierRequest(string baseUrl, string apiKey, GetDossierByCaseIdQuery query)
        {
            try
            {
                var url = $"{baseUrl}/api/dossiers/v1/dossier/GetByCaseId";
                var options = DossierManagerRestClientOptions.Create(url, _progress, _processId);

                var client = new RestClient(options);
 
                var request = new RestRequest("/", Method.Get);

                request.AddHeader("X-API-Key", apiKey);

                // The query is sent as GET parameters; EXTSYS_Groups is repeated once per group,
                // and an empty or null list becomes the single placeholder value.
                request.AddParameter("CaseId", query.CaseId);
                foreach (var group in GetExternalGroups(query.EXTSYS_Groups))
                {
                    request.AddParameter("EXTSYS_Groups", group);
                }
                request.AddParameter("EXTSYS_IdPTenantId", query.EXTSYS_IdPTenantId);
                request.AddParameter("EXTSYS_Username", query.EXTSYS_Username);
                request.AddParameter("EXTSYS_VirtualTenantId", query.EXTSYS_VirtualTenantId?.ToString());

                const int maxRetries = 5;
                const int retryDelay = 2000; // ms
                RestResponse<GetDossierResponseDto> response = null;   
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    response = client.Execute<GetDossierResponseDto>(request);

                    // A successful response without body data means no dossier matched and gives
                    // -1 at once; only unsuccessful responses are retried.
                    if (response.IsSuccessful)
                    {
                        if(response.Data != null)
                        {
                            _progress.Report(new ProgressMessage($"Dossier found with id with Id: {response.Data.Id.Value}", _processId, ProgressTypes.Normal));
                            return (int)response.Data.Id.Value;
                        }
                       
                        return -1;
                    }
                    else if (attempt <= maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {retryDelay}ms...", _processId, ProgressTypes.Warning));
                        Thread.Sleep(retryDelay);
                    }
                }

                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");

            }
            catch (Exception e)
            {
                _progress.Report(new ProgressMessage("Error sending DossierGetByCaseId request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Builds the create body; the dossier name fills both DossierName and CaseId, and the
        /// tenant id string is parsed with new Guid, which throws on any non-Guid text.
        /// </summary>
        private ExternalSystemCreateDossierRequestDto GenerateCreateDossierRequestDto(string dossierName, string applicationName, List<string> groups,
        string idpTenantId, string userName, Guid? virtualTenantId, Guid workflowId, Guid? exportWorkflowId, DateOnly deadline)
        {
            var requestDto = new ExternalSystemCreateDossierRequestDto
            {
                ApplicantName = applicationName,
                Deadline = deadline,
                DossierName = dossierName,
                CaseId = dossierName,
                EXTSYS_Groups = groups ?? new List<string>(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId,
                WorkflowId = workflowId,
                ExportWorkflowId = exportWorkflowId
            };
            _progress.Report(new ProgressMessage("ExternalSystemCreateDossierRequestDto: " + requestDto.DossierName + " - " + requestDto.ApplicantName, _processId, ProgressTypes.Normal));
            return requestDto;
        }


        /// <summary>
        /// Builds the lookup query from the same user, tenant and group values used for the create,
        /// with the dossier name as CaseId.
        /// </summary>
        private GetDossierByCaseIdQuery GenerateQueryDossierRequestDto(string dossierName, List<string> groups,
            string idpTenantId, string userName, Guid? virtualTenantId)
        {
            var queryDto = new GetDossierByCaseIdQuery
            {
                EXTSYS_Groups = groups ?? new List<string>(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId,
                CaseId = dossierName
            };
            _progress.Report(new ProgressMessage("GetDossierByCaseIdQuery: " + queryDto.CaseId + " - " + queryDto.EXTSYS_Username, _processId, ProgressTypes.Normal));
            return queryDto;
        }

        /// <summary>
        /// Send a CreateDocumentRequest to the DossierManager version 1 API. .
        /// </summary>
        /// <param name="baseUrl">the base url of dossiermanager</param>
        /// <param name="apiKey">The API key for authentication.</param>
        /// <param name="requestDto">The request dto</param>
        /// <returns>DocumentId</returns>
        
        private Guid SendCreateDocumentRequest(string baseUrl, string apiKey, ExternalSystemCreateDocumentRequestDto requestDto, string file, string userFileName)
        {
            try
            {
                var url = $"{baseUrl}/api/dossiermanager/v1/document/external";
                var options = DossierManagerRestClientOptions.Create(url, _progress, _processId);

                var client = new RestClient(options);
                
                // Timeout of 1800000 ms, that is 30 minutes, for the upload.
                var request = new RestRequest("/", Method.Post) //NOSONAR
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000)
                };

                request.AddHeader("X-API-Key", apiKey);

                // Manually add all properties from requestDto as separate parameters
                request.AddParameter("Document.DossierId", requestDto.DossierId);
                request.AddParameter("Document.SubsetId", requestDto.SubsetId?.ToString());
                // Same repeated-parameter scheme as the lookup, with the placeholder standing in
                // for an empty list.
                foreach (var group in GetExternalGroups(requestDto.EXTSYS_Groups))
                {
                    request.AddParameter("Document.EXTSYS_Groups", group);
                }
                request.AddParameter("Document.EXTSYS_IdPTenantId", requestDto.EXTSYS_IdPTenantId);
                request.AddParameter("Document.EXTSYS_Username", requestDto.EXTSYS_Username);
                request.AddParameter("Document.EXTSYS_VirtualTenantId", requestDto.EXTSYS_VirtualTenantId?.ToString());
                // JSON text from GetDocumentMetadataDictionaryString, or null when neither the
                // process nor the document has results.
                request.AddParameter("Document.MetadataFields", requestDto.MetadataFields);

                // With no file path, the request carries only the form fields.
                if (!string.IsNullOrEmpty(file))
                {
                    byte[] fileBytes = File.ReadAllBytes(file);
                    // The whole file is read into memory; the part name is the trimmed user file
                    // name plus the lowercased source extension, so " Invoice " with scan.PDF
                    // gives Invoice.pdf.
                    request.AddFile("Document.FormFile", fileBytes, userFileName.Trim() + Path.GetExtension(file.ToLower()));
                }

                request.AddHeader("Accept", "application/json");

                const int maxRetries = 5;
                const int retryDelay = 2000; // ms
                RestResponse<ExternalSystemCreateDocumentResponseDto> response = null;
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    response = client.Execute<ExternalSystemCreateDocumentResponseDto>(request);

                    // A successful status without a DocumentId counts as a failed attempt and is
                    // retried.
                    if (response.IsSuccessful && response.Data.DocumentId != null)
                    {
                        _progress.Report(new ProgressMessage($"Document uploaded with Id: {response.Data.DocumentId.Value}", _processId, ProgressTypes.Normal));
                        return (Guid)response.Data.DocumentId;
                    }
                    else if (attempt <= maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {retryDelay}ms...", _processId, ProgressTypes.Warning));
                        Thread.Sleep(retryDelay);
                    }
                }

                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception e)
            {
                _progress.Report(new ProgressMessage("Error sending CreateDocument request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// SubsetId comes from the process's SubSetIdExternal; groups, tenant and user are the same
        /// values used for the dossier lookup.
        /// </summary>
        private ExternalSystemCreateDocumentRequestDto GenerateCreateDocumentRequestDto(IDocumentProcess docProcess, WorkflowDocument doc, int dossierId, List<string> groups,
        string idpTenantId, string userName, Guid? virtualTenantId, string metadataString)
        {
            var requestDto = new ExternalSystemCreateDocumentRequestDto
            {
                EXTSYS_Groups = groups ?? new List<string>(),
                EXTSYS_IdPTenantId = new Guid(idpTenantId),
                EXTSYS_Username = userName,
                EXTSYS_VirtualTenantId = virtualTenantId,
                DossierId = dossierId,
                SubsetId = docProcess.SubSetIdExternal,
                MetadataFields = metadataString
            };
            _progress.Report(new ProgressMessage($"ExternalSystemCreateDocumentRequestDto: {requestDto.DossierId} - {requestDto.SubsetId}", _processId, ProgressTypes.Normal));
            return requestDto;
        }

        /// <summary>
        /// Returns the given sequence unchanged, or a one-item sequence holding the placeholder
        /// when it is null or empty, so callers always add at least one group parameter.
        /// </summary>
        private static IEnumerable<string> GetExternalGroups(IEnumerable<string> groups)
        {
            if (groups == null || !groups.Any())
            {
                return [MissingExternalGroupsPlaceholder];
            }

            return groups;
        }
    }


}

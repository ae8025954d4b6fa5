/*
 * Uploads one root document and its tree of extracted children to a document service over REST,
 * then closes the upload with a finalize-transaction call. Execute validates the process and sends
 * the root document as form fields only. It then walks the children depth-first through
 * ExportDocumentChildren. Each created child's returned id becomes the parent id for its own
 * children, and each child also gets a metadata zip uploaded through the file service. All
 * failures surface as exceptions after a warning is reported to the progress sink; only the
 * child-upload call retries.
 */
using System.Text.Json;
using Brateria.DossierManager.Contracts.V1.Document.Command;
using Brateria.DossierManager.Contracts.V1.Document.Dto;
using Brateria.DossierManager.Contracts.V1.Document.Enums;
using Brateria.Dossiers.Contracts.V1.Document.Command;
using Brateria.Dossiers.Contracts.V1.Document.Dto;
using Brateria.Dossiers.Contracts.V1.File.Enums;
using Brateria.Enterprise.Activities.DossierManager.Helpers;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using RestSharp;


namespace Brateria.Enterprise.Activities.DossierManager.Services;

/// <summary>
/// Holds the progress sink, process id and cancellation token for one export run and passes them on
/// to the file service it creates.
/// </summary>
public class CreateChildDocumentService
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;

    /// <summary>
    /// Created in Execute, not in the constructor, so ExportDocumentChildren only works after
    /// Execute has assigned it.
    /// </summary>
    private CreateOrUpdateDocumentFileService _fileService;

    /// <summary>
    /// The token is stored and handed to the file service; the HTTP calls in this class do not
    /// receive it.
    /// </summary>
    public CreateChildDocumentService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// exports the root document and its children to DossierManager and finalizes the transaction
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings)
    {
        // A profile of another type yields null here, and the check below then throws before any
        // request is sent.
        var settings = baseSettings as Settings.ExportSettings;
        var authenticationSettings = settings?.AuthenticationSettings as Settings.AuthenticationSettings;

        if (settings is null)
        {
            throw new Exception("Exportsettings not set. The first non-default profile will be used");
        }

        // At most one attachment is accepted. An empty list passes this check, but First() below
        // throws on it.
        if (docProcess.Attachments.Count > 1)
        {
            throw new Exception("Exporting multiple documents is not allowed");
        }

        // Checked before the root id is read, so a missing transaction id fails fast without
        // contacting the service.
        if (!docProcess.TransactionIdExternal.HasValue)
        {
            throw new Exception("TransactionId cannot be empty");
        }

        var transactionId = docProcess.TransactionIdExternal.Value;
        // Read once before the loop so the finalize call uses the root id. Value throws if the
        // root has no external id.
        var rootDocId = docProcess.Attachments.First().DocumentIdExternal.Value;

        //services
        _fileService = new CreateOrUpdateDocumentFileService(_progress, _processId, _ct);

        foreach (var rootDoc in docProcess.Attachments)
        {
            // Passing a null parent makes the root take its dates from the stored file's
            // timestamps.
            EnrichMetadata(null, rootDoc);
            // Built once from the root and reused unchanged for every descendant's request.
            var metadataFieldsString = GetDocumentMetadataDictionaryString(docProcess, rootDoc);

            // The root's own external id is sent as its parent id, with Source.Unpacked.
            var requestDto = GenerateCreateChildDocumentRequestDto(docProcess, rootDoc, rootDoc.DocumentIdExternal.Value, Source.Unpacked, transactionId, metadataFieldsString);
            // A null file means no FormFile part is attached, so the root is registered from form
            // fields only.
            SendCreateChildDocumentRequest(authenticationSettings.HostName, authenticationSettings.PassWord, requestDto, null, rootDoc.UserFileName);

            // Children start with the root id as parent. Any failure below throws, and the
            // finalize call is then never reached.
            ExportDocumentChildren(docProcess, rootDoc, settings, rootDoc.DocumentIdExternal.Value, transactionId, metadataFieldsString);
        }

        var finalizeTransactionRequestDto = GenerateFinalizeTransactionRequestDto(rootDocId, transactionId);
        SendFinalizeTransactionRequest(authenticationSettings.HostName, authenticationSettings.PassWord, finalizeTransactionRequestDto);

        // Always true when reached; every failure path leaves through an exception instead.
        return true;
    }

    /// <summary>
    /// Recursive depth-first export of doc's children. parentId is the id the service returned for
    /// doc, or the root's own id at the first level.
    /// </summary>
    private void ExportDocumentChildren(
        IDocumentProcess docProcess,
        WorkflowDocument doc,
        Settings.ExportSettings settings,
        Guid parentId,
        Guid transactionId,
        string metadataFieldsString)
    {
        var authenticationSettings = settings.AuthenticationSettings as Settings.AuthenticationSettings;

        //icm
        foreach (var child in doc.Children)
        {
            // Msg children are not uploaded as new documents under parentId and are not recursed
            // into.
            if (child.OriginType == OriginTypes.Msg)
            {
                // The request is built from the containing document doc with Source.Packed, while
                // the file sent is the child's first media file. The returned id is not used.
                var requestDto = GenerateCreateChildDocumentRequestDto(docProcess, doc, doc.DocumentIdExternal.Value, Source.Packed, transactionId, metadataFieldsString);
                SendCreateChildDocumentRequest(authenticationSettings.HostName, authenticationSettings.PassWord, requestDto, child.Media[0].FileName, child.UserFileName);

                // The child takes over the container's external ids and inherited message headers,
                // so its metadata zip describes it under the container's identity.
                child.DocumentIdExternal = doc.DocumentIdExternal;
                child.DocumentIdExternalInt = doc.DocumentIdExternalInt;
                child.MessageCC = docProcess.GetDocInheritedMessageCC(doc);
                child.MessageDateReceived = docProcess.GetDocInheritedMessageDateReceived(doc);
                child.MessageFrom = docProcess.GetDocInheritedMessageFrom(doc);
                child.MessageID = docProcess.GetDocInheritedMessageId(doc);
                child.MessageInReplyTo = docProcess.GetDocInheritedMessageInReplyTo(doc);
                child.MessageThreadIndex = docProcess.GetDocInheritedMessageThreadIndex(doc);
                child.MessageTo = docProcess.GetDocInheritedMessageTo(doc);

                //generate metadata.zip
                docProcess.SelectedDocument = child;
                // SelectedDocument points at the child for these three file-service calls and is
                // reset afterwards; an exception here leaves it set.
                var zipPath = _fileService.GenerateMetadataZip(docProcess, child, isUnpacking: true);
                var request = _fileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Metadata);
                _fileService.SendCreateOrUpdateDocumentFileCommandRequest(authenticationSettings.HostName, authenticationSettings.PassWord, request, zipPath);
                docProcess.SelectedDocument = null;
            }
            else
            {
                //sets additional metadata fields for extracted attachments
                EnrichMetadata(doc, child);

                var source = Source.Extracted;
                // Example: a first media file named "part-0.bin" gives the name without extension
                // "part-0", so an archive child is marked Packed. "part-1.bin" stays Extracted.
                if (child.OriginType == OriginTypes.Archive && Path.GetFileNameWithoutExtension(child.Media[0].FileName).EndsWith("-0"))
                {
                    source = Source.Packed;
                }
                var requestDto = GenerateCreateChildDocumentRequestDto(docProcess, child, parentId, source, transactionId, metadataFieldsString);
                // Throws after five failed attempts, which stops the whole recursive export.
                var Id = SendCreateChildDocumentRequest(authenticationSettings.HostName, authenticationSettings.PassWord, requestDto, child.Media[0].FileName, child.UserFileName);

                // The new id is stored on the child and is used below as the parent id for the
                // child's own children.
                child.DocumentIdExternal = Id;

                //set the parent document id for the unpacked ZIP file
                if (child.Parent is not null)
                {
                    // Example: a parent named "Mail.MSG" gives ".msg", which is not in the list,
                    // so ParentDocumentId is set. "Bundle.ZIP" gives ".zip", so it is left
                    // unchanged.
                    string extension = Path.GetExtension(child.Parent.OriginalFileName.ToLower());
                    List<string> containerExtensions = new List<string> { ".zip", ".7z", ".rar", ".tar" };

                    if (!containerExtensions.Contains(extension))
                    {
                        child.ParentDocumentId = child.Parent.DocumentId;
                    }
                }

                //generate metadata.zip
                docProcess.SelectedDocument = child;
                var zipPath = _fileService.GenerateMetadataZip(docProcess, child, isUnpacking: true);
                var request = _fileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Metadata);
                _fileService.SendCreateOrUpdateDocumentFileCommandRequest(authenticationSettings.HostName, authenticationSettings.PassWord, request, zipPath);
                docProcess.SelectedDocument = null;

                // Recursion ends at documents with no children.
                ExportDocumentChildren(docProcess, child, settings, Id, transactionId, metadataFieldsString);
            }
        }
    }

    /// <summary>
    /// Merges process-level and then document-level extraction results into one JSON object string.
    /// Document values override process values with the same name.
    /// </summary>
    private string GetDocumentMetadataDictionaryString(IDocumentProcess docProcess, WorkflowDocument doc)
    {
        Dictionary<string, string> metadataFields = new Dictionary<string, string>();

        //process Extractionresults
        if (docProcess.ExtractionResults is not null)
        {
            foreach (var field in docProcess.ExtractionResults.Results)
            {
                // A field name repeated within or across the process and document results keeps
                // the last value.
                metadataFields[field.ExtractionField.Name] = field.Value;
            }
        }

        //document Extractionresults
        foreach (var field in doc.ExtractionResults.Results)
        {
            // Example: process {Type: A} then document {Type: B, Ref: 1} gives
            // {"Type":"B","Ref":"1"}.
            metadataFields[field.ExtractionField.Name] = field.Value;
        }
        
        // Returns null rather than "{}" when neither source has fields, so the MetadataFields form
        // parameter carries no object.
        if (!metadataFields.Any())
        {
            return null;
        }
        
        return JsonSerializer.Serialize(metadataFields);
    }

    /// <summary>
    /// Sends a CreateChildDocument request to DossierManager
    /// </summary>
    private Guid SendCreateChildDocumentRequest(string baseUrl, string apiKey, CreateChildDocumentRequestDto requestDto, string? file, string userFileName)
    {
        try
        {
            // The path segments are fixed; only baseUrl varies, and it must not end with a slash
            // to avoid a doubled separator.
            var client = new RestClient($"{baseUrl}/{"api/dossiermanager/v1/document"}/{"Child"}");
            var request = new RestRequest("/", Method.Post)
            {
                Timeout = TimeSpan.FromMilliseconds(1800000) //30 min timeout
            };

            // Add API key for authentication
            request.AddHeader("X-API-Key", apiKey);

            if (!string.IsNullOrEmpty(file))
            {
                //send with attached file (normal behaviour)
                var bytes = File.ReadAllBytes(file);
                // Example: user name "Report " and file "C:\in\a.DOCX" give "Report.docx"; only
                // the extension comes from the stored file.
                string savedFileName = userFileName.Trim() + Path.GetExtension(file.ToLower()); // --> add extension
                
                //check extension length is max 5 chars
                string extension = Path.GetExtension(savedFileName);
                // The length includes the dot, so at most four characters may follow it. ".docx"
                // passes; ".backup" (7) turns "Report.backup" into "Report.backup.err".
                if (extension.Length > 5)
                {
                    _progress.Report(new ProgressMessage($"Document {savedFileName} has an invalid extension and will be suffixed with .err",
                        _processId, ProgressTypes.Warning));
                    
                    savedFileName = savedFileName + ".err"; //add error suffix for invalid filename
                    requestDto.SystemNote = "Invalid file extension " + extension; //mention the invalid extension in the sysnote
                    // The changed note and IsUnpacked are written into requestDto before the form
                    // fields below are added, so they are sent with this request.
                    requestDto.IsUnpacked = false;
                }         
                
                request.AddFile("Document.FormFile", bytes,  savedFileName);
            }

            request.AddParameter("Document.ParentId", requestDto.ParentId);
            request.AddParameter("Document.VirtualTenantId", requestDto.VirtualTenantId);
            request.AddParameter("Document.DossierId", requestDto.DossierId);
            request.AddParameter("Document.Source", requestDto.Source);
            // The "o" round-trip format sends ISO 8601 with offset; a null date sends a null
            // value.
            request.AddParameter("Document.CreationDate", requestDto.CreationDate?.ToString("o"));
            request.AddParameter("Document.DateLastModified", requestDto.DateLastModified?.ToString("o"));
            request.AddParameter("Document.OriginalFileCreatedBy", requestDto.OriginalFileCreatedBy);
            request.AddParameter("Document.SubSetId", requestDto.SubsetId?.ToString());
            request.AddParameter("Document.TransactionId", requestDto.TransactionId);
            request.AddParameter("Document.IsUnpacked", requestDto.IsUnpacked);
            request.AddParameter("Document.SystemNote", requestDto.SystemNote);
            request.AddParameter("Document.MetadataFields", requestDto.MetadataFields);

            if (requestDto.EmailHeaders != null)
            {
                request.AddParameter("Document.EmailHeaders.MessageId", requestDto.EmailHeaders.MessageId);
                request.AddParameter("Document.EmailHeaders.ThreadIndex", requestDto.EmailHeaders.ThreadIndex);
                request.AddParameter("Document.EmailHeaders.CC", requestDto.EmailHeaders.CC);
                request.AddParameter("Document.EmailHeaders.InReplyTo", requestDto.EmailHeaders.InReplyTo);
                request.AddParameter("Document.EmailHeaders.From", requestDto.EmailHeaders.From);
                request.AddParameter("Document.EmailHeaders.To", requestDto.EmailHeaders.To);
                request.AddParameter("Document.EmailHeaders.Subject", requestDto.EmailHeaders.Subject);
                request.AddParameter("Document.EmailHeaders.TimeStamp", requestDto.EmailHeaders.TimeStamp?.ToString("o"));
            }

            request.AddHeader("Accept", "application/json");


            // Retry-instellingen
            int maxRetries = 5;
            int retryDelayMs = 2000; // 2 seconden tussen retries

            RestResponse<CreateChildDocumentResponseDto> response = null;

            // Up to five attempts with a 2 s pause after attempts 1–4 only, so at most 8 s of
            // sleeping plus each call's own timeout. A success without an Id also counts as a
            // failed attempt.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                response = client.Execute<CreateChildDocumentResponseDto>(request);

                if (response.IsSuccessful)
                {
                    if (response.Data.Id.HasValue)
                    {
                        //progress bericht
                        _progress.Report(new ProgressMessage($"Document uploaded with Id: {response.Data.Id.Value} - ParentId: {requestDto.ParentId}", _processId,
                            ProgressTypes.Normal));
                        return response.Data.Id.Value;
                    }
                }

                if (attempt < maxRetries)
                {
                    _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. " +
                                                         $"Retrying in {retryDelayMs}ms...", _processId, ProgressTypes.Warning));

                    // Thread.Sleep blocks the calling thread and ignores the cancellation token.
                    Thread.Sleep(retryDelayMs);
                }
            }

            // Na alle pogingen is het afgelopen
            _progress.Report(new ProgressMessage($"Failed to upload document after {maxRetries} attempts: {response.StatusCode} - {response.ErrorMessage}", _processId, ProgressTypes.Warning));
            // Thrown inside the try, so the catch below reports a second warning before
            // rethrowing.
            throw new Exception($"{response.StatusCode} - " +
                                $"{response.ErrorMessage} - " +
                                $"{response.ErrorException?.Message} -" +
                                $" {response.Content}");
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("Error sending CreateChildDocument request to DossierManager:" + ex.Message, _processId,
                ProgressTypes.Warning));
            // The bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Generates the RequestDto to add a child
    /// </summary>
    private CreateChildDocumentRequestDto GenerateCreateChildDocumentRequestDto(IDocumentProcess docProcess, WorkflowDocument doc, Guid parentId, Source source, Guid transactionId, string metadataFieldsString)
    {
        //add additional processID information to the documentstate note because the system note contains max 50 characters
        var systemNote = !string.IsNullOrWhiteSpace(doc.DocumentState.Note) ? $"[PID={_processId}] {ErrorTranslator.TranslateError(doc.DocumentState.Note)}" : null;
        
        // int.Parse and the Guid constructor throw when the external process or tenant ids are not
        // numeric or not a GUID, before any request is built.
        var requestDto = new CreateChildDocumentRequestDto()
        {
            ParentId = parentId,
            DossierId = int.Parse(docProcess.ProcessIdExternal),
            VirtualTenantId = new Guid(docProcess.TenantIdExternal),
            Source = source,
            CreationDate = doc.PropDateCreated,
            DateLastModified = doc.PropDateLastSaved,
            OriginalFileCreatedBy = doc.PropLastSavedBy,
            SubsetId = docProcess.SubSetIdExternal,
            TransactionId = transactionId,
            IsUnpacked = !(doc.DocumentState.State == Common.Structures.DocumentState.DocumentStates.None),
            SystemNote = systemNote,
            MetadataFields = metadataFieldsString
        };


        // Email headers are only sent for documents whose state is not None and whose origin is
        // Msg or EmbeddedFile; all others leave EmailHeaders null.
        if (doc.DocumentState.State != Common.Structures.DocumentState.DocumentStates.None)
        {


            if (doc.OriginType == OriginTypes.Msg || doc.OriginType == OriginTypes.EmbeddedFile)
            {
                // From falls back to the display name when the address is blank. To and CC join
                // addresses with "|": recipients A and B give "A|B", and an empty list gives "".
                requestDto.EmailHeaders = new EmailHeaderDto
                {
                    From = string.IsNullOrWhiteSpace(doc.MessageFrom.Address) ? doc.MessageFrom.DisplayName : doc.MessageFrom.Address,
                    To = string.Join("|", doc.MessageTo.Select(p => p.Address)),
                    CC = string.Join("|", doc.MessageCC.Select(p => p.Address)),
                    MessageId = doc.MessageID,
                    InReplyTo = doc.MessageInReplyTo,
                    ThreadIndex = doc.MessageThreadIndex,
                    Subject = doc.Subject,
                    TimeStamp = doc.MessageDateReceived
                };
            }
        }

        // Every built request is logged, including the one for each Msg child.
        _progress.Report(new ProgressMessage($"CreateChildDocumentRequestDto: {requestDto.DossierId} - {requestDto.Source} - {requestDto.ParentId} - {requestDto.CreationDate} - {requestDto.DateLastModified} - {requestDto.OriginalFileCreatedBy}", _processId,
            ProgressTypes.Normal));


        return requestDto;
    }

    /// <summary>
    /// unpacked documents have no physical file. instead the original file creation date has to be transferred
    /// </summary>
    private void EnrichMetadata(WorkflowDocument parent, WorkflowDocument doc)
    {
        //metadata
        if (!doc.PropDateCreated.HasValue)
        {
            try
            {
                //unpacked/dereferenced
                if (parent is not null)
                {
                    doc.PropDateCreated = parent.PropDateCreated;
                    doc.PropDateLastSaved = parent.PropDateLastSaved;
                }
                else
                {
                    // Uses the local file-system times of the stored original for the root
                    // document.
                    doc.PropDateCreated = File.GetCreationTime(doc.OriginalStoredFileName);
                    doc.PropDateLastSaved = File.GetLastWriteTime(doc.OriginalStoredFileName);
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }
    }

    /// <summary>
    /// Single attempt with no retry; a non-success status becomes an exception that is reported and
    /// rethrown.
    /// </summary>
    private void SendFinalizeTransactionRequest(string baseUrl, string apiKey, FinalizeTransactionRequestDto requestDto)
    {
        try
        {
            // Posts to a different API path from the child upload, with the same base URL and API
            // key header.
            var client = new RestClient($"{baseUrl}/{"api/dossiers/v1/document"}/{"FinalizeTransaction"}");
            var request = new RestRequest("/", Method.Post)
            {
                Timeout = TimeSpan.FromMilliseconds(1800000) //30 min timeout
            };

            // Add API key for authentication
            request.AddHeader("X-API-Key", apiKey);

            var body = new FinalizeTransactionCommand() { Transaction = requestDto };
            // The DTO is wrapped in a FinalizeTransactionCommand and sent as a JSON body rather
            // than as form fields.
            request.AddJsonBody(body);

            // Only IsSuccessful is checked; the deserialized Data is not read.
            var response = client.Execute<CreateChildDocumentResponseDto>(request);

            if (response.IsSuccessful)
            {
                _progress.Report(new ProgressMessage("CreateChildDocument Finalization request to dossiermanager sent successfully", _processId,
                    ProgressTypes.Normal));
            }
            else
            {
                throw new Exception($"{response.StatusCode} - " +
                                    $"{response.ErrorMessage} - " +
                                    $"{response.ErrorException?.Message} -" +
                                    $" {response.Content}");
            }
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("Error sending CreateChildDocument Finalization request to DossierManager:" + ex.Message, _processId,
                ProgressTypes.Warning));
            throw;
        }
    }

    /// <summary>
    /// Pairs the root document id with the transaction id so the service can close the transaction
    /// for that document tree.
    /// </summary>
    private FinalizeTransactionRequestDto GenerateFinalizeTransactionRequestDto(Guid rootDocId, Guid transactionId)
    {
        var requestDto = new FinalizeTransactionRequestDto()
        {
            DocumentId = rootDocId,
            TransactionId = transactionId,
        };

        _progress.Report(new ProgressMessage($"FinalizeTransactionRequestDto: {requestDto.DocumentId} - {requestDto.TransactionId}", _processId,
            ProgressTypes.Normal));

        return requestDto;
    }
}

/*
 * Exports one manually validated document to the dossier manager. Execute reads the export and
 * authentication settings, writes a metadata zip, renders a preview through ZoneRemover and checks
 * that the process's single ExtInfo belongs to the document. It then uploads the preview, original
 * and audit files and finally sends a metadata update that sets the document to ExportCompleted.
 * The selected document on the process is set during the work and cleared in a finally block,
 * which also deletes a preview file whose path contains "_rzp". Every failure is reported as a
 * warning where it occurs and then rethrown to the caller.
 */
using Brateria.DossierManager.Contracts.V1.Document.Command;
using Brateria.Dossiers.Contracts.V1.Document.Command;
using Brateria.Dossiers.Contracts.V1.Document.Dto;
using Brateria.Dossiers.Contracts.V1.Document.Enums;
using Brateria.Dossiers.Contracts.V1.File.Enums;
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using System;
using DocumentState = Brateria.Dossiers.Contracts.V1.Document.Enums.DocumentState;

namespace Brateria.Enterprise.Activities.DossierManager.Services
{
    public class ManualValidationReadyService
    {
        /// <summary>
        /// Every progress report is tagged with _processId; _ct is only handed on to
        /// CreateOrUpdateDocumentFileService.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public ManualValidationReadyService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Returns true on success and otherwise throws, so false is never returned.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings)
        {
            var settings = baseSettings as ExportSettings;
            var authSettings = settings?.AuthenticationSettings as AuthenticationSettings;
            var docFileService = new CreateOrUpdateDocumentFileService(_progress, _processId, _ct);
            // Starts empty so the finally block deletes nothing if the preview was never
            // generated.
            var previewFileName = "";
            try
            {
                _ = settings ?? throw new Exception("Exportsettings not set. The first non-default profile will be used");
                // Only a single attachment can be exported; a second one aborts before any file or
                // request is made.
                if (docProcess.Attachments.Count > 1) throw new Exception("Exporting multiple documents is not allowed");
                
                // Get the single document and set it as selected
                var doc = docProcess.Attachments[0];
                docProcess.SelectedDocument = doc;

                // This runs before the ExtInfo lookup, which then needs exactly one entry:
                // SingleOrDefault throws if the list holds more than one.
                docProcess.UpdateExtInfoDb(["Ignore"]);

                // Prepare data for API request
                var auditFileName = docFileService.GenerateMetadataZip(docProcess, doc);
                var docFileName = doc.Media[0].FileName;

                // Generate document preview
                _progress.Report(new ProgressMessage("Generating document preview", _processId));
                previewFileName = GenerateDocumentPreview(doc);
                
                // Get ExtInfo before creating files - needed for PageCount and RemovalGrounds
                var info = docProcess.GetExtInfoList().SingleOrDefault()
                           ?? throw new Exception("ExtInfo for the first document in this process cannot be found");
                // A mismatch throws before any upload, so the server receives nothing for this
                // document.
                if (doc.DocumentId != info.DocumentId)
                {
                    throw new Exception("Document Ids of doc and info do not match!");
                }
                
                // Send API requests
                var docFileRequest = docFileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Preview);
                docFileService.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord, docFileRequest, previewFileName);
                // The uploads run in turn, and an exception from any of them stops the rest. The
                // metadata update that marks ExportCompleted is therefore sent only after all
                // three upload calls have returned.
                docFileRequest = docFileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Original);
                docFileService.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord, docFileRequest, docFileName);
                docFileRequest = docFileService.GenerateCreateOrUpdateDocumentFileCommand(docProcess, FileType.Audit);
                docFileService.SendCreateOrUpdateDocumentFileCommandRequest(authSettings.HostName, authSettings.PassWord, docFileRequest, auditFileName);

                var updateDocumentMetadataRequestDto = GenerateUpdateDocumentMetadataRequestDto(docProcess, info);
                SendUpdateDocumentMetadataRequest(authSettings.HostName, authSettings.PassWord, updateDocumentMetadataRequestDto);

                // Reset SelectedDocument after processing
                docProcess.SelectedDocument = null;
            }
            finally
            {
                // Cleanup temporary preview file
                if (!string.IsNullOrWhiteSpace(previewFileName) &&
                    previewFileName.Contains("_rzp"))
                {
                    // Cleanup runs on success and on failure alike, but only for paths containing
                    // "_rzp".
                    var helper = new FileHelper(_progress, _processId);
                    helper.SafeDeleteFile(previewFileName);
                }
                docProcess.SelectedDocument = null;
            }

            return true;
        }

        /// <summary>
        /// PUTs the metadata command to the HostName followed by
        /// /api/dossiers/v1/document/Metadata, authenticating with the given key in the X-API-Key
        /// header.
        /// </summary>
        private void SendUpdateDocumentMetadataRequest(string baseUrl, string apiKey, UpdateDocumentMetadataRequestDto updateDocumentMetadataRequestDto)
        {
            try
            {
                // Create headers
                var client = new RestClient($"{baseUrl}/{"api/dossiers/v1/document"}/{"Metadata"}");
                var request = new RestRequest("/", Method.Put)
                {
                    // manual validation can take a while so increase timeout to 30 minutes
                    Timeout = TimeSpan.FromMilliseconds(1800000)
                };
                request.AddHeader("X-API-Key", apiKey);

                var command = new UpdateDocumentMetadataCommand() 
                { 
                    DocumentMetadata = updateDocumentMetadataRequestDto
                };
                request.AddJsonBody(command);

                // Retry mechanism
                var maxRetries = 5; 
                // With 5 attempts and a 2 s pause between them, there are at most 4 pauses: 8 s of
                // waiting on top of up to five 30-minute requests.
                var delayMilliseconds = 2000; // 2 seconds
                RestResponse response = null;
                
                for (var attempt = 1; attempt <= maxRetries; attempt++)
                {
                    response = client.Execute(request);
                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage("UpdateDocumentMetadata request to dossiermanager sent successfully", _processId, ProgressTypes.Normal));
                        return;
                    }
                    
                    // There is no pause after the last attempt; the loop ends and the last
                    // response is turned into the exception below.
                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMilliseconds}ms...", _processId, ProgressTypes.Warning));
                        Thread.Sleep(delayMilliseconds);
                    }
                }
                
                // The message combines status, error text, the inner exception message and the
                // response body of the final attempt.
                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception e)
            {
                // This also catches the exception thrown above, so the final failure is both
                // reported and rethrown.
                _progress.Report(new ProgressMessage("Error sending UpdateDocumentMetadata request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        /// <summary>
        /// Builds the metadata payload from the selected document, the process ids and the ExtInfo
        /// values. It must be called while SelectedDocument is set.
        /// </summary>
        private UpdateDocumentMetadataRequestDto GenerateUpdateDocumentMetadataRequestDto(IDocumentProcess docProcess, ExtInfo info)
        {
            // Calculate additional metadata fields for audit purposes
            var pageComments = new List<PageCommentDto>();
            // Comments are taken only from the first media entry's validation pages, and comments
            // with blank text are left out.
            foreach (var page in docProcess.SelectedDocument.Media[0].ValidationPages)
            {
                if (page.Comments != null && page.Comments.Count > 0)
                    foreach (var comment in page.Comments)
                    {
                        if (!string.IsNullOrWhiteSpace(comment.Text))
                        {
                            pageComments.Add(new PageCommentDto()
                            {
                                PageNumber = page.Index + 1,  // convert from 0-based to 1-based
                                CommentId = comment.Id,
                                CommentText = comment.Text,
                                Creator = comment.CreatedBy,
                                TimeStamp = comment.Created
                            });
                        }
                    }
            }
            
            var updateDocumentMetadataRequestDto = new UpdateDocumentMetadataRequestDto()
            {
                DocumentState = DocumentState.ExportCompleted,
                DocumentId = docProcess.SelectedDocument.DocumentIdExternal,
                DossierId = int.Parse(docProcess.ProcessIdExternal),
                ExternalTenantId = new Guid(docProcess.TenantIdExternal),
                RefusalGrounds = info.RemovalGrounds.Replace(";", "|"),
                PageCountStart = info.PageCount1,
                DocumentTags = string.Join("|", docProcess.SelectedDocument.DocumentTags.Distinct()),
                CreationDate = docProcess.SelectedDocument.PropDateCreated,
                DateLastModified = docProcess.SelectedDocument.PropDateLastSaved,
                OriginalFileCreatedBy = docProcess.SelectedDocument.PropAuthor,
                CalleeAction = ActionType.Download,
                PageComments = pageComments.ToArray()
            };
            return updateDocumentMetadataRequestDto;
        }

        /// <summary>
        /// Generates a temporary document preview using ZoneRemover
        /// </summary>
        /// <param name="doc">The document to generate preview for</param>
        /// <returns>Path to the generated preview file</returns>
        private string GenerateDocumentPreview(WorkflowDocument doc)
        {
            try
            {
                // This service's own progress, process id and token are not handed to ZoneRemover.
                var zoneRemover = new ZoneRemover(
                    null,
                    0,
                    CancellationToken.None);

                // This method saves the file to disk and returns the file path
                var previewFileName = zoneRemover.GeneratePreviews(doc, 0);
                
                // A blank path or a missing file counts as failure, so callers always get an
                // existing file back.
                if (string.IsNullOrWhiteSpace(previewFileName) ||
                    !File.Exists(previewFileName))
                {
                    throw new Exception("Error generating document preview");
                }

                return previewFileName;
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so Execute's previewFileName stays empty and its
                // finally block deletes nothing.
                _progress.Report(new ProgressMessage($"Error generating document preview: {ex.Message}", _processId, ProgressTypes.Warning));
                throw;
            }
        }

    }
}

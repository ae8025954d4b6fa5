/*
 * Builds state-update commands for one external document and PUTs them as JSON to the dossier
 * service's State endpoint, authenticated by an X-API-Key header. Execute maps an ActivityStates
 * value onto a dossier DocumentState. It also passes the system note through ErrorTranslator and
 * prefixes it with the process id, then sends one request. ExecuteCancellation picks a fixed pair
 * of cancelled-state requests from the old state and sends them in order. Both paths go through
 * SendRequest, which retries, reports progress and throws once its attempts run out.
 */
using Brateria.Dossiers.Contracts.V1.Document.Command;
using Brateria.Dossiers.Contracts.V1.Document.Dto;
using Brateria.Dossiers.Contracts.V1.Document.Enums;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentState = Brateria.Dossiers.Contracts.V1.Document.Enums.DocumentState;

namespace Brateria.Enterprise.Activities.DossierManager.Services
{
    /// <summary>
    /// Reports document state changes and cancellations to the dossier service's State endpoint.
    /// </summary>
    public class UpdateDocumentStateService
    {
        /// <summary>
        /// Receives the success, retry-warning and error messages from SendRequest. It is used
        /// without a null check, so it must be non-null.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Tags every progress message and also becomes the [PID=...] prefix of the system note.
        /// </summary>
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public UpdateDocumentStateService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Overload without a username; sends null as the username.
        /// </summary>
        public bool Execute(Guid documentIdExternal, string hostName, string apiKey, ActivityStates state,
                            string activeFileName, string comment, List<string> documentTags, string systemNote,
                            IEnumerable<DocumentActivityType> activityTypes = null)
        {
            // activityTypes is passed through unchanged, so the default null reaches the request
            // as a null ActivityTypes.
            return Execute(documentIdExternal, hostName, apiKey, state, activeFileName, comment, documentTags, systemNote, activityTypes, username: null);
        }

        /// <summary>
        /// Returns true on success. A failed request surfaces as an exception from SendRequest.
        /// </summary>
        public bool Execute(Guid documentIdExternal, string hostName, string apiKey, ActivityStates state,
                            string activeFileName, string comment, List<string> documentTags, string systemNote,
                            IEnumerable<DocumentActivityType> activityTypes, string username)
        {
            // GenerateRequestDto throws before any network call for an unmapped state. It also
            // throws when ErrorTranslator cannot read its translations file for a note of 8 or
            // more characters.
            var requestDto = GenerateRequestDto(documentIdExternal, state, activeFileName, comment, documentTags, systemNote, activityTypes, username);
            
            // SendRequest either returns after a successful response or throws, so reaching the
            // return means the server accepted the update.
            SendRequest(hostName, apiKey, requestDto);
            
            return true;
        }
        
        public bool ExecuteCancellation(Guid documentIdExternal, string hostName, string apiKey, int oldDocumentState)
        {
            // The cancelled-state requests then carry a null Username.
            return ExecuteCancellation(documentIdExternal, hostName, apiKey, oldDocumentState, username: null);
        }

        /// <summary>
        /// Each supported state sends two cancelled-state updates in a fixed order. For example,
        /// DownloadCompleted sends DownloadStarted, then DownloadCompleted. If the first send
        /// throws, the second is not sent. The int is cast without a range check, so unknown values
        /// reach the default branch and throw.
        /// </summary>
        public bool ExecuteCancellation(Guid documentIdExternal, string hostName, string apiKey, int oldDocumentState, string username)
        {
            UpdateDocumentStateRequestDto requestDto;
            var documentState = (DocumentState)oldDocumentState;
            switch (documentState)
            {
                case DocumentState.DownloadCompleted:
                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.DownloadStarted, username);
                    SendRequest(hostName, apiKey, requestDto);

                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.DownloadCompleted, username);
                    SendRequest(hostName, apiKey, requestDto);
                    
                    break;
                case DocumentState.ExportCompleted:
                    // An ExportCompleted cancellation starts with OutboxWatcherBlocked rather than
                    // any other state, then cancels ExportCompleted itself.
                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.OutboxWatcherBlocked, username);
                    SendRequest(hostName, apiKey, requestDto);

                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.ExportCompleted, username);
                    SendRequest(hostName, apiKey, requestDto);

                    break;
                // Both states send the same pair, OutboxWatcherBlocked first, then
                // WaitingOnValidation.
                case DocumentState.WaitingOnValidation:
                case DocumentState.OutboxWatcherBlocked:
                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.OutboxWatcherBlocked, username);
                    SendRequest(hostName, apiKey, requestDto);

                    requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.WaitingOnValidation, username);
                    SendRequest(hostName, apiKey, requestDto);

                    break;
                default:
                    // The cast value is printed by name when it matches an enum member and as a
                    // bare number otherwise. For example, 99 gives "...for cancellation: 99".
                    throw new Exception("Cancellation ignored. Current document state is not valid for cancellation: " + ((DocumentState)oldDocumentState));
            }


            // Only reached after both requests of the chosen branch succeeded.
            return true;
        }

        /// <summary>
        /// Same retry scheme as the metadata update: 5 attempts, 2 s apart. No timeout is set on
        /// this request, so RestSharp's default applies.
        /// </summary>
        private void SendRequest(string baseUrl, string apiKey, UpdateDocumentStateRequestDto requestDto)
        {
            try
            {
                // Create headers
                var client = new RestClient($"{baseUrl}/{"api/dossiers/v1/document"}/{"State"}");
                // The final target is the host followed by /api/dossiers/v1/document/State. A host
                // with a trailing slash therefore produces a doubled slash.
                var request = new RestRequest("/", Method.Put);
                // The key travels only in this header, and the same header is resent on every
                // retry.
                request.AddHeader("X-API-Key", apiKey);

                var command = new UpdateDocumentStateCommand() 
                { 
                    Document = requestDto
                };
                // The DTO is wrapped under the command's Document property, so the JSON body is
                // the command object rather than the bare DTO.
                request.AddJsonBody(command);

                // Retry mechanism
                var maxRetries = 5; 
                var delayMilliseconds = 2000; // 2 seconds
                // The loop runs at least once because maxRetries is 5, so response is assigned
                // before the throw after the loop reads it.
                RestResponse response = null;
                
                for (var attempt = 1; attempt <= maxRetries; attempt++)
                {
                    // The same request object is executed on every attempt. IsSuccessful is false
                    // both for non-success status codes and for transport failures, and both cases
                    // are retried alike.
                    response = client.Execute(request);
                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage("UpdateDocumentState request to dossierManager sent successfully", _processId, ProgressTypes.Normal));
                        return;
                    }
                    
                    // The fifth failure gets no warning and no sleep and falls straight through to
                    // the throw. Total waiting is 4 × 2 s = 8 s plus each attempt's own duration.
                    if (attempt < maxRetries)
                    {
                        _progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {delayMilliseconds}ms...", _processId, ProgressTypes.Warning));
                        Thread.Sleep(delayMilliseconds);
                    }
                }
                
                // ErrorException is null when the server answered with an error status, hence the
                // null-conditional. Its part then prints as an empty segment.
                throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
            }
            catch (Exception e)
            {
                // Also catches the exception thrown just above after the last attempt, so an
                // exhausted retry produces one error report. The bare throw keeps the original
                // stack.
                _progress.Report(new ProgressMessage("Error sending UpdateDocumentState request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        private UpdateDocumentStateRequestDto GenerateRequestDto(Guid documentIdExternal, ActivityStates state, string activeFileName,
            string comment, List<string> documentTags, string systemNote,
            IEnumerable<DocumentActivityType> activityTypes, string username)
        {
            // Assigned in every non-throwing switch branch, so it is definitely assigned when the
            // DTO is built.
            DocumentState dossierState;
            // Several names differ between the two enums, e.g. Failed maps to WaitingOnValidation
            // and Blocked to DownloadStarted. Any ActivityStates value not listed here throws.
            switch (state)
            {
                case ActivityStates.Suspended:
                    dossierState = DocumentState.DownloadStarted;
                    break;

                case ActivityStates.Completed:
                    dossierState = DocumentState.ExportCompleted;
                    break;

                case ActivityStates.Error:
                    dossierState = DocumentState.WaitingOnValidation;
                    break;
                case ActivityStates.Reserved:
                    dossierState = DocumentState.OutboxWatcherBlocked;
                    break;
                case ActivityStates.Ready:
                    dossierState = DocumentState.ManualValidationReady;
                    break;
                case ActivityStates.Processing:
                    dossierState = DocumentState.Processing;
                    break;
                default:
                    throw new Exception("Unhandled DossierManager state: " + state);
            }
            // For process 42 and note "Timeout" (under 8 characters, so left untranslated) this
            // gives "[PID=42] Timeout". A null note gives "[PID=42] ".
            systemNote = $"[PID={_processId}] {Helpers.ErrorTranslator.TranslateError(systemNote)}";

            // Tags ["a","b","a"] become "a|b|a" here, because duplicates are kept. A null tag list
            // makes string.Join throw ArgumentNullException.
            var requestDto = new UpdateDocumentStateRequestDto()
            {
                DocumentId = documentIdExternal,
                State = dossierState,
                FileName = activeFileName,
                Comment = comment,
                DocumentTags = string.Join("|", documentTags),
                SystemNote = systemNote,
                ActivityTypes = activityTypes,
                Username = username
            };
            return requestDto;
        }

        /// <summary>
        /// Only id, state and username are set; every other field keeps its default.
        /// </summary>
        private UpdateDocumentStateRequestDto GenerateRequestDtoCancelled(Guid documentIdExternal, DocumentState state, string username)
        {
            // No SystemNote is set, so cancellations never go through ErrorTranslator and never
            // read its translations file.
            var requestDto = new UpdateDocumentStateRequestDto()
            {
                DocumentId = documentIdExternal,
                State = state,
                Username = username
            };
            return requestDto;
        }
    }
}

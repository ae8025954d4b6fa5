/*
 * Builds zip files of a document's state and posts a file for a document to the DossierManager
 * service. GenerateCreateOrUpdateDocumentFileCommand takes the document, dossier and tenant ids
 * from the process's external ids. SendCreateOrUpdateDocumentFileCommandRequest then posts those
 * ids as form fields along with the file, making up to five attempts. GenerateMetadataZip creates
 * one zip in the attachment working folder. The zip holds either a nested zone-selection zip or a
 * serialized document.json, plus the validation pages and thumbnails of the first media.
 */
using Brateria.DossierManager.Contracts.V1.Document.Command;
using Brateria.Dossiers.Contracts.V1.File.Enums;
using Brateria.Enterprise.Activities.Packaging;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Brateria.Enterprise.Activities.DossierManager.Services
{
    internal class CreateOrUpdateDocumentFileService
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;
        public CreateOrUpdateDocumentFileService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Uses plain RestClientOptions and a 30-minute timeout; failed attempts are reported and
        /// followed by 2000 ms pauses, and after the fifth the last status, errors and body are
        /// thrown.
        /// </summary>
        internal void SendCreateOrUpdateDocumentFileCommandRequest(string baseUrl, string apiKey, CreateOrUpdateDocumentFileCommand requestDto, string filePath)
        {
            try
            {
                var options = new RestClientOptions($"{baseUrl}/api/dossiermanager/v1/document/file");

                var client = new RestClient(options);
                var request = new RestRequest("/", Method.Post) //NOSONAR
                {
                    Timeout = TimeSpan.FromMilliseconds(1800000)
                };

                request.AddHeader("X-API-Key", apiKey);

                // Manually add all properties from requestDto as separate parameters
                request.AddParameter("DocumentId", requestDto.DocumentId);
                request.AddParameter("ExternalTenantId", requestDto.ExternalTenantId);
                request.AddParameter("DossierId", requestDto.DossierId);
                request.AddParameter("FileType", requestDto.FileType);
                // The file is attached from disk under the part name File, always with content
                // type application/pdf.
                request.AddFile("File", filePath, "application/pdf");

                request.AddHeader("Accept", "application/json");
                const int maxRetries = 5;
                const int retryDelay = 2000; // ms

                RestResponse response = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    response = client.Execute(request);

                    if (response.IsSuccessful)
                    {
                        _progress.Report(new ProgressMessage("CreateOrUpdateDocumentFileCommand request to dossiermanager sent successfully", _processId, ProgressTypes.Normal));
                        return;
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
                _progress.Report(new ProgressMessage("Error sending CreateOrUpdateDocumentFileCommand request to DossierManager:" + e.Message, _processId, ProgressTypes.Warning));
                throw;
            }
        }

        internal CreateOrUpdateDocumentFileCommand GenerateCreateOrUpdateDocumentFileCommand(IDocumentProcess docProcess, FileType fileType)
        {

            // DocumentIdExternal.Value throws when no external document id is set, int.Parse
            // throws unless ProcessIdExternal is an integer, and new Guid throws unless
            // TenantIdExternal is a Guid.
            var requestDto = new CreateOrUpdateDocumentFileCommand
            {
                DocumentId = docProcess.SelectedDocument.DocumentIdExternal.Value,
                DossierId = int.Parse(docProcess.ProcessIdExternal),
                ExternalTenantId = new Guid(docProcess.TenantIdExternal),
                FileType = fileType,
            };
            return requestDto;
        }

        internal string GenerateMetadataZip(IDocumentProcess docProcess, WorkflowDocument doc, bool isUnpacking = false)
        {
            // A new Guid name per call keeps successive metadata zips apart, while Z.zip and
            // document.json below use fixed names in the same folder.
            var metadataZip = Path.Combine(docProcess.AttachmentWorkingFolder, Guid.NewGuid().ToString() + ".zip");
            var files = new List<string>();

            if (!isUnpacking)
            {
                var zoneSelectionZip = Path.Combine(docProcess.AttachmentWorkingFolder, "Z.zip");
                // Z.zip is built first because it is one of the files packed into the outer zip.
                GenerateZoneSelectionStateZip(zoneSelectionZip, docProcess.ZoneSelectionWorkingFolder);
                files.Add(zoneSelectionZip);
            }
            else
            {
                string metaDataPath = Path.Combine(docProcess.AttachmentWorkingFolder, "document.json");
                // In unpacking mode, the document itself is written to document.json through
                // Crypto.SerializeWorkflowDocument and packed in place of the zone-selection zip.
                Crypto.SerializeWorkflowDocument(metaDataPath, doc);
                files.Add(metaDataPath);
            }

            // Only the first media is read; each page adds its thumbnail when one is set and
            // always adds its page file.
            foreach (var validationPage in doc.Media[0].ValidationPages)
            {
                if (!string.IsNullOrEmpty(validationPage.Thumbnail))
                {
                    files.Add(validationPage.Thumbnail);
                }
                files.Add(validationPage.FileName);
            }

            GenerateProcessStateZip(metadataZip, files);
            return metadataZip;
        }

        private string GenerateProcessStateZip(string zipFileName, List<string> files)
        {
            try
            {
                _progress.Report(new ProgressMessage("Generating document state zip: " + zipFileName, _processId));
                var packager = new Packager(_progress, _processId, _ct);
                packager.GenerateZipFromFiles(zipFileName, files);
                return zipFileName;
            }
            catch (Exception e) //NOSONAR
            {
                _progress.Report(new ProgressMessage("Error generating document state zip: " + e.Message, _processId, ProgressTypes.Warning));
                // Any packaging error is reported as a warning and rethrown as a plain Exception
                // carrying the original message.
                throw new Exception("Error generating document state zip: " + e.Message);
            }
        }
        private string GenerateZoneSelectionStateZip(string zipFileName, string zoneSelectionDir)
        {
            try
            {
                _progress.Report(new ProgressMessage("Generating document state zip: " + zipFileName, _processId));
                // An existing Z.zip from an earlier call is deleted before the folder is zipped
                // again.
                if (File.Exists(zipFileName))
                {
                    File.Delete(zipFileName);
                }
                var packager = new Packager(_progress, _processId, _ct);
                packager.GenerateZipFromFolder(zoneSelectionDir, zipFileName);
                return zipFileName;
            }
            catch (Exception e) //NOSONAR
            {
                _progress.Report(new ProgressMessage("Error generating zoneselection state zip: " + e.Message, _processId, ProgressTypes.Warning));
                throw new Exception("Error generating zoneselection state zip: " + e.Message);
            }
        }

    }
}

/*
 * Builds preview downloads for the zone-selection batch view model and streams them to the
 * browser. There are four kinds: a preview PDF for the current document, an Excel inventory, a zip
 * of numbered per-document previews, and a test package holding serialized documents, source PDFs
 * and previews. Every method works through the parent view model in _vm, using its documents,
 * settings, process folders, logger, spinner and error reporting. Each method runs its permission
 * or selection check, then any save, then takes the shared IsOperationRunning flag and builds
 * files inside Task.Run. It then hands the result to the JS function downloadFileFromStream and
 * deletes its temporary files. Working paths are remapped by replacing the session working folder
 * with the folder three levels above an object path.
 */
using Microsoft.JSInterop;
using Brateria.Enterprise.Activities.ExtInfoExport;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
using System.Reflection;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Exports;

/// <summary>
/// Handles all export and preview-download logic for the ZoneSelection ViewModel.
/// Operates on the parent VM via an internal reference.
/// </summary>
internal sealed class ZoneSelectionExportService
{
    /// <summary>
    /// Parent view model that holds all state these methods share: the document list, process,
    /// settings, the running flag, the cancellation source and the UI services.
    /// </summary>
    private readonly ZoneSelectionBatchViewModel _vm;

    /// <summary>
    /// Keeps only the reference to the parent view model; nothing else is set up here.
    /// </summary>
    internal ZoneSelectionExportService(ZoneSelectionBatchViewModel vm)
    {
        _vm = vm;
    }

    #region DownloadPreviewDoc

    /// <summary>
    /// Generates a zone-removed preview of the current document and downloads it as
    /// "&lt;UserFileName&gt;.pdf".
    /// </summary>
    internal async Task DownloadPreviewDoc(IJSRuntime js)
    {
        // Without the ZsPreviews claim the method returns with no message.
        if (!_vm.HasGeneralClaim(Common.ClaimTypesGeneral.ZsPreviews))
        {
            return;
        }

        try
        {
            // Saves every document of the current batch before generating anything. Any exception
            // from the save is discarded and the preview still goes ahead.
            await _vm.BatchSaveAsync(
                objectPath: _vm.CurrentExternalObjectPath,
                processId: _vm.DocProcess.ProcessId,
                useTask: true,
                docs: _vm.Documents.ToList());
        }
        catch (Exception)
        {
            //ignore
        }

        // The flag is checked only after the save, so a second call while another operation runs
        // still saves and then returns here with no message.
        if (_vm.IsOperationRunning)
        {
            return;
        }

        _vm.IsOperationRunning = true;

        try
        {
            // Stays empty when there is no current document or generation fails, which leads to
            // the "no zones" error further down.
            string filePreview = "";

            if (_vm.CurrentDocument != null)
            {

                // Read before the worker starts so the error log can name the file even when
                // generation fails.
                string fileNameOrg = _vm.ImageViewerViewModel.CurrentMedium.FileName;
                _vm.LogInformation("Start DownloadPreviewDoc " + fileNameOrg);

                _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_PreviewDoc_Generating"), 500);
                try
                {

                    await Task.Run(() =>
                    {
                        // Folder three levels above the current object path, lowercased. For
                        // "c:\w\b1\x\y\batch.json", GetParent gives "c:\w\b1\x\y", and the two
                        // Parent steps lead to "c:\w\b1".
                        string sessionWorkspace = System.IO.Directory.GetParent(_vm.CurrentExternalObjectPath).Parent.Parent.FullName.ToLower();

                        var orgfileName = _vm.CurrentDocument.Document.Media[0].FileName;
                        // Outside dossier-manager mode, the session working folder inside the
                        // media path is replaced by the workspace above. Because ToLower runs
                        // first, the whole resulting path is lowercase.
                        if (!_vm.IsOriginDossierManager)
                        {
                            _vm.CurrentDocument.Document.Media[0].FileName = _vm.CurrentDocument.Document.Media[0].FileName
                                                                    .ToLower()
                                                                    .Replace(_vm.DocProcess.SessionWorkingFolder.ToLower(),
                                                                            sessionWorkspace);
                        }

                        // A fresh ZoneRemover is built for each call with a null first argument,
                        // zero and no cancellation. GeneratePreviews returns the path of the
                        // preview file it produced.
                        var zoneRemover = new ZoneRemover(null, 0, System.Threading.CancellationToken.None);
                        filePreview = zoneRemover.GeneratePreviews(_vm.CurrentDocument.Document, (int)_vm.Settings.ValidConfidenceLevel);
                        // Once the preview is generated, the original media file name is put back
                        // on the document.
                        _vm.CurrentDocument.Document.Media[0].FileName = orgfileName;

                    });

                }
                catch (UnauthorizedAccessException uae)
                {
                    _vm.LogError(uae, "Error generating preview  '" + fileNameOrg + "'");
                    _vm.SendError("Message_Error_GeneratingPreview");
                }
                catch (Exception ex)
                {
                    _vm.LogError(ex, "Error downloading Preview");
                    _vm.SendError("Message_Error_GeneratingPreview");
                }
            }

            // Hidden here so the spinner is gone before the download starts; the finally block
            // hides it again on every path.
            _vm.SpinnerService?.Hide();
            // The download only runs when a path came back and the file actually exists on disk.
            if (!string.IsNullOrWhiteSpace(filePreview) && System.IO.File.Exists(filePreview))
            {
                var fileInfo = new System.IO.FileInfo(filePreview);
                var bufferSize = fileInfo.Length;

                // The FileStream and DotNetStreamReference are disposed when the try block ends,
                // after the JS call has finished streaming.
                using var fileStream = new System.IO.FileStream(filePreview, System.IO.FileMode.Open);
                using var streamRef = new DotNetStreamReference(stream: fileStream);

                // The browser file is named after the document's UserFileName plus ".pdf", and the
                // call can be cancelled through the view model's token.
                await js.InvokeVoidAsync("downloadFileFromStream", _vm.Cts.Token, _vm.CurrentDocument.Document.UserFileName + ".pdf", streamRef);
            }
            else
            {
                // Reached both when no preview path came back and when the returned path does not
                // exist.
                _vm.LogError(null, "Could not find preview doc");
                _vm.SendError("Message_Error_GeneratingPreview_NoZones");
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the inner generation block, such as opening the file or the
            // JS call.
            _vm.LogError(ex, "Error downloading Preview");
            _vm.SendError("Message_Error_GeneratingPreview");
        }
        finally
        {
            // Always resets the running flag so later operations are not blocked after an error.
            _vm.SpinnerService?.Hide();
            _vm.IsOperationRunning = false;
        }
    }

    #endregion DownloadPreviewDoc

    #region DownloadPreviewCsv

    /// <summary>
    /// Builds an Excel inventory of the process, or only of the bulk-selected documents when
    /// useSelection is true. It downloads the file and then deletes it.
    /// </summary>
    internal async Task DownloadPreviewCsv(IJSRuntime js, bool useSelection = false)
    {
        // The selection is checked before the running flag, so an empty selection is reported even
        // while another operation is running.
        if (useSelection)
        {
            if (!_vm.Documents.Any(d => d.IsSelectedForBulkOperation))
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }
        }

        // This method does not save documents first, unlike the preview and test-export methods.
        if (_vm.IsOperationRunning)
        {
            return;
        }

        _vm.IsOperationRunning = true;

        try
        {
            string attFolder = _vm.DocProcess.AttachmentWorkingFolder;

            // The attachment folder is remapped just like media paths. The session working folder
            // prefix becomes the lowercased folder three levels above the current object path.
            string sessionWorkspace = System.IO.Directory.GetParent(_vm.CurrentExternalObjectPath).Parent.Parent.FullName.ToLower();
            attFolder = attFolder.ToLower()
                                  .Replace(_vm.DocProcess.SessionWorkingFolder.ToLower(),
                                          sessionWorkspace);


            // Set inside the worker lambda and read afterwards; it stays null if CreateExcelFile
            // never returns.
            string csvFileName = null;

            _vm.LogInformation("Start DownloadPreviewCsv");

            _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_PreviewCsv_Generating"), 500);

            await Task.Run(() =>
            {
                // A new database context is created for each run and disposed in the finally block
                // below.
                SqlDbContext sqlDbContext = _vm.SqlDbContextFactory.CreateDbContext();

                try
                {
                    // The exporter is given an empty progress reporter, the process id and no
                    // cancellation, plus a new FieldPopulator.
                    var extInfoExporter = new ExtInfoExporter(new Progress<Brateria.Enterprise.Common.Structures.ProgressMessage>(), _vm.ProcessId, CancellationToken.None)
                    {
                        FieldPop = new FieldPopulator(),
                    };

                    ExtInfoExportSettings settings = null;
                    // Configured export settings are used, through ObjectCopier.Clone, only when
                    // they exist and are not marked default. Otherwise new settings are built with
                    // a logo file taken from the executing assembly's directory.
                    if (_vm.Settings.XlsExportSettings is not null && !_vm.Settings.XlsExportSettings.IsDefault)
                    {
                        settings = ObjectCopier.Clone(_vm.Settings.XlsExportSettings) as ExtInfoExportSettings;
                    }
                    else
                    {
                        //Init for manual mode
                        settings = new ExtInfoExportSettings
                        {
                            ArchiveXlsSettings =
                            {
                                LogoFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ExtInfoExportLogo.png")
                            }
                        };
                    }

                    //overrule if generating preview
                    settings.Overwrite = true;
                    // These overrides apply in both cases: overwrite on, output in the remapped
                    // attachment folder, name "Inventaris_<ProcessId>", and not added to the
                    // document collection.
                    settings.ArchiveXlsSettings.ArchiveFolder = attFolder;
                    settings.ArchiveXlsSettings.FileName = "Inventaris_" + _vm.ProcessId.ToString();
                    settings.ArchiveXlsSettings.AddToDocCollection = false;

                    // The boolean after the db context passes useSelection. The confidence level
                    // is truncated to an int, as for the previews.
                    csvFileName = extInfoExporter.CreateExcelFile(_vm.DocProcess, settings, sqlDbContext, useSelection, false, (int)_vm.Settings.ValidConfidenceLevel);
                    _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Save"));
                }
                catch (Exception ex)
                {
                    _vm.LogError(ex, "Error downloading Preview csv");
                    // Logged here and rethrown, so the outer catch logs again and sends the CSV
                    // error message.
                    throw;
                }
                finally
                {
                    // The context is disposed whether the export succeeds or throws.
                    sqlDbContext?.Dispose();
                }
            });
            _vm.SpinnerService?.Hide();

            // The download is skipped when no file name came back or the file is missing; cleanup
            // still runs afterwards.
            if (!string.IsNullOrWhiteSpace(csvFileName) && System.IO.File.Exists(csvFileName))
            {
                _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Download"));

                using var fileStream = new System.IO.FileStream(csvFileName, System.IO.FileMode.Open);
                using var streamRef = new DotNetStreamReference(stream: fileStream);

                await js.InvokeVoidAsync("downloadFileFromStream", _vm.Cts.Token, System.IO.Path.GetFileName(csvFileName), streamRef);
            }

            //Cleanup
            _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Cleanup"));
            // File.Exists returns false for a null name, so this delete is skipped when no file
            // was created.
            if (System.IO.File.Exists(csvFileName))
            {
                System.IO.File.Delete(csvFileName);
            }

            _vm.LogDebug("End DownloadPreviewCsv");
        }
        catch (Exception ex)
        {
            // Covers the rethrown export failure as well as stream and JS errors.
            _vm.LogError(ex, "Error downloading Preview csv");
            _vm.SendError("Message_Error_GeneratingPreviewCsv");
        }
        finally
        {
            _vm.SpinnerService?.Hide();
            _vm.IsOperationRunning = false;
        }
    }

    #endregion DownloadPreviewCsv

    #region DownloadPreviewBatch

    /// <summary>
    /// Zips preview PDFs of all documents, or of the bulk-selected ones when useSelection is true.
    /// Above DownloadMaxSize megabytes, the zip is downloaded in parts only after the user
    /// confirms.
    /// </summary>
    internal async Task DownloadPreviewBatch(IJSRuntime js, bool useSelection = false)
    {
        if (!_vm.HasGeneralClaim(Common.ClaimTypesGeneral.ZsPreviews))
        {
            return;
        }

        try
        {
            // Same save-before-generate step as the single preview; any save exception is
            // discarded.
            await _vm.BatchSaveAsync(
                objectPath: _vm.CurrentExternalObjectPath,
                processId: _vm.DocProcess.ProcessId,
                useTask: true,
                docs: _vm.Documents.ToList());
        }
        catch (Exception)
        {
            //ignore
        }

        // As in the single preview, the guard comes after the save.
        if (_vm.IsOperationRunning)
        {
            return;
        }

        _vm.IsOperationRunning = true;

        // Hold the document and index of the document currently being exported so that any failure can be attributed to a specific document in the log and in the user-facing error popup.
        Common.Structures.WorkflowDocument intermediateExportDocument = null;
        // Nullable so that "no document being processed" can be told apart from a real 1-based
        // index.
        int? intermediateExportDocumentIndex = null;
        string intermediateExportDocumentPath = null;

        try
        {
            string attFolder = _vm.DocProcess.AttachmentWorkingFolder;

            // Remaps the attachment folder to the workspace three levels above the current object
            // path, as in the CSV export.
            string sessionWorkspace = System.IO.Directory.GetParent(_vm.CurrentExternalObjectPath).Parent.Parent.FullName.ToLower();
            attFolder = attFolder.ToLower()
                                  .Replace(_vm.DocProcess.SessionWorkingFolder.ToLower(),
                                          sessionWorkspace);

            // Zip name order: the current folder name, else the current file name, else the
            // process id, always placed in the remapped attachment folder.
            string zipFileName = System.IO.Path.Combine(attFolder, _vm.DocProcess.ProcessId + ".zip");
            if (_vm.DocProcess.CurrentFolder is not null)
            {
                zipFileName = System.IO.Path.Combine(attFolder, _vm.DocProcess.CurrentFolder.Name + ".zip");
            }
            else if (_vm.DocProcess.CurrentFile is not null)
            {
                zipFileName = System.IO.Path.Combine(attFolder, _vm.DocProcess.CurrentFile.Name + ".zip");
            }

            _vm.LogInformation("Start DownloadPreviewBatch:  " + zipFileName);
            // Collects the numbered per-document PDFs so they can be zipped and deleted later.
            List<string> Files = [];
            if (_vm.CurrentDocument != null)
            {
                _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_PreviewBatch_Generating"), 500);
                await Task.Run(() =>
                    {
                        var zoneRemover = new ZoneRemover(null, 0, System.Threading.CancellationToken.None);
                        var docIndex = 1;
                        // The selection filter is used only when useSelection is true and at least
                        // one document is checked. Otherwise every document is exported.
                        bool useCustomSelection = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
                        if (!useSelection)
                        {
                            useCustomSelection = false;
                        }

                        // Returning here leaves only the lambda. No zip is built, so the later
                        // File.Exists check decides whether anything is downloaded.
                        if (useSelection && !useCustomSelection)
                        {
                            _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                            return;
                        }

                        // Documents are handled in list order, and docIndex counts only the
                        // exported ones. With the second and fifth documents selected, they become
                        // files 1 and 2.
                        foreach (var treeDocument in _vm.Documents)
                        {
                            if (!useCustomSelection || treeDocument.IsSelectedForBulkOperation)
                            {
                                _vm.Cts.Token.ThrowIfCancellationRequested();

                                // Track the document being exported before attempting any potentially-failing operations, so that the log/popup can identify exactly which document failed.
                                intermediateExportDocument = treeDocument.Document;
                                // IndexOf gives the position in the full list, so in the example
                                // above the error would name document 5, not 2.
                                intermediateExportDocumentIndex = _vm.Documents.IndexOf(treeDocument) + 1; // 1-based for human readability
                                intermediateExportDocumentPath = treeDocument.Document.Media.FirstOrDefault()?.FileName ?? "<not available>";

                                // Recomputed for each document from the same current object path,
                                // so the value is the same every time.
                                string documentWorkspace = System.IO.Directory.GetParent(_vm.CurrentExternalObjectPath).Parent.Parent.FullName.ToLower();
                                var fileName = treeDocument.Document.Media[0].FileName;
                                // The tracked path is replaced with the remapped, lowercased media
                                // path, so a failure reports the path actually used for
                                // generation.
                                intermediateExportDocumentPath = treeDocument.Document.Media[0].FileName
                                                                        .ToLower()
                                                                        .Replace(_vm.DocProcess.SessionWorkingFolder.ToLower(),
                                                                                documentWorkspace);
                                treeDocument.Document.Media[0].FileName = intermediateExportDocumentPath;
                                string filePreview;
                                // The finally block puts the original file name back even when
                                // GeneratePreviews throws, before the exception reaches the outer
                                // catch.
                                try
                                {
                                    filePreview = zoneRemover.GeneratePreviews(treeDocument.Document, (int)_vm.Settings.ValidConfidenceLevel);                               
                                }
                                finally
                                {
                                    treeDocument.Document.Media[0].FileName = fileName;
                                }
                                string fileName2 = "";
                                // A non-null preview is moved, overwriting any existing file, to a
                                // name built from docIndex and the UserFileName in the preview's
                                // own folder.
                                if (filePreview != null)
                                {                                    
                                    fileName2 = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePreview), docIndex.ToString("{00000}") + "_" + treeDocument.Document.UserFileName + ".pdf");
                                    System.IO.File.Move(filePreview, fileName2, true);                                    
                                }
                                else
                                {
                                    // With no preview, the source file is copied under the same
                                    // kind of name next to the original media file.
                                    fileName2 = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(treeDocument.Document.Media[0].FileName),docIndex.ToString("{00000}") + "_" + treeDocument.Document.UserFileName + ".pdf");
                                    System.IO.File.Copy(treeDocument.Document.Media[0].FileName, fileName2, true);
                                }
                                Files.Add(fileName2);
                                docIndex++;
                                _vm.LogDebug("Add file {@objectpath}", new { objectpath = fileName2 });

                                // Clear tracking after successful export — failure attribution should not leak into any subsequent, successful document export.
                                intermediateExportDocument = null;
                                intermediateExportDocumentIndex = null;
                                intermediateExportDocumentPath = null;
                            }
                        }

                        // Zip
                        _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Save"));
                        // An existing zip of the same name is deleted first so GenerateZip starts
                        // from nothing.
                        if (System.IO.File.Exists(zipFileName))
                        {
                            System.IO.File.Delete(zipFileName);
                        }
                        _vm.Cts.Token.ThrowIfCancellationRequested();
                        // Only the files collected in Files go into the zip.
                        _vm.ZipHandlingService.GenerateZip(zipFileName, Files);
                    });
            }

            if (!string.IsNullOrWhiteSpace(zipFileName) && System.IO.File.Exists(zipFileName))
            {
                var fileInfo = new System.IO.FileInfo(zipFileName);
                var bufferSize = fileInfo.Length;

                // DownloadMaxSize is in megabytes, so the limit in bytes is DownloadMaxSize * 1024
                // * 1024.
                if (bufferSize > Common.Global.DownloadMaxSize * 1024 * 1024)
                {
                    // Extra modal message use lock
                    _vm.ModalService.ShowPopupConfirm(_vm.GetTranslation("Confirm_LargeDownload_Title"), _vm.GetTranslation("Confirm_LargeDownload_Message"), async () =>
                    {
                        //To lock from doubleclick
                        if (_vm.IsOperationRunning)
                        {
                            return;
                        }

                        // The outer method returns right after showing the popup, and its finally
                        // clears the flag. This callback therefore takes the flag again and checks
                        // it first, so a double click cannot start two runs.
                        _vm.IsOperationRunning = true;

                        _vm.LogInformation("DownloadPreviewBatch: Starting creation parts");
                        try
                        {
                            // Estimated part count uses integer division plus one. For a 250 MB
                            // zip and a 100 MB part size, 250 / 100 = 2, so 3 is shown.
                            _vm.SpinnerService.Show(string.Format(_vm.GetTranslation("Message_Spinner_Download_CreateParts"), (bufferSize / (Common.Global.DownloadPartSize * 1024 * 1024)) + 1), 500);

                            // Delay to allow spinner update to finish
                            await Task.Delay(1000);
                            _vm.SpinnerService.Update(string.Format(_vm.GetTranslation("Message_Spinner_Download_CreateParts"), (bufferSize / (Common.Global.DownloadPartSize * 1024 * 1024)) + 1));
                            // SplitZipFile returns the paths of the part files it wrote, each at
                            // most DownloadPartSize megabytes.
                            var segmentsCreated = await ZipHandlingService.SplitZipFile(zipFileName, Common.Global.DownloadPartSize * 1024 * 1024);
                            _vm.LogInformation("DownloadPreviewBatch: Starting download parts");
                            // Parts are streamed one at a time in order. Each one waits for the
                            // previous JS call and is not cancelled by the view model's token.
                            for (var i = 0; i < segmentsCreated.Count; i++)
                            {
                                // Delay to allow spinner update to finish
                                await Task.Delay(500);

                                _vm.SpinnerService.Show(string.Format(_vm.GetTranslation("Message_Spinner_Download_DownloadParts"), i + 1, segmentsCreated.Count), 500);
                                using var fileStream = new System.IO.FileStream(segmentsCreated[i], System.IO.FileMode.Open);
                                using var streamRef = new DotNetStreamReference(stream: fileStream);

                                await js.InvokeVoidAsync("downloadFileFromStream", CancellationToken.None, System.IO.Path.GetFileName(segmentsCreated[i]), streamRef);
                            }
                            _vm.LogInformation("DownloadPreviewBatch: Finished download parts");

                            // Cleanup: wait a little for the browser to finish writing the segments before deleting the files.
                            _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Cleanup"));
                            // Waits four seconds after the last part, then deletes the parts, the
                            // full zip and every numbered preview PDF.
                            await Task.Delay(4000);
                            for (var i = 0; i < segmentsCreated.Count; i++)
                            {
                                if (System.IO.File.Exists(segmentsCreated[i]))
                                {
                                    System.IO.File.Delete(segmentsCreated[i]);
                                }
                            }

                            if (System.IO.File.Exists(zipFileName))
                            {
                                System.IO.File.Delete(zipFileName);
                            }

                            foreach (var file in Files)
                            {
                                if (System.IO.File.Exists(file))
                                {
                                    System.IO.File.Delete(file);
                                }
                            }
                        }
                        catch (OperationCanceledException oce)
                        {
                            _vm.LogError(oce, "DownloadPreviewBatch : Cancelled");
                        }
                        catch (Exception ex)
                        {
                            _vm.LogError(ex, "Error downloading Preview");
                            _vm.SendError("Message_Error_GeneratingPreview");
                        }
                        finally
                        {
                            _vm.SpinnerService?.Hide();
                            _vm.IsOperationRunning = false;
                        }

                    }, true, false, false, false);

                    // Ends the outer method while the popup is still open; files for this path are
                    // deleted only inside the confirm callback.
                    return;
                }
                else
                {
                    // Small enough to send as one file, so it is streamed directly and the
                    // temporary files are deleted afterwards.
                    _vm.LogInformation("DownloadPreviewBatch: Starting download full");
                    _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Download"));

                    using var fileStream = new System.IO.FileStream(zipFileName, System.IO.FileMode.Open);
                    using var streamRef = new DotNetStreamReference(stream: fileStream);

                    await js.InvokeVoidAsync("downloadFileFromStream",  _vm.Cts.Token, System.IO.Path.GetFileName(zipFileName), streamRef);
                    _vm.LogInformation("DownloadPreviewBatch: Finished download full");                
                    // Cleanup
                    _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Cleanup"));
                    if (System.IO.File.Exists(zipFileName))
                    {
                        System.IO.File.Delete(zipFileName);
                    }

                    foreach (var file in Files)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }

                _vm.LogInformation("End DownloadPreviewBatch");
                // Waits four seconds before the finally block hides the spinner and clears the
                // running flag.
                await Task.Delay(4000);
            }
        }
        catch (OperationCanceledException oce)
        {
            // Cancellation, including ThrowIfCancellationRequested in the worker, is only logged;
            // the user gets no error popup.
            _vm.LogError(oce, "DownloadPreviewBatch : Cancelled");
        }
        catch (Exception ex)
        {
            // Tracking is non-null only when a document failed mid-export, because each success
            // clears it. Errors in zipping or downloading fall through to the generic message.
            if (intermediateExportDocument is not null)
            {
                _vm.LogError(ex, $"Error generating intermediate export for ZoneSelection document '{intermediateExportDocumentIndex}' (document ID '{intermediateExportDocument.DocumentId}') at '{intermediateExportDocumentPath}'");
                // The 1-based document index is passed as a message argument so the popup can name
                // the failing document.
                _vm.SendError("Message_Error_GeneratingPreview_Document", new[] { intermediateExportDocumentIndex.ToString() });
            }
            else
            {
                _vm.LogError(ex, "Error downloading Preview");
                _vm.SendError("Message_Error_GeneratingPreview");
            }
        }
        finally
        {
            // Runs also when the large-download popup was shown, so the callback starts with the
            // flag cleared.
            _vm.SpinnerService?.Hide();
            _vm.IsOperationRunning = false;
        }
    }

    #endregion DownloadPreviewBatch

    #region DownloadTestExportBatch

    /// <summary>
    /// Builds a test package of the bulk-selected docs: a serialized document, the source PDF
    /// and the preview per document, zipped and downloaded.
    /// </summary>
    internal async Task DownloadTestExportBatch(IJSRuntime js)
    {
        // Determine which documents to export: only checked ones.
        List<TreeDocumentViewModel> selectedDocuments = _vm.Documents.Where(document => document.IsSelectedForBulkOperation).ToList();
        // Only checked documents are exported. With none checked, an error is sent before any save
        // or lock.
        if (!selectedDocuments.Any())
        {
            _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
            return;
        }

        try
        {
            // In dossier-manager mode each selected document is saved with its own origin process
            // id.
            if (_vm.IsOriginDossierManager)
            {
                // Bulk selection may span multiple batches; save each selected document into its own batch.
                foreach (TreeDocumentViewModel document in selectedDocuments)
                {
                    string archiveXmlPath = document.OrgObjectPath;
                    // The save target is the batch.json in the same directory as the document's
                    // origin object path, unless that path already points at batch.json (compared
                    // case-insensitively).
                    if (!System.IO.Path.GetFileName(archiveXmlPath).Equals("batch.json", StringComparison.OrdinalIgnoreCase))
                    {
                        archiveXmlPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(archiveXmlPath), "batch.json");
                    }

                    // preserveBulkSelection keeps the checked state during these per-document
                    // saves.
                    await _vm.BatchSaveAsync(
                        objectPath: archiveXmlPath,
                        processId: document.OrgProcessId,
                        useTask: true,
                        docs: new List<TreeDocumentViewModel> { document },
                        preserveBulkSelection: true);
                }
            }
            else
            {
                await _vm.BatchSaveAsync(
                    objectPath: _vm.CurrentExternalObjectPath,
                    processId: _vm.DocProcess.ProcessId,
                    useTask: true,
                    docs: _vm.Documents.ToList());
            }
        }
        catch (Exception ex)
        {
            // Unlike the preview methods, save failures are logged, but the export still
            // continues.
            _vm.LogError(ex, "Error saving before DownloadTestExportBatch");
        }

        // As in the other exports, the running-flag check comes after the save.
        if (_vm.IsOperationRunning)
        {
            return;
        }

        _vm.IsOperationRunning = true;
        string zipFolder = null;

        try
        {
            string currentObjectPath = _vm.CurrentExternalObjectPath;
            string attFolder = _vm.DocProcess.AttachmentWorkingFolder;
            string sessionWorkingFolder = _vm.DocProcess.SessionWorkingFolder;

            string pathBatch = "";
            // Both branches derive pathBatch as the lowercased folder three levels above an object
            // path. The first selected document's origin path is used in dossier-manager mode.
            if (_vm.IsOriginDossierManager)
            {
                // Dossier manager: the export is placed relative to the batch of the first selected document.
                currentObjectPath = selectedDocuments[0].OrgObjectPath;
                pathBatch = System.IO.Directory.GetParent(currentObjectPath).Parent.Parent.FullName.ToLower();
                // In dossier-manager mode the attachment folder becomes "<pathBatch>\0\A", and
                // pathBatch itself becomes the session working folder used for remapping.
                attFolder = pathBatch + "\\0\\A";
                sessionWorkingFolder = pathBatch;
            }
            else
            {
                // Otherwise the normal attachment folder is remapped from the session working
                // folder onto pathBatch.
                pathBatch = System.IO.Directory.GetParent(currentObjectPath).Parent.Parent.FullName.ToLower();
                attFolder = attFolder.ToLower().Replace(_vm.DocProcess.SessionWorkingFolder.ToLower(), pathBatch);
            }

            // Same naming order as the preview batch, except the fallback id comes from
            // _vm.ProcessId.
            string zipFileName = System.IO.Path.Combine(attFolder, _vm.ProcessId + ".zip");
            if (_vm.DocProcess.CurrentFolder is not null)
            {
                zipFileName = System.IO.Path.Combine(attFolder, _vm.DocProcess.CurrentFolder.Name + ".zip");
            }
            else if (_vm.DocProcess.CurrentFile is not null)
            {
                zipFileName = System.IO.Path.Combine(attFolder, _vm.DocProcess.CurrentFile.Name + ".zip");
            }

            _vm.LogInformation("Start DownloadTestExportBatch:  " + zipFileName);
            List<string> Files = [];
            if (_vm.CurrentDocument != null)
            {
                _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_PreviewBatch_Generating"), 500);
                await Task.Run(() =>
                {
                    var zoneRemover = new ZoneRemover(null, 0, System.Threading.CancellationToken.None);
                    var docIndex = 1;
                    // A uniquely named GUID folder under the attachment folder holds all package
                    // files. The whole folder is zipped and later deleted recursively.
                    zipFolder = Path.Combine(attFolder, Guid.NewGuid().ToString());
                    Directory.CreateDirectory(zipFolder);
                    foreach (var treeDocument in selectedDocuments)
                    {
                        _vm.Cts.Token.ThrowIfCancellationRequested();

                        // In dossier-manager mode the workspace comes from each document's own
                        // origin path; otherwise it comes from the shared current object path.
                        string sessionWorkspace = _vm.IsOriginDossierManager
                            ? treeDocument.OrgObjectPath
                            : currentObjectPath;
                        sessionWorkspace = System.IO.Directory.GetParent(sessionWorkspace).Parent.Parent.FullName.ToLower();
                        var fileName = treeDocument.Document.Media[0].FileName;
                        string filePreview;
                        try
                        {
                            // Only outside dossier-manager mode is the media path rewritten;
                            // dossier documents keep their stored path.
                            if (!_vm.IsOriginDossierManager)
                            {
                                treeDocument.Document.Media[0].FileName = treeDocument.Document.Media[0].FileName
                                            .ToLower()
                                            .Replace(sessionWorkingFolder.ToLower(),
                                                    sessionWorkspace);
                            }

                            filePreview = zoneRemover.GeneratePreviews(treeDocument.Document, (int)_vm.Settings.ValidConfidenceLevel);

                            // Export the test package: the serialized document and its source pdf.
                            var wfdFileName = Path.Combine(zipFolder, $"{docIndex:D4}.wfd");
                            // Serialization runs before the finally block restores the name, so
                            // outside dossier-manager mode the .wfd holds the remapped, lowercased
                            // media path. D4 numbering gives names like 0003.wfd for the third
                            // document.
                            Common.Crypto.SerializeWorkflowDocument(wfdFileName, treeDocument.Document);
                            // Copies the source from the saved, unrewritten file name. There is no
                            // overwrite flag, and the fresh GUID folder has no earlier files.
                            File.Copy(fileName, Path.Combine(zipFolder, $"{docIndex:D4}.pdf"));
                        }
                        finally
                        {
                            // Restores the media file name even when preview, serialization or
                            // copy throws.
                            treeDocument.Document.Media[0].FileName = fileName;
                        }
                        // The preview is stored as "NNNN_preview.pdf" next to the matching .wfd
                        // and .pdf.
                        string fileName2 = Path.Combine(zipFolder, docIndex.ToString("D4") + "_preview.pdf");
                        if (filePreview != null)
                        {                            
                            File.Move(filePreview, fileName2, true);                           
                        }
                        else
                        {                            
                            File.Copy(treeDocument.Document.Media[0].FileName, fileName2, true);
                        }
                        Files.Add(fileName2);
                        docIndex++;
                        _vm.LogDebug("Add file {@objectpath}", new { objectpath = fileName2 });
                    }

                    // Zip
                    _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Save"));
                    if (File.Exists(zipFileName))
                    {
                        File.Delete(zipFileName);
                    }
                    _vm.Cts.Token.ThrowIfCancellationRequested();
                    // Zips the whole GUID folder, so the .wfd and source .pdf files are included
                    // along with the previews in Files.
                    _vm.ZipHandlingService.GenerateZipFromFolder(zipFileName, zipFolder);
                });
            }

            // This export is always downloaded as one file; there is no size check or splitting.
            if (!string.IsNullOrWhiteSpace(zipFileName) && System.IO.File.Exists(zipFileName))
            {
                _vm.LogInformation("DownloadPreviewBatch: Starting download full");
                _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Download"));

                using var fileStream = new System.IO.FileStream(zipFileName, System.IO.FileMode.Open);
                using var streamRef = new DotNetStreamReference(stream: fileStream);

                await js.InvokeVoidAsync("downloadFileFromStream", _vm.Cts.Token, System.IO.Path.GetFileName(zipFileName), streamRef);
                _vm.LogInformation("DownloadPreviewBatch: Finished download full");
                // Cleanup
                _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Cleanup"));
                if (System.IO.File.Exists(zipFileName))
                {
                    System.IO.File.Delete(zipFileName);
                }

                foreach (var file in Files)
                {
                    if (System.IO.File.Exists(file))
                    {
                        System.IO.File.Delete(file);
                    }
                }

                // Deleting the folder recursively also removes the .wfd and source .pdf files,
                // which are not listed in Files.
                if (!string.IsNullOrWhiteSpace(zipFolder) && Directory.Exists(zipFolder))
                {
                    Directory.Delete(zipFolder, true);
                }

                _vm.LogInformation("End DownloadPreviewBatch");
                // Waits four seconds before the finally block hides the spinner and clears the
                // flag.
                await Task.Delay(4000);
            }
        }
        catch (OperationCanceledException oce)
        {
            _vm.LogError(oce, "DownloadPreviewBatch : Cancelled");
        }
        catch (Exception ex)
        {
            _vm.LogError(ex, "Error downloading Preview");
            _vm.SendError("Message_Error_GeneratingPreview");
        }
        finally
        {
            _vm.SpinnerService?.Hide();
            // The GUID folder is also deleted on failure or cancellation, whenever it was created.
            if (!string.IsNullOrWhiteSpace(zipFolder) && Directory.Exists(zipFolder))
            {
                Directory.Delete(zipFolder, true);
            }
            // Cleared last, after the temporary folder has been deleted.
            _vm.IsOperationRunning = false;
        }
    }

    #endregion DownloadTestExportBatch
}

/*
 * Runs one validation module's session over a single batch: it loads the batch's serialized
 * process data, builds the document tree view models, and later saves, suspends or releases the
 * batch. LoadBatch registers the session with the monitor service and deserializes the batch,
 * preferring a non-empty auto-save file. BatchSuspend and SaveBatchState write the data back
 * through BatchSaveAsync and BatchSaveTask, swap the ".temp" file into place and report the new
 * state. They then either load the next batch or navigate back to the batch collection.
 * IsOperationRunning keeps save and suspend calls from overlapping; LocksAtActionLevel decides
 * which method claims it.
 */
using System.Security.Claims;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.Portal.Data
{
    /// <summary>
    /// TSettings is whatever LoadSettings builds from the loaded process; it is stored in Settings.
    /// </summary>
    public abstract class ModuleBatchViewModel<TSettings> : BaseBatchViewModel where TSettings : class
    {
        /// <summary>
        /// Set at the end of Dispose(bool), so any later call returns at once.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Set before the disconnect suspend in Dispose(bool), so SaveBatchState skips loading the
        /// next batch while the view model is torn down.
        /// </summary>
        private bool _isDisposing;

        /// <summary>
        /// Sent to the monitor service both when the batch is opened and when a process step ends.
        /// </summary>
        protected abstract ActivityTypes ModuleActivityType { get; }

        /// <summary>
        /// Activity type that GetNextProcess searches when the next batch is loaded automatically.
        /// </summary>
        protected abstract ActivityTypes NextBatchActivityType { get; }

        /// <summary>
        /// After an auto-save load, the *.tmp files in this folder are either promoted over their
        /// counterparts or, on the fallback path, deleted.
        /// </summary>
        protected abstract string GetAutoSaveTempFilesFolder(BaseDocumentProcess proc);

        /// <summary>
        /// BatchSaveTask promotes the *.tmp files in this folder before it serializes the process.
        /// </summary>
        protected abstract string GetWorkingFolder(BaseDocumentProcess proc);

        protected abstract TSettings LoadSettings(BaseDocumentProcess proc);

        /// <summary>
        /// Called only on LoadBatch's fallback path, after the auto-save file failed and the
        /// original batch file was reloaded.
        /// </summary>
        protected abstract void SetDocProcessField(BaseDocumentProcess proc);

        protected abstract TreeDocumentViewModel CreateTreeDocumentViewModel(WorkflowDocument doc);

        protected abstract Task MoveToFirstInvalidFieldAsync();

        protected abstract IImageViewerViewModelBase ImageViewerBase { get; }

        /// <summary>
        /// Format string that receives the process id; chosen when a load error message contains
        /// "cannot be found".
        /// </summary>
        protected abstract string BatchNotFoundMessageKey { get; }

        /// <summary>
        /// Used for every other load failure that is not out-of-sync or locked; LoadBatch uses
        /// fixed keys for those two cases.
        /// </summary>
        protected abstract string BatchOpeningMessageKey { get; }

        /// <summary>
        /// Sent by SaveBatchState when the batch state is out of sync.
        /// </summary>
        protected abstract string BatchChangedExternallyMessageKey { get; }

        protected abstract string BatchOpenAlreadyMessageKey { get; }

        /// <summary>
        /// When true, BatchSuspend claims IsOperationRunning; when false, BatchSaveAsync claims it
        /// instead.
        /// </summary>
        protected abstract bool LocksAtActionLevel { get; }

        /// <summary>
        /// Called during disposal after the disconnect suspend, and also on its failure path.
        /// </summary>
        protected abstract void DisposeViewModels();

        public TSettings Settings { get; set; }

        /// <summary>
        /// The auto-save file sits in a folder named after the batch file: for objectPath
        /// "C:\b\batch1.xml" LoadBatch looks for "C:\b\batch1\temp.json".
        /// </summary>
        protected virtual string AutoSaveTempFileName => "temp.json";

        /// <summary>
        /// Passed to ConfigureAwait after BatchSaveAsync in SaveBatchState; with false, the rest of
        /// SaveBatchState may continue off the captured context.
        /// </summary>
        protected virtual bool ContinueOnCapturedContextAfterSave => false;

        /// <summary>
        /// Called by LoadBatch after the locked-batch error message has been set.
        /// </summary>
        protected virtual void OnBatchLockedError()
        {
        }

        /// <summary>
        /// Called by SaveBatchState when removeAutoSave is true; any exception it throws is
        /// swallowed there.
        /// </summary>
        protected virtual void RemoveAutoSaveTempFile(string objectPath)
        {
        }

        /// <summary>
        /// Note passed to BatchSuspend when the view model is disposed; the fallback note is used
        /// if that first suspend throws.
        /// </summary>
        protected virtual string DisconnectNote => "Connection lost";

        protected virtual string DisconnectFallbackNote => "Connection lost";

        /// <summary>
        /// Decides whether the suspend during disposal saves document changes.
        /// </summary>
        protected virtual bool SaveChangesOnDisconnect => false;

        /// <summary>
        /// Runs during disposal after the documents are cleared and before the services and helpers
        /// are released.
        /// </summary>
        protected virtual void OnDisposing()
        {
        }

        /// <summary>
        /// Loading a batch from a xml file
        /// </summary>
        /// <param name="processId">ProcessId from Database</param>
        /// <returns>True if Batch was loaded successfully</returns>
        internal async Task<bool> LoadBatch(int processId)
        {
            // The id is recorded before loading, so GetNextProcess excludes it even if this load
            // fails.
            ProcessId = processId;
            ProcessedIds.Add(processId);

            try
            {
                LogInformation("Start LoadBatch");
                using var serviceScope = ScopeFactory.CreateScope();
                var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                // This timestamp goes to the monitor service here and is refreshed by
                // SaveBatchState after a successful state report.
                ActiveSessionTimestamp = DateTime.Now;
                // The out-of-sync and locked exceptions caught below end the load with an error
                // dialog instead of propagating.
                var process = await svc.LoadBatchExternal(ClaimsGroup, processId, ActiveSessionTimestamp, ModuleActivityType);
                LastProcessNote = process.ProcessNote;
                var objectPath = process.ExternalProcessObjectPath;
                CurrentExternalObjectPath = objectPath;
                ProjectBasePath = Path.Combine(process.Project.Path, "Assemblies");

                // Example: "C:\b\batch1.xml" gives "C:\b\batch1\temp.json".
                var fileAutoSaveTemp = Path.Combine(Path.GetDirectoryName(objectPath), Path.GetFileNameWithoutExtension(objectPath), AutoSaveTempFileName);
                var bLoadTemp = false;

                if (File.Exists(fileAutoSaveTemp))
                {
                    // A zero-length auto-save file counts as absent, and the batch file itself is
                    // loaded.
                    bLoadTemp = new FileInfo(fileAutoSaveTemp).Length > 0;
                }

                // Deserialization and file moves run on a thread pool thread; the code after this
                // await builds the view models.
                await Task.Run(() =>
                {
                    // Load process
                    LogInformation("Loading batch object: " + (bLoadTemp ? fileAutoSaveTemp : objectPath));
                    try
                    {
                        var local_processData = Crypto.DeserializeDocProcess<BaseDocumentProcess>(bLoadTemp ? fileAutoSaveTemp : objectPath);
                        BindDocProcessToProcess(local_processData, process);
                        Settings = LoadSettings(local_processData);
                        DocProcess = local_processData;

                        UpdateObjectPaths(local_processData, objectPath);

                        // After a good auto-save load, each *.tmp file whose counterpart exists
                        // replaces it, e.g. "a.jpg.tmp" becomes "a.jpg"; a .tmp file without a
                        // counterpart is left alone.
                        if (bLoadTemp)
                        {
                            var di = new DirectoryInfo(GetAutoSaveTempFilesFolder(DocProcess));
                            var fis = di.GetFiles("*.tmp");

                            foreach (var fi in fis)
                            {
                                if (File.Exists(fi.FullName.Replace(".tmp", "")))
                                {
                                    File.Delete(fi.FullName.Replace(".tmp", ""));
                                    File.Move(fi.FullName, fi.FullName.Replace(".tmp", ""));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure on the auto-save path reloads the original batch file and
                        // deletes every *.tmp in the auto-save folder, dropping the unsaved edits.
                        // Without an auto-save file, the error is rethrown to the outer catch.
                        if (bLoadTemp)
                        {
                            var local_processData = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objectPath);
                            SetDocProcessField(local_processData);
                            BindDocProcessToProcess(local_processData, process);
                            UpdateObjectPaths(local_processData, objectPath);

                            var di = new DirectoryInfo(GetAutoSaveTempFilesFolder(DocProcess));
                            var fis = di.GetFiles("*.tmp");

                            foreach (var fi in fis)
                            {
                                File.Delete(fi.FullName);
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    LogDebug("Batch loaded");
                });

                // Assign the process tags to the current module
                ((DocumentProcessState)DocProcess).ProcessTag1 = process.ProcessTag1;
                ((DocumentProcessState)DocProcess).ProcessTag2 = process.ProcessTag2;
                ((DocumentProcessState)DocProcess).ProcessTag3 = process.ProcessTag3;
                ((DocumentProcessState)DocProcess).ProcessTag4 = process.ProcessTag4;
                ((DocumentProcessState)DocProcess).ProcessTag5 = process.ProcessTag5;
                ((DocumentProcessState)DocProcess).ProcessTagDescription = process.ProcessTagDescription;

                // The tree is rebuilt from scratch on each load.
                Documents.Clear();

                foreach (var doc in DocProcess.CurrentExportDocuments)
                {
                    Documents.Add(CreateTreeDocumentViewModel(doc));
                }

                // Attached after the list is filled, so the initial adds are not handled.
                Documents.CollectionChanged += Documents_CollectionChanged;
                // The first document with IsExternalProcessValid false becomes current, and the
                // cursor moves to its first invalid field. If there are no documents, First throws
                // and the general catch treats it as a load error.
                var invalidDocVm = Documents.FirstOrDefault(p => !p.Document.IsExternalProcessValid);

                if (invalidDocVm == null)
                {
                    CurrentDocumentViewer = Documents.First();
                }
                else
                {
                    CurrentDocumentViewer = invalidDocVm;
                    await MoveToFirstInvalidFieldAsync();
                }

                StateHasChanged?.Invoke(ViewRegions.All);
                StateHasChanged?.Invoke(ViewRegions.Image);
                LogDebug("End LoadBatch");
            }
            catch (StateOutOfSynchException ex)
            {
                // No monitor service call is made here; the dialog shows the fixed out-of-sync
                // message.
                LogError(ex, "Error batch out of synch");
                IsShowBatchErrorDialog = true;
                if (Localize != null)
                {
                    BatchErrorMessage = Localize["Message_Error_BatchChangedExternally"];
                }
            }
            catch (StateLockedException ex)
            {
                LogError(ex, "Error Batch locked");
                IsShowBatchErrorDialog = true;
                if (Localize != null)
                {
                    BatchErrorMessage = Localize["Message_Error_BatchOpenAlready"];    
                }                
                OnBatchLockedError();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error LoadBatch");
                if (Localize != null)
                {
                    // The message is chosen by the exception text: "cannot be found" selects the
                    // not-found key with the process id.
                    if (ex.Message.Contains("cannot be found"))
                    {
                        BatchErrorMessage = string.Format(Localize[BatchNotFoundMessageKey], processId);
                    }
                    else
                    {
                        BatchErrorMessage = Localize[BatchOpeningMessageKey];     
                    }                    
                }

                // After five seconds the failed step is recorded with
                // LogEndValidationErrorProcess. If that call reports errors, an exception leaves
                // LoadBatch before the dialog flag is set.
                await Task.Delay(5000);

                using var serviceScope = ScopeFactory.CreateScope();
                var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                var r = await svc.LogEndValidationErrorProcess(processId, "Connection lost (Error)", ex.Message);

                if (!r.Succeeded)
                {
                    throw new Exception("LogEndProcessStep error: " + string.Join("; ", r.Errors.Select(p => p.Description)));
                }

                IsShowBatchErrorDialog = true;
            }

            // added to get actual data into the image component
            StateHasChanged?.Invoke(ViewRegions.All);
            StateHasChanged?.Invoke(ViewRegions.Image);

            // Every path that does not throw returns true; load errors reach the page only through
            // IsShowBatchErrorDialog and BatchErrorMessage.
            return true;
        }

        /// <summary>
		/// Add an alternative object to all extraction results without alternatives
        /// </summary>
        protected void GenerateMissingAlternatives()
        {
            // Runs before each save and suspend, so every extraction result group carries at least
            // one alternative when written.
            LogDebug("Get GenerateMissingAlternatives");
            // Generate the missing alternatives objects
            foreach (var att in DocProcess.CurrentExportDocumentsValidation)
            {
                foreach (var group in att.ExtractionResults.Results)
                {
                    // Groups that already have alternatives are untouched, so repeated calls add
                    // nothing more.
                    if (!group.Alternatives.Any())
                    {
                        group.Alternatives.Add(new Alternative() { IsValidationModified = true });
                    }
                }
            }
        }

        /// <summary>
		/// Suspend the batch- saving it and releasing state lock
        /// </summary>
        /// <param name="saveChanges">True for saving attachment changes</param>
        /// <param name="note">Info about why it was suspended</param>
        /// <returns>True, if suspended succesfully</returns>
        internal async Task<bool> BatchSuspend(bool saveChanges, string note = null)
        {
            try
            {
                if (DocProcess != null)
                {
                    // Under action-level locking, a suspend that arrives while another operation
                    // holds the flag returns false without saving.
                    if (LocksAtActionLevel)
                    {
                        if (IsOperationRunning)
                            return false;

                        IsOperationRunning = true;
                    }

                    LogInformation($"Start BatchSuspend {saveChanges} {note}");

                    GenerateMissingAlternatives();
                    // The auto-save file is removed, and the batch state is set to Suspended
                    // whether or not changes are saved.
                    await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Suspended, note, saveChanges, true);

                    LogDebug("End BatchSuspend");

                    if (LocksAtActionLevel)
                    {
                        IsOperationRunning = false;
                    }
                }
            }
            catch (Exception e)
            {
                LogError(e, "Error on Batchsuspending");
                SendError("Message_Error_BatchSuspending");

                if (LocksAtActionLevel)
                {
                    IsOperationRunning = false;
                }
            }
            // True is returned even when DocProcess is null or when an error was caught and
            // reported; false only when the action-level guard is busy.
            return true;
        }

        /// <summary>
		/// Save batch with state information to a xml file
        /// </summary>
        /// <param name="objectPath">Path of the stored batch file</param>
        /// <param name="state">New BatchState</param>
        /// <param name="lastProcessNote">Additional note</param>
        /// <param name="saveDocProcess">True for saving attachment changes</param>
		/// <param name="removeAutoSave">True for deleting temporary file (Auto saving file)</param>
        /// <returns>True, if saved succesfully</returns>
        internal async Task<bool> SaveBatchState(
            string objectPath,
            ActivityStates state,
            string lastProcessNote,
            bool saveDocProcess,
            bool removeAutoSave,
            bool useTask = true)
        {
            LogInformation($"Start SaveBatchState {objectPath} {state} {lastProcessNote} {saveDocProcess} {removeAutoSave} {useTask}");

            try
            {
                // Failures while removing the auto-save file are ignored, so they cannot block the
                // save.
                if (removeAutoSave)
                {
                    RemoveAutoSaveTempFile(objectPath);
                }
            }
            catch (Exception) { }

            try
            {
                using var serviceScope = ScopeFactory.CreateScope();
                IMonitorService svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                DateTime newDateTime = DateTime.Now;

                // only save the batch data if there are changes to save
                if (saveDocProcess)
                {
                    // Rename Temporary files
                    foreach (var att in DocProcess.CurrentExportDocumentsAll)
                    {
                        // Only the first medium of each document is checked; a ".tmp" name is
                        // moved to the name without it, e.g. "scan.pdf.tmp" to "scan.pdf".
                        if (att.Media[0].FileName.EndsWith(".tmp"))
                        {
                            var sNewFileName = att.Media[0].FileName.Replace(".tmp", "");
                            MoveFileWithRetry(att.Media[0].FileName, sNewFileName);
                            att.Media[0].FileName = sNewFileName;
                        }
                    }

                    // Each user is listed once among the validation users.
                    if (!DocProcess.ValidationUsers.Contains(ClaimsGroup.UserDisplayName))
                    {
                        DocProcess.ValidationUsers.Add(ClaimsGroup.UserDisplayName);
                    }

                    // BatchSaveAsync writes CurrentExternalObjectPath + ".temp", and the swap
                    // below expects objectPath + ".temp"; BatchSuspend passes
                    // CurrentExternalObjectPath, so they match. A false result means the save
                    // guard was busy.
                    if (!await BatchSaveAsync(useTask).ConfigureAwait(ContinueOnCapturedContextAfterSave))
                    {
                        return false;
                    }
                }

                // we always save the batch state, no matter whether the attachments changed or not

                // only replace the batch file if the batch data was saved
                if (saveDocProcess)
                {
                    // delete old old backups
                    if (File.Exists(objectPath + ".bck") && File.Exists(objectPath))
                    {
                        // The old backup is deleted only if the batch file also exists. The
                        // current file then becomes ".bck" and the ".temp" file becomes the batch
                        // file, so the previous version survives in ".bck".
                        DeleteFileWithRetry(objectPath + ".bck");
                    }

                    // move current objectpath to ".bck"
                    MoveFileWithRetry(objectPath, objectPath + ".bck");

                    // rename "temp"-file in "master" file
                    MoveFileWithRetry(objectPath + ".temp", objectPath);
                }

                // The state is reported on every call, even when saveDocProcess is false and
                // nothing was written.
                var r = await svc.LogEndProcessStep(DocProcess, state, lastProcessNote, ModuleActivityType);

                if (!r.Succeeded)
                {
                    throw new Exception("LogEndProcessStep error: " + string.Join("; ", r.Errors.Select(p => p.Description)));
                }

                // The session timestamp advances only after the monitor service accepted the state
                // change.
                ActiveSessionTimestamp = newDateTime;
                LogDebug("End SaveBatchState");

                // Try to load next batch
                var loadNextBatchSuccessful = false;
                // Auto-loading is skipped during disposal or when no scope factory is set.
                if (IsAutoLoadNextBatch && ScopeFactory != null && !_isDisposing)
                {
                    using var ssc = ScopeFactory.CreateScope();
                    var scopedSvc = ssc.ServiceProvider.GetService<IMonitorService>();
                    loadNextBatchSuccessful = await TryAutoLoadNextBatchAsync(scopedSvc);
                }

                // With no next batch, the process is dropped and the navigation callback runs;
                // Dispose(bool) clears that callback only after its suspend.
                if (!loadNextBatchSuccessful)
                {
                    // Remove batch and navigate to batch collection
                    DocProcess = null;
                    NavigateToBatchCollection();
                }

                return true;
            }
            catch (StateOutOfSynchException ex)
            {
                LogError(ex, "Error batch out of synch");
                // Out-of-sync and locked errors use the module's own message keys; every catch
                // ends with a false return.
                SendError(BatchChangedExternallyMessageKey);
            }
            catch (StateLockedException ex)
            {
                LogError(ex, "Error batch was already opened by another user or service");
                SendError(BatchOpenAlreadyMessageKey);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error SaveBatch");
                SendError("Message_Error_BatchSaving");
            }
            return false;
        }

        /// <summary>
        /// Asks for the next process of NextBatchActivityType that matches NextBatchFilter and is
        /// not in ProcessedIds. A positive id is loaded and added to ProcessedIds, so no batch is
        /// offered twice. Zero or a negative id returns false. Load errors are shown through the
        /// dialog state, and the result is still true.
        /// </summary>
        protected async Task<bool> AutoLoadNextBatchCoreAsync(IMonitorService svc)
        {
            // Get next batch Id
            var nProcessId = await svc.GetNextProcess(ClaimsGroup, NextBatchActivityType, NextBatchFilter, ProcessedIds);
            if (nProcessId > 0)
            {
                await LoadBatch(nProcessId);
                StateHasChanged.Invoke(ViewRegions.All);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Override point for how SaveBatchState loads the next batch.
        /// </summary>
        protected virtual Task<bool> TryAutoLoadNextBatchAsync(IMonitorService svc)
        {
            return AutoLoadNextBatchCoreAsync(svc);
        }

        /// <summary>
        /// Generates a high quality image and display it for a given attachment.
        /// </summary>
        internal async Task GenerateHighQualityImage()
        {
            try
            {
                var att = CurrentDocument;

                if (att != null)
                {
                    if (ImageViewerBase?.CurrentMedium != null)
                    {
                        // Generate the High Quality image
                        string fileName = ImageViewerBase.CurrentMedium.FileName;
                        int iCurrentPage = ImageViewerBase.PageIndex;
                        // The page file comes from the viewer's current page, and the HQ file sits
                        // next to it: "C:\w\doc_p1.jpg" gives "C:\w\doc_p1_HQ.jpg".
                        string pageFileName = ImageViewerBase.CurrentMedium.ValidationPages[iCurrentPage].FileName;
                        var sPath = Path.GetDirectoryName(pageFileName);
                        var sBase = Path.GetFileNameWithoutExtension(pageFileName);

                        string fileNameHq = Path.Combine(sPath, sBase + "_HQ.jpg");

                        LogInformation("Start GenerateHighQualityImage " + fileName + " " + fileNameHq);
                        // Rendering happens only when the medium file ends in ".pdf" in any case
                        // and the page file name does not end with "_hq.jpg".
                        if (Path.GetExtension(fileName).ToLower().Equals(".pdf")
                            && !pageFileName.EndsWith("_hq.jpg"))
                        {
                            SpinnerService.Show(GetTranslation("Message_Spinner_GenerateHQImage"), 500);

                            try
                            {
                                await Task.Run(() =>
                                {
                                    var processor = new ZoneSelector(null, 0, System.Threading.CancellationToken.None);
                                    // The returned path replaces the page's file name, so later
                                    // views of this page use the HQ image.
                                    ImageViewerBase.CurrentMedium.ValidationPages[iCurrentPage].FileName = processor.GenerateHighQualityImage(fileName, fileNameHq, iCurrentPage);
                                });

                                // Hack to reload the high quality image on the image viewer.
                                var oldPageIndex = ImageViewerBase.PageIndex;
                                // Setting -1 and then the old index makes the viewer see a page
                                // change and reload the image.
                                ImageViewerBase.PageIndex = -1;
                                ImageViewerBase.PageIndex = oldPageIndex;

                                StateHasChanged.Invoke(ViewRegions.Image);
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                LogError(ex, "Error reading HQ image '" + fileNameHq + "'");
                                SendError("Message_Error_HQImageRead");
                            }
                            catch (Exception ex)
                            {
                                LogError(ex, "Error creating the HQ image '" + fileNameHq + "'");
                                SendError("Message_Error_HQImageCreate");
                            }
                        }
                        else
                        {
                            // A PDF whose page is already HQ does nothing; only a non-PDF original
                            // reports an error.
                            if (!Path.GetExtension(fileName).ToLower().Equals(".pdf"))
                            {
                                SendError("Message_Error_HQImageOriginalDocumentNotPDF");
                            }
                        }

                        LogDebug("End GenerateHighQualityImage");
                    }
                }

            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing HQ image");
                SendError("Message_Error_HQImageCreate");
            }
            finally
            {
                // Hide runs on every exit, including paths where the spinner was never shown.
                SpinnerService?.Hide();
            }
        }

        protected internal override void SearchDocument()
        {
            // CanDocSearch is cleared and never set again here, so repeated calls return at once
            // until other code sets it to true.
            if (!CanDocSearch)
            {
                return;
            }

            CanDocSearch = false;

            // An empty tree or blank search text hides the search results; this return is outside
            // the try, so the finally block does not run.
            if (!Documents.Any() || string.IsNullOrWhiteSpace(DocumentSearchText))
            {
                DocumentSearchVisibility = false;
                return;
            }

            try
            {
                if (CurrentDocument == null)
                {
                    CurrentDocument = Documents[0];
                }

                var startIndex = Documents.IndexOf(CurrentDocument);

                var searchText = DocumentSearchText.ToLower();

                // Every document's match flag is updated, not only the one that becomes current.
                foreach (var doc in Documents.Where(p => p != null))
                {
                    doc.IsSearchMatchVisibility = DocumentSearcher.IsMatch(doc.DocumentCaption1, doc.DocumentCaption2, doc.DocumentCaption3, searchText);
                }

                // The search starts from the current document's index; a non-negative result
                // becomes the current document.
                var matchIndex = DocumentSearcher.FindNextMatchIndex(
                    Documents.Count,
                    startIndex,
                    DocumentSearchText,
                    i => Documents[i].DocumentCaption1,
                    i => Documents[i].DocumentCaption2,
                    i => Documents[i].DocumentCaption3);

                if (matchIndex >= 0)
                {
                    CurrentDocument = Documents[matchIndex];
                    return;
                }

                LogDebug("End SearchDocument");
            }
            finally
            {
                // This also runs on the match return above, so visibility is restored, the shown
                // index is limited to the match count, and the document region is redrawn.
                DocumentSearchVisibility = true;

                // Workaround for DocumentSearchCount does not get refreshed properly
                DocumentSearchIndexViewer = Math.Min(DocumentSearchCount, DocumentSearchIndexViewer);
                StateHasChanged.Invoke(ViewRegions.Documents);
            }

        }

        /// <summary>
        /// Asynchronous task for saving everything.
        /// </summary>
        internal async Task<bool> BatchSaveAsync(bool useTask)
        {
            // Records whether this call set IsOperationRunning, so the finally block clears only a
            // flag it claimed.
            var ownsOperationFlag = false;
            try
            {
                if (DocProcess != null)
                {
                    // this is a hack because SaveBatchAsync can be called in case of SuspendDialog or when saving during a single activity
                    if (!LocksAtActionLevel)
                    {
                        // A busy guard returns false before anything is written, and the flag
                        // stays with its holder.
                        if (IsOperationRunning)
                            return false;

                        IsOperationRunning = true;
                        ownsOperationFlag = true;
                    }

                    LogInformation("Start BatchSaveAsync");

                    GenerateMissingAlternatives();
                    var removedPagesCount = 0;

                    // we need the ToList otherwise savetask is changing data in different threads leading to invalid operation exceptions
                    var docs = Documents.ToList();
                    // useTask picks a thread pool run or an inline run; both get the snapshot
                    // list.
                    if (useTask)
                        await Task.Run(() =>
                        {
                            removedPagesCount = BatchSaveTask(CurrentExternalObjectPath + ".temp", removedPagesCount, docs);
                        });
                    else
                        removedPagesCount = BatchSaveTask(CurrentExternalObjectPath + ".temp", removedPagesCount, docs);

                    // The message names the removed page count only when it is nonzero.
                    if (removedPagesCount == 0)
                    {
                        SendMessage("Message_SavingBatch_Result");
                    }
                    else
                    {
                        SendMessage("Message_SavingBatchWithDelete_Result", new[] { removedPagesCount.ToString() });
                    }
                }
                LogDebug("End BatchSaveAsync");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error saving batch");
                SendError("Message_Error_SavingBatch");
                // The error is sent here and rethrown with translated text; SaveBatchState's
                // general catch then sends its own saving error as well.
                throw new Exception(string.Format(GetTranslation("Message_Error_SavingBatch"), ex.Message));
            }
            finally
            {
                // The flag is reset on every exit of the call that claimed it, but only
                // under save-level locking.
                if (!LocksAtActionLevel && ownsOperationFlag)
                {
                    IsOperationRunning = false;
                }
            }

            // True is also returned when DocProcess is null and nothing was saved.
            return true;
        }

        private int BatchSaveTask(string externalObjectPath, int removedPagesCount, List<TreeDocumentViewModel> docs)
        {
            LogInformation($"Start BatchSaveTask {externalObjectPath} {removedPagesCount} {docs.Count}");
            // Rename Temporary files
            var di = new DirectoryInfo(GetWorkingFolder(DocProcess));
            var fis = di.GetFiles("*.tmp");
            foreach (var fi in fis)
            {
                if (File.Exists(fi.FullName.Replace(".tmp", "")))
                {
                    DeleteFileWithRetry(fi.FullName.Replace(".tmp", ""));
                    MoveFileWithRetry(fi.FullName, fi.FullName.Replace(".tmp", ""));
                }
            }

            // Serialize process data
            DocProcess.IsExternalActivityPassed = true;
            // The serialized file records the external activity as passed.
            SerializeDocProcessWithRetry(externalObjectPath, DocProcess);

            // Reload ocr results from their export file
            if (ImageViewerBase.CurrentMedium?.OcrResults is null || !ImageViewerBase.CurrentMedium.OcrResults.Any())
            {
                // If the current medium has no OCR results loaded but names an export file, they
                // are read from that file. A leftover ".tmp" version throws instead, which fails
                // the whole save.
                if (!string.IsNullOrWhiteSpace(ImageViewerBase.CurrentMedium?.OcrResultsExportFile))
                {
                    var ocrFile = ImageViewerBase.CurrentMedium.OcrResultsExportFile;
                    if (File.Exists(ocrFile + ".tmp"))
                    {
                        throw new Exception("Temp ocr file should no longer exist!");
                    }

                    ImageViewerBase.CurrentMedium.OcrResults = Crypto.DeserializeOcrResults(ocrFile);
                }
            }

            LogDebug("End BatchSaveTask");
            return removedPagesCount;
        }

        protected internal override void SetCurrentPageIndex(int index)
        {
            ImageViewerBase.PageIndex = index;
        }

        /// <summary>
        /// The split document goes right after the original in Attachments. If the original is not
        /// found, IndexOf gives -1 and the split lands at index 0. The tree is then rebuilt from
        /// CurrentExportDocuments.
        /// </summary>
        protected internal override void InsertSplitDocument(WorkflowDocument document, WorkflowDocument splitDoc)
        {
            ((DocumentProcessState)DocProcess).Attachments.Insert(((DocumentProcessState)DocProcess).Attachments.IndexOf(document) + 1, splitDoc);
            Documents.Clear();

            foreach (var doc in DocProcess.CurrentExportDocuments)
            {
                Documents.Add(CreateTreeDocumentViewModel(doc));
            }

            StateHasChanged.Invoke(ViewRegions.Documents);
        }

        #region IDisposable Support
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Because this method is async void, Dispose() returns at its first await, and the suspend
        /// and cleanup finish later.
        /// </summary>
        protected async virtual void Dispose(bool disposing)
        {
            LogInformation($"Disposing {GetType().Name} {disposing}");

            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                DocumentSearchText = "";
                // Set before suspending, so the SaveBatchState call inside BatchSuspend does not
                // load another batch.
                _isDisposing = true;

                if (DocProcess != null)
                {
                    try
                    {
                        // Polls once a second until the running save or suspend finishes; under
                        // action-level locking BatchSuspend would otherwise return false and skip
                        // the suspend.
                        while (IsOperationRunning)
                            await Task.Delay(1000);

                        await BatchSuspend(SaveChangesOnDisconnect, DisconnectNote);

                        DisposeViewModels();
                    }
                    catch (Exception)
                    {
                        // If the first suspend or the view model disposal throws, the view models
                        // are disposed and the batch is suspended again without saving changes.
                        DisposeViewModels();

                        // the exception seems to come from the batch component, so we can safely assume batch is not locked at this point
                        await BatchSuspend(false, DisconnectFallbackNote);
                    }
                }

                // Callbacks are cleared only after the suspend, which still uses the navigation
                // and error callbacks.
                StateHasChanged = null;
                NavigateToBatchCollection = null;
                SendMessageAction = null;
                SendErrorAction = null;
                DocProcess = null;
                Documents?.Clear();
                DisposeDocuments();
                OnDisposing();
                ScriptEventHelper?.Dispose();
                ScriptEventHelper = null;
                ModalService = null;
                SpinnerService = null;
                SqlDbContextFactory = null;
                Localize = null;
            }

            // Marked disposed even when disposing is false.
            _isDisposed = true;
        }
        #endregion

    }
}

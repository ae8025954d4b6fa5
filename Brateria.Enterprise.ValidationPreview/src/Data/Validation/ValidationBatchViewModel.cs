/*
 * Runs a validation preview of one batch. LoadBatch reads a serialized document process from a
 * preview folder and assigns it to DocProcess, which loads profiles, initializes script events and
 * hands the process to the batch-field and document-field view models. It then builds a tree entry
 * for each export document and opens the first one not yet externally valid. Setting a current
 * document picks that document's validation profile, passes the profile and document to the
 * fields, batch fields, pages and image viewer view models, and redraws view regions through
 * StateHasChanged. MoveToNextDocument walks unfinished documents and then batch extraction results
 * before offering to close the batch.
 */
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.ValidationPreview.Pages;
using Brateria.Enterprise.ValidationPreview.Services;
using Telerik.Blazor.Components;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Common;
using System.Collections.ObjectModel;
using Serilog;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.PagesViewModels;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels;
using Process = Brateria.Enterprise.Common.Structures.Process;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.ValidationPreview.Data.Translations;
using System.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;
using System.Runtime.Loader;
using Brateria.Enterprise.Common.Settings;
using Microsoft.Extensions.Configuration;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation
{
    /// <summary>
    /// Shares its state with the four child view models, which all get this instance as parent.
    /// They hold no document or settings until DocProcess and a current document are assigned.
    /// </summary>
    public class ValidationBatchViewModel : BaseBatchViewModel, IDisposable
    {
        #region private
        /// <summary>
        /// Backing field for DocProcess. LoadBatch writes process tags straight onto it after the
        /// setter has run.
        /// </summary>
        private BaseDocumentProcess _docProcess;
        /// <summary>
        /// Read and written by both CurrentDocument and CurrentDocumentViewer. Writing it directly,
        /// as Dispose does, skips all selection, child and redraw updates.
        /// </summary>
        internal TreeDocumentViewModel currentDocument;
        private int _documentsPagerIndex;
        private ObservableCollection<BaseViewModel> _selectedItems;
        private bool _isDisposed;
        private bool _isActionsMenuExpanded = true;
        #endregion private

        #region public
        /// <summary>
        /// Divisor for DocumentsPagerCount and SelectedPageIndex, so it must stay above zero.
        /// </summary>
        public int DocumentsPerPage { get; set; } = 15;
        public bool IsShowLookupDialog { get; set; } = true;

        /// <summary>
        /// The child view models start with no document and no settings. They receive both only
        /// through the DocProcess and current-document setters below.
        /// </summary>
        public ValidationBatchViewModel(ModalService modalService, SpinnerService spinnerService)
        {
            ModalService = modalService;
            SpinnerService = spinnerService;
            ScriptEventHelper = new ScriptEventHelperV(this);
            // Document-level and batch-level fields use the same FieldsViewModel type and differ
            // only in the FieldTypes argument.
            FieldsViewModel = new((WorkflowDocument)null, (ValidationSettings)null, this, FieldTypes.Document);
            BatchFieldsViewModel = new((WorkflowDocument)null, (ValidationSettings)null, this, FieldTypes.Batch);
            PagesViewModel = new(null, null, this);
            ImageViewerViewModel = new(null, null, this, modalService);
        }
        public bool IsActionsMenuExpanded
        {
            get => _isActionsMenuExpanded;
            set
            {
                _isActionsMenuExpanded = value;
                // Only collapsing the menu makes the image viewer recompute its zone selection
                // zones; expanding just stores the flag.
                if (!value)
                {
                    ImageViewerViewModel.UpdateZoneSelectionZones();
                    Log.Debug("Set IsActionsMenuExpanded {@isactionsmenuexpanded}", new { isactionsmenuexpanded = value });
                }
            }
        }

        /// <summary>
        /// The setter's order matters: the old process is detached, the new process's profiles,
        /// script assembly and events are set up, and only then is the process stored and handed to
        /// the fields view models.
        /// </summary>
        public override BaseDocumentProcess DocProcess
        {
            get => _docProcess;
            set
            {
                // Validation events of the previous process are released only when a different
                // process replaces it.
                if (_docProcess != null && _docProcess != value)
                {
                    _docProcess.DeInitializeValidationEvents();
                }
                if (value != null)
                {
                    Log.Debug("Set DocProcess");
                    // Replaces the profile list, so profiles from an earlier process do not
                    // remain.
                    ProfilesCollection.ValidationSettingsProfiles = new();
                    ProfilesCollection.ValidationSettingsProfiles.AddRange(value.StoredProfiles);

                    Guid project = value.ExternalActivitySettings.ProjectId;
                    // The script assembly is the first *.dll found in ProjectBasePath, so
                    // ProjectBasePath must be set first; LoadBatch points it at the Assemblies
                    // folder. If no dll is found, the setter throws before _docProcess is
                    // assigned.
                    string validationDLLFilePath = new DirectoryInfo(ProjectBasePath).GetFiles("*.dll").FirstOrDefault()?.FullName
                        ?? throw new Exception();

                    // The script helper is initialized from the dll before the process subscribes
                    // its validation events and before the project id is set.
                    ScriptEventHelper.Initialize(validationDLLFilePath);
                    value.InitializeValidationEvents();
                    ScriptEventHelper.CurrentProjectId = project;
                }

                _docProcess = value;
                if (value != null)
                {
                    // Temporary files are cleared only when a process arrives, not when it is set
                    // to null.
                    TempFilesList.Clear();
                }

                // Reads Settings, so Settings must be assigned before DocProcess; LoadBatch does
                // this inside its Task.Run.
                BatchFieldsViewModel.Settings = Settings;
                BatchFieldsViewModel.DocProcess = value;

                FieldsViewModel.DocProcess = value;
                if (value != null)
                {
                    // The batch-loaded script event fires last, after both fields view models
                    // already hold the process.
                    ScriptEventHelper.ProcessBatchLoaded(value, Settings.Name);
                }
            }
        }
        public FieldsViewModel FieldsViewModel { get; set; }
        public FieldsViewModel BatchFieldsViewModel { get; set; }
        public PagesViewModel PagesViewModel { get; set; }
        public ImageViewerViewModel ImageViewerViewModel { get; set; }

        /// <summary>
        /// Assigning the instance that is already current returns at once, with no redraw. Null
        /// deactivates every document and gives the children null settings.
        /// </summary>
        public override TreeDocumentViewModel CurrentDocument
        {
            get => currentDocument;
            set
            {
                if (currentDocument == value)
                {
                    return;
                }
                Log.Debug("Set currentDocument");
                ValidationSettings route = null;

                if (value == null)
                {
                    foreach (TreeDocumentViewModel item in Documents)
                    {
                        item.IsActive = false;
                    }
                }

                if (currentDocument is { } sa)
                {
                    sa.IsSelected = false;
                }
                currentDocument = value;
                {
                    WorkflowDocument doc = null;
                    if (value is { } sg)
                    {
                        sg.IsSelected = true;
                        // A Single profile type uses the process's own settings for every
                        // document. Otherwise the first ProfileMappings entry whose DocumentType
                        // matches any of the document's type names, ignoring case, supplies the
                        // profile. For example, a mapping for "Invoice" matches a document typed
                        // "invoice".
                        if ((DocProcess.ExternalActivitySettings as ValidationSettings).ProfileType == ValidationProfileTypes.Single)
                        {
                            route = DocProcess.ExternalActivitySettings as ValidationSettings;
                        }
                        else
                        {

                            doc = value.Document;
                            ValidationSettings match2 = (DocProcess.ExternalActivitySettings as ValidationSettings).ProfileMappings.FirstOrDefault(
                                p => doc.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;
                            route = match2;
                            if (route != null)
                            {
                                // For a mapped profile the fields view model gets its settings and
                                // document here, with its document field cleared first. It gets
                                // them again below.
                                FieldsViewModel.Settings = route;
                                FieldsViewModel.document = null;
                                FieldsViewModel.Document = doc;
                            }
                        }

                        // A non-null document never receives null settings; when no profile
                        // matches, an empty ValidationSettings is used.
                        if (route == null)
                        {
                            route = new ValidationSettings();
                        }
                    }
                    FieldsViewModel.Settings = route;
                    // Batch fields always use the process-wide settings, whatever profile the
                    // document resolved to.
                    BatchFieldsViewModel.Settings = DocProcess.ExternalActivitySettings as ValidationSettings;
                    PagesViewModel.Settings = route;
                    ImageViewerViewModel.Settings = route;
                    if (value != null)
                    {
                        doc = value.Document;
                        value.IsActive = true;
                        // Leaves only the new document marked active.
                        foreach (TreeDocumentViewModel item in Documents)
                        {
                            if (item != value)
                            {
                                item.IsActive = false;
                            }
                        }
                        // OCR results are loaded before the document is handed to the child view
                        // models.
                        LoadOcrResults(doc);
                        FieldsViewModel.Document = doc;
                        BatchFieldsViewModel.Document = doc;
                        PagesViewModel.Document = value;
                        ImageViewerViewModel.Document = doc;
                        currentDocument = value;
                        ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                        ImageViewerViewModel.PageIndex = 0;
                        // Display position is one-based: the document at list index 0 shows as 1.
                        DocumentIndexViewer = Documents.IndexOf(value) + 1;
                    }

                    // Only when the document is itself a visible search match is its one-based
                    // position among the matches updated.
                    if (currentDocument != null && currentDocument.IsSearchMatchVisibility)
                    {
                        DocumentSearchIndexViewer = Documents.Where(x => x.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                    }
                    StateHasChanged?.Invoke(ViewRegions.Fields);
                    StateHasChanged?.Invoke(ViewRegions.Documents);
                    StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
                }
            }
        }

        /// <summary>
        /// Used by LoadBatch to open the first document. Unlike CurrentDocument it rejects null,
        /// clears the selected field, and redraws only the Fields region, even when the document is
        /// unchanged.
        /// </summary>
        public override TreeDocumentViewModel CurrentDocumentViewer
        {
            get => currentDocument;
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                // When the same document is assigned again, only the Fields redraw below runs.
                if (currentDocument != value)
                {
                    foreach (TreeDocumentViewModel item in Documents)
                    {
                        item.IsActive = false;
                    }
                    if (currentDocument is { } sa)
                    {
                        sa.IsSelected = false;
                    }
                    ValidationSettings route = null;
                    {
                        WorkflowDocument doc = null;
                        if (value is { } sg)
                        {
                            sg.IsSelected = true;
                            sg.IsActive = true;
                            doc = value.Document;
                            if ((DocProcess.ExternalActivitySettings as ValidationSettings).ProfileType == ValidationProfileTypes.Single)
                            {
                                route = DocProcess.ExternalActivitySettings as ValidationSettings;
                            }
                            else
                            {

                                ValidationSettings match2 = (DocProcess.ExternalActivitySettings as ValidationSettings).ProfileMappings.FirstOrDefault(
                                    p => doc.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;
                                route = match2;
                            }

                            if (route == null)
                            {
                                route = new ValidationSettings();
                            }
                        }
                        FieldsViewModel.Settings = route;
                        BatchFieldsViewModel.Settings = DocProcess.ExternalActivitySettings as ValidationSettings;
                        PagesViewModel.Settings = route;
                        ImageViewerViewModel.Settings = route;
                        // currentDocument is assigned only at the end, so while the children are
                        // updated, CurrentDocument still returns the previous document.
                        LoadOcrResults(doc);
                        FieldsViewModel.Document = doc;
                        BatchFieldsViewModel.Document = doc;
                        PagesViewModel.Document = value;
                        ImageViewerViewModel.Document = doc;
                        FieldsViewModel.SelectedField = null;
                        ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                        ImageViewerViewModel.PageIndex = 0;
                        DocumentIndexViewer = Documents.IndexOf(value) + 1;
                        currentDocument = value;
                        // Uses the batch-level DocumentSearchVisibility flag. If the current
                        // document is not a match, IndexOf returns -1 and the index shown becomes
                        // 0.
                        if (currentDocument != null && DocumentSearchVisibility)
                        {
                            DocumentSearchIndexViewer = Documents.Where(x => x.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                        }
                    }
                }
                StateHasChanged?.Invoke(ViewRegions.Fields);
            }
        }

        public int DocumentsPagerIndex
        {
            get => _documentsPagerIndex;
            set
            {
                // Redraws the Documents region only when the page really changes. StateHasChanged
                // is called without a null check here, so it must be assigned.
                if (_documentsPagerIndex != value)
                {
                    _documentsPagerIndex = value;
                    Log.Debug("Set documentsPagerIndex {@documentspagerindex}", new { documentspagerindex = value });
                    StateHasChanged(ViewRegions.Documents);
                }
            }
        }

        public int DocumentsPagerCount
        {
            get
            {
                // Ceiling division: 30 documents at 15 per page give 2 pages, and 31 give 2 + 1 =
                // 3.
                if (DocumentCount % DocumentsPerPage == 0)
                {
                    return DocumentCount / DocumentsPerPage;
                }
                else
                {
                    return (DocumentCount / DocumentsPerPage) + 1;
                }
            }
        }
        public int SelectedPageIndex
        {
            // Write-only. The value is a zero-based document index. The pager page is one-based:
            // index 16 at 15 per page gives 16 / 15 + 1 = 2. The backing field is set directly, so
            // there is no pager log or redraw.
            set
            {
                if (value != Documents.IndexOf(CurrentDocument))
                {
                    CurrentDocument = Documents[value];
                    Log.Debug("Set selectedPageIndex {@documentspagerindex}", new { documentspagerindex = value });
                }
                _documentsPagerIndex = (value / DocumentsPerPage) + 1;
            }
        }

        /// <summary>
        /// Returns true once the process is deserialized, documents are built and one is opened.
        /// Any exception instead shows the batch error dialog and returns false.
        /// </summary>
        internal async Task<bool> LoadBatch(string previewPath)
        {
            int processId = 0;

            try
            {
                Log.Information("Start LoadBatch");
                // The preview folder must hold temp/validationpreview.json and an Assemblies
                // folder with the script dll. Only these two paths are set on the Process built
                // here.
                Process process = new()
                {
                    ExternalProcessObjectPath = Path.Combine(previewPath, "temp", "validationpreview.json"),
                    Project = new() { Path = previewPath },
                };
                LastProcessNote = process.ProcessNote;
                string objectPath = process.ExternalProcessObjectPath;
                CurrentExternalObjectPath = objectPath;
                ProjectBasePath = Path.Combine(process.Project.Path, "Assemblies");
                IsBatchEncrypted = process.IsEncrypted;
                // Deserialization and the DocProcess setter, including script initialization, run
                // on a thread-pool thread. Their exceptions come back through the await into the
                // catch below.
                await Task.Run(() =>
                {
                    Log.Debug("Loading batch");

                    BaseDocumentProcess proc = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objectPath)
                        ?? throw new InvalidDataException("The template preview is empty. Open the preview again from Designer.");
                    // When the process carries no active settings, the stored profile whose Id
                    // equals ExternalActivitySettingsId is used.
                    proc.ExternalActivitySettings ??= proc.StoredProfiles?.FirstOrDefault(profile => profile.Id == proc.ExternalActivitySettingsId);
                    // Must come before DocProcess = proc, whose setter reads Settings.
                    Settings = proc.ExternalActivitySettings as ValidationSettings
                        ?? throw new InvalidDataException("The validation profile is missing from the template preview. Open the preview again from Designer.");
                    DocProcess = proc;
                    Log.Debug("Batch loaded");
                });
                // The tags and description are copied from the locally built Process above, after
                // the setter has stored the deserialized one.
                _docProcess.ProcessTag1 = process.ProcessTag1;
                _docProcess.ProcessTag2 = process.ProcessTag2;
                _docProcess.ProcessTag3 = process.ProcessTag3;
                _docProcess.ProcessTag4 = process.ProcessTag4;
                _docProcess.ProcessTag5 = process.ProcessTag5;
                _docProcess.ProcessTagDescription = process.ProcessTagDescription;
                
                foreach (WorkflowDocument item in DocProcess.CurrentExportDocuments)
                {
                    // Creates one tree view model for each export document, in the order
                    // CurrentExportDocuments gives.
                    Documents.Add(new TreeDocumentViewModelV(item, this, DocProcess, Settings));
                }

                if (Documents.Count == 0)
                {
                    throw new InvalidDataException("The template preview contains no sample documents. Open the preview again from Designer.");
                }

                // Opens the first document not yet externally valid. If all are valid, the first
                // document is opened.
                TreeDocumentViewModel docToBegin = Documents.FirstOrDefault(p => !p.Document.IsExternalProcessValid);

                if (docToBegin == null)
                {
                    CurrentDocumentViewer = Documents.First();
                }
                else
                {
                    CurrentDocumentViewer = docToBegin;
                }
            }
            catch (Exception ex)
            {
                // On any failure the error is logged, shown in the batch error dialog, sent
                // through SendError, and all regions are redrawn.
                Log.Error(ex, "Error LoadBatch {processId}", processId);
                BatchErrorMessage = ex.Message;
                IsShowBatchErrorDialog = true;
                SendError(BatchErrorMessage);
                StateHasChanged?.Invoke(ViewRegions.All);
                return false;
            }

            // On success every region is redrawn, and the image region is then redrawn once more.
            StateHasChanged?.Invoke(ViewRegions.All);
            StateHasChanged?.Invoke(ViewRegions.Image);
            return true;
        }
        #endregion public

        /// <summary>
        /// Created on first access; Dispose sets it back to null.
        /// </summary>
        public ObservableCollection<BaseViewModel> SelectedItems => _selectedItems ??= new();

        public ValidationSettings Settings { get; set; }

        protected internal override void SetCurrentPageIndex(int index)
        {
            ImageViewerViewModel.PageIndex = index;
        }

        protected internal override void InsertSplitDocument(WorkflowDocument document, WorkflowDocument splitDoc)
        {
            // The split document goes into Attachments right after its source. The Documents list
            // is then rebuilt from CurrentExportDocuments, so every tree view model is a new
            // instance.
            DocProcess.Attachments.Insert(DocProcess.Attachments.IndexOf(document) + 1, splitDoc);
            Documents.Clear();
            foreach (WorkflowDocument item in DocProcess.CurrentExportDocuments)
            {
                Documents.Add(new TreeDocumentViewModelV(item, this, DocProcess, Settings));
            }
            StateHasChanged(ViewRegions.Documents);
        }

        /// <summary>
        /// Returns false only when the document-validated script event throws, and then nothing
        /// moves. Otherwise it returns true, even after an error is caught below. CurrentDocument
        /// must not be null when the script event runs.
        /// </summary>
        internal override Task<bool> MoveToNextDocument()
        {
            try
            {
                ScriptEventHelper.ProcessDocumentValidated(CurrentDocument.Document, Settings.Name);               
            }
            catch (Exception) { return Task.FromResult(false); };

            try
            {
                //Documents
                int currentIndex = -1;
                // With no current document, currentIndex stays -1 and the forward scan covers the
                // whole list.
                if (CurrentDocument != null)
                {
                    currentIndex = Documents.IndexOf(CurrentDocument);
                }
                bool isDocumentComplete = true;
                // Scans forward, then wraps around. For example, with 5 documents and the current
                // at index 2, indexes 3 and 4 are checked first, then 0 to 2.
                for (int i = currentIndex + 1; i < Documents.Count; i++)
                {
                    if (!Documents[i].Document.IsExternalProcessValid)
                    {
                        isDocumentComplete = false;
                        CurrentDocument = Documents[i];
                        FieldsViewModel.MoveToNextField();
                        break;
                    }
                }

                if (isDocumentComplete)
                {
                    for (int i = 0; i <= currentIndex; i++)
                    {
                        if (!Documents[i].Document.IsExternalProcessValid)
                        {
                            isDocumentComplete = false;
                            // If the only unfinished document found on wrap-around is the current
                            // one, the view resets to page 0 and an error is logged and sent
                            // instead of moving.
                            if (CurrentDocument == Documents[i])
                            {
                                ImageViewerViewModel.PageIndex = 0;
                                Log.Error($"IsExternalProcessValid mismatch on document '{i}'");
                                SendError($"Fout bij document validatie: IsExternalProcessValid mismatch op document '{i}'. Batch kan niet afgerond worden.");
                                break;
                            }
                            else
                            {
                                CurrentDocument = Documents[i];
                                FieldsViewModel.MoveToNextField();
                                break;
                            }
                        }
                    }
                }
                //Batchfields
                if (isDocumentComplete && DocProcess.ExtractionResults != null)
                {
                    // Batch fields are checked only when every document is valid. A result needs
                    // attention when it is unconfirmed, modified or invalid and was not forced,
                    // and focus goes to the first such batch field.
                    foreach (IExtractionResult result in DocProcess.ExtractionResults.Results)
                    {
                        if (!result.IsValidationConfirmed || result.IsValidationModified || !result.IsValidationValid)
                        {
                            if (!result.IsValidationForced)
                            {
                                isDocumentComplete = false;
                                BatchFieldsViewModel.MoveToNextField();
                                break;
                            }
                        }
                    }
                }

                
                if (isDocumentComplete)
                {

                    // The close-batch confirmation appears only when every document has at least
                    // one medium. Its confirm callback does nothing.
                    if (!Documents.Any(p => !p.Document.Media.Any()))
                    {
                        ModalService.ShowPopupConfirm(GetTranslation(nameof(LanguagePack.Message_CloseBatch_Title)),
                        GetTranslation(nameof(LanguagePack.Message_CloseBatch_Confirm)), () => { }, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged and sent as a translation key, and the method still
                // returns true.
                Log.Error(ex, "Error moving to the next document");
                SendError(nameof(LanguagePack.Message_Error_MoveToDocument), new[] { nameof(LanguagePack.Move_Next) });
            }
            Log.Debug("End MoveToNextDocument");
            return Task.FromResult(true);
        }

        public Task<bool> EnterKeyPressed()
        {
            // Moves to the next field and redraws only when the child view models and a process
            // exist. It always returns true.
            if (PagesViewModel != null && FieldsViewModel != null)
            {
                if (DocProcess != null)
                {
                    FieldsViewModel?.MoveToNextField();
                    StateHasChanged(ViewRegions.All);
                }
            }
            return Task.FromResult(true);
        }

        protected internal override void SearchDocument()
        {
        }

        #region commands


        public void BatchSave()
        {


        }


        public void ShowBatchCloseOptionsDialog()
        {

        }


        public void DownloadActiveDoc(IJSRuntime js)
        {

        }

        public void GenerateHighQualityImage()
        {
        }

        public void MoveupDoc()
        {
        }

        public void MoveDownDoc()
        {
        }

        #endregion commands

        #region dialogs

        internal IStringLocalizer<ValidationBatch> Localize { get; set; }

        #endregion dialogs

        public override string GetTranslation(string text)
        {
            // Localize must be assigned before any translation is requested.
            return Localize[text];
        }

        #region IDisposable Support
        public void Dispose()
        {
            // Finalization is suppressed because Dispose(true) has already released everything.
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The log entry is written on every call, before the _isDisposed check makes repeated
            // disposal do nothing.
            Log.Information("Disposing ValidationBatch {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                DocumentSearchText = "";
                // dispose managed state (managed objects).
                SelectedItems?.Clear();
                _selectedItems = null;

                // Child view models are disposed before DocProcess is cleared.
                BatchFieldsViewModel?.Dispose();
                FieldsViewModel?.Dispose();
                PagesViewModel?.Dispose();
                ImageViewerViewModel?.Dispose();
                StateHasChanged = null;
                SendMessageAction = null;
                SendErrorAction = null;
                // Runs the DocProcess setter, which detaches the old process's validation events
                // and hands null to both fields view models.
                DocProcess = null;
                if (Documents != null)
                {
                    // The handler is removed before Clear, so clearing raises no callback into
                    // this view model.
                    Documents.CollectionChanged -= Documents_CollectionChanged;
                    Documents?.Clear();
                }
                currentDocument = null;
                // The script helper is disposed only after the process, which used it, has been
                // released.
                ScriptEventHelper?.Dispose();
                ScriptEventHelper = null;
                ModalService = null;
                SpinnerService = null;
                Localize = null;
            }
            _isDisposed = true;
        }
        #endregion
    }

}

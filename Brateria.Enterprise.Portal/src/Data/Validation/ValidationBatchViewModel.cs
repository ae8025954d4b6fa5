/*
 * Drives the validation screen for one batch. When a batch process is assigned, it loads the
 * project's script assembly. It keeps the current document and its profile-specific settings in
 * step across the document fields, batch fields, pages and image viewer view models, and walks the
 * user to the next invalid document or field. Document switches go through CurrentDocument or
 * CurrentDocumentViewer: each passes the outgoing document to CheckSaveOcrResults, picks a
 * settings profile, loads OCR results and hands the new document to every child view model. When
 * nothing is left to fix, MoveToNextDocument closes the batch, and the close-options dialog routes
 * the user's choice to the close, partial close, suspend, reject, delete and move operations. Most
 * of those operations share the IsOperationRunning flag, and each runs the batch-closed script
 * hook before saving the batch state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Validation.Dialogs;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.Validation.StructureViewModels;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using FieldTypes = Brateria.Enterprise.Common.Interfaces.FieldTypes;
namespace Brateria.Enterprise.Portal.Data.Validation;

/// <summary>
/// Takes its batch loading, saving and locking behaviour from ModuleBatchViewModel typed with
/// ValidationSettings; the overrides further down supply the validation folders, message keys and
/// hooks.
/// </summary>
public class ValidationBatchViewModel : ModuleBatchViewModel<ValidationSettings>, IDisposable
{
    /// <summary>
    /// Backing field for DocProcess. SetDocProcessField writes it directly, which skips the
    /// setter's assembly loading, event wiring and view-model updates.
    /// </summary>
    private BaseDocumentProcess _docProcess;
    /// <summary>
    /// Backing field shared by CurrentDocument and CurrentDocumentViewer; both getters return it,
    /// and OnDisposing clears it.
    /// </summary>
    internal TreeDocumentViewModel currentDocument;
    /// <summary>
    /// Starts expanded. Collapsing the menu through IsActionsMenuExpanded refreshes the image
    /// viewer's selection zones.
    /// </summary>
    private bool _isActionsMenuExpanded = true;
    
    public bool IsShowLookupDialog { get; set; } = true;

    /// <summary>
    /// Stores the injected services and the filter used to pick the next batch, then builds the
    /// child view models, each given this instance as parent. The two FieldsViewModel instances
    /// differ only in FieldTypes: one holds document fields and the other batch fields. No batch is
    /// loaded here, so DocProcess and CurrentDocument stay null until they are assigned.
    /// </summary>
    public ValidationBatchViewModel(ClaimsGroup cg, ModalService modalService, SpinnerService spinnerService, IServiceScopeFactory scopeFactory, IDbContextFactory<Structures.DbContexts.SqlDbContext> sqlDbContextFactory, ProjectManager projectManager, List<FilterCondition> filter)
    {
        ModalService = modalService;
        SpinnerService = spinnerService;
        ScopeFactory = scopeFactory;
        SqlDbContextFactory = sqlDbContextFactory;
        ProjectManager = projectManager;
        ClaimsGroup = cg;
        NextBatchFilter = filter;
        // The script helper starts without an assembly; the DocProcess setter initializes it once
        // a process is assigned.
        ScriptEventHelper = new ScriptEventHelperV(this);

        FieldsViewModel = new FieldsViewModel(null, null, this, FieldTypes.Document);
        BatchFieldsViewModel = new FieldsViewModel(null, null, this, FieldTypes.Batch);
        PagesViewModel = new PagesViewModel(null, null, this);
        ImageViewerViewModel = new ImageViewerViewModel(null, null, this, modalService);
        ProcessedIds = new List<int>();
    }

    /// <summary>
    /// Grants a claim if the user holds it for this workflow, or holds ValAllActions for it.
    /// ValAllActions therefore unlocks every action checked through this method, including the
    /// reject, delete and move operations below.
    /// </summary>
    protected internal override bool HasGeneralClaim(ClaimTypesGeneral claim)
    {
        return ClaimsGroup.HasGeneralClaim(claim, WorkflowId) || ClaimsGroup.HasGeneralClaim(ClaimTypesGeneral.ValAllActions, WorkflowId);
    }

    public bool IsActionsMenuExpanded
    {
        get { return _isActionsMenuExpanded; }
        set
        {
            _isActionsMenuExpanded = value;
            // Only collapsing does work here; expanding just stores the flag.
            if (!value)
            {
                ImageViewerViewModel.UpdateZoneSelectionZones();
                LogDebug($"Set IsActionsMenuExpanded {value}");
            }
        }
    }

    /// <summary>
    /// Gets or sets the document process to be validated
    /// </summary>
    public override BaseDocumentProcess DocProcess
    {
        get
        {
            return _docProcess;
        }
        set
        {
            // When the process is replaced or cleared, the old one's validation events are
            // de-initialized first. Reassigning the same instance leaves its events in place.
            if (_docProcess != null && _docProcess != value)
            {
                _docProcess.DeInitializeValidationEvents();
            }

            if (value != null)
            {
                // Settings must already be loaded at this point, because ProjectId and Name are
                // read from them.
                LogDebug("Set DocProcess");
                // The assembly folder is an Assemblies directory beside the project file. For a
                // project path /p/proj/project.file, ProjectBasePath is /p/proj/Assemblies, and
                // the file looked for there is <ProjectId>.dll.
                ProjectBasePath = Path.Combine(Path.GetDirectoryName(ProjectsCollection.GetItem(Settings.ProjectId).ProjectPath), "Assemblies");
                Guid jobguid = Settings.ProjectId;
                string assemblyFilename = new DirectoryInfo(ProjectBasePath).GetFiles(jobguid.ToString() + ".dll").FirstOrDefault()?.FullName;
                // A missing assembly throws here, before the new process is stored or handed to
                // the child view models.
                if (assemblyFilename == null)
                {
                    throw new Exception("Assembly file '" + assemblyFilename + "' not found");
                }
                // Order matters: the script helper loads the assembly before the process's
                // validation events are hooked, and before ProcessBatchLoaded runs at the end of
                // the setter.
                ScriptEventHelper.Initialize(assemblyFilename);
                value.InitializeValidationEvents();
                ScriptEventHelper.CurrentProjectId = jobguid;
            }

            _docProcess = value;

            // Temp files are cleared only when a new process arrives; assigning null leaves the
            // list as it is.
            if (value != null)
            {
                TempFilesList.Clear();
            }
            // The batch fields view model gets the batch-level settings. Both fields view models
            // get the new process, which is null when the batch is cleared.
            BatchFieldsViewModel.Settings = Settings;
            BatchFieldsViewModel.DocProcess = value;
            FieldsViewModel.DocProcess = value;

            // The batch-loaded script event fires last, after the fields view models already hold
            // the new process.
            if (value != null)
            {
                ScriptEventHelper.ProcessBatchLoaded(value, Settings.Name);
            }
        }
    }

    public BaseFieldsViewModel FieldsViewModel { get; set; }
    public BaseFieldsViewModel BatchFieldsViewModel { get; set; }
    public PagesViewModel PagesViewModel { get; set; }
    public ImageViewerViewModel ImageViewerViewModel { get; set; }

    /// <summary>
    /// The header is chosen in this order: the configured BatchHeader template filled from the
    /// process by FieldPopulator, else the process id plus the tag description, else the process id
    /// alone. It is empty when no process is loaded.
    /// </summary>
    public override string BatchHeader
    {
        get
        {
            if (DocProcess != null)
            {
                if (!string.IsNullOrWhiteSpace(Settings.BatchHeader))
                {
                    return new FieldPopulator().ConvertText(Settings.BatchHeader, DocProcess);
                }
                else if (DocProcess.ProcessTagDescription != null)
                {
                    // Splitting on the invalid file name characters and joining the pieces removes
                    // those characters from the description. Example: on process 42, a cleaned
                    // description of 40 characters gives "42 - " plus its first 35 characters and
                    // "..."; a description of 35 characters or fewer is kept whole.
                    string invalidFilenameChars = string.Concat(DocProcess.ProcessTagDescription.Split(Path.GetInvalidFileNameChars()));
                    if (invalidFilenameChars.Length > 35)
                    {
                        return DocProcess.ProcessId.ToString() + " - " + invalidFilenameChars.Substring(0, 35) + "...";
                    }
                    else
                    {
                        return DocProcess.ProcessId.ToString() + " - " + invalidFilenameChars;
                    }
                }
                else
                {
                    return DocProcess.ProcessId.ToString();
                }
            }

            return "";
        }
    }

    /// <summary>
    /// Method form of BatchHeader; it returns the same text through the same three-way choice.
    /// </summary>
    public string GetBatchHeader() {
        if (DocProcess != null)
        {
            if (!string.IsNullOrWhiteSpace(Settings.BatchHeader))
            {
                return new FieldPopulator().ConvertText(Settings.BatchHeader, DocProcess);
            }
            else if (DocProcess.ProcessTagDescription != null)
            {
                string invalidFilenameChars = string.Concat(DocProcess.ProcessTagDescription.Split(Path.GetInvalidFileNameChars()));
                if (invalidFilenameChars.Length > 35)
                {
                    return DocProcess.ProcessId.ToString() + " - " + invalidFilenameChars.Substring(0, 35) + "...";
                }
                else
                {
                    return DocProcess.ProcessId.ToString() + " - " + invalidFilenameChars;
                }
            }
            else
            {
                return DocProcess.ProcessId.ToString();
            }
        }

        return "";
    }

    /// <summary>
    /// The switch runs only when the value changes. It deactivates every document, deselects the
    /// old one and passes it to CheckSaveOcrResults. It then picks settings for the new document,
    /// pushes the settings and then the document into each child view model, and asks the view to
    /// redraw the fields, documents and active-document regions.
    /// </summary>
    public override TreeDocumentViewModel CurrentDocument
    {
        get
        {
            return currentDocument;
        }
        set
        {
            if (currentDocument != value)
            {
                LogDebug("Set currentDocument");

                foreach (TreeDocumentViewModel doc in Documents)
                {
                    doc.IsActive = false;
                }

                if (currentDocument != null) currentDocument.IsSelected = false;

                // Called while currentDocument still points at the outgoing document, so both the
                // old and the new document are passed before the field is overwritten.
                CheckSaveOcrResults(currentDocument, value, false);

                currentDocument = value;

                // savedSettings stays null when the value is null. Clearing the current document
                // therefore leaves the fields, pages and image viewer view models with null
                // settings, while batch fields keep the batch settings.
                object savedSettings = null; ValidationSettings setts = Settings;
                var workflowDoc = value?.Document;
                if (value != null)
                {
                    value.IsSelected = true;

                    // With a Single profile, every document uses the batch settings. Otherwise the
                    // first stored mapping whose DocumentType matches, ignoring case, any of the
                    // document's type names supplies the profile. Example: a document typed
                    // Invoice matches a mapping for "invoice" and takes that mapping's profile; a
                    // document that no mapping covers gets a fresh ValidationSettings.
                    if(setts.ProfileType == ValidationProfileTypes.Single)
                    {
                        savedSettings = setts;
                    }
                    else
                    {
                        savedSettings = setts.StoredProfileMappings.FirstOrDefault(p => workflowDoc.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;

                        if (savedSettings != null)
                        {
                            // On a match, the fields view model is switched to the profile and
                            // given the document straight away, with its document field cleared
                            // first. The same document is assigned to it again further down, after
                            // OCR results load.
                            FieldsViewModel.Settings = (ValidationSettings)savedSettings;
                            FieldsViewModel.document = null;
                            FieldsViewModel.Document = workflowDoc;
                        }
                    }

                    if (savedSettings == null)
                    {
                        savedSettings = new ValidationSettings();
                    }
                }

                FieldsViewModel.Settings = (ValidationSettings)savedSettings;
                BatchFieldsViewModel.Settings = setts;
                PagesViewModel.Settings = (ValidationSettings)savedSettings;
                ImageViewerViewModel.Settings = (ValidationSettings)savedSettings;

                if (value != null)
                {
                    // The new document is marked active after the deactivation loop above; the
                    // second loop repeats the reset for every other document.
                    value.IsActive = true;

                    foreach (TreeDocumentViewModel doc in Documents)
                    {
                        if (doc != value) doc.IsActive = false;
                    }

                    // SelectedPageIndex and DocumentIndexViewer both come from the document's
                    // position in Documents. DocumentIndexViewer is one-based, so the third
                    // document shows as 3.
                    SelectedPageIndex = Documents.IndexOf(value);
                    
                    // OCR results for the new document are loaded before the document is handed to
                    // the fields, batch fields, pages and image viewer view models.
                    LoadOcrResults(workflowDoc);

                    FieldsViewModel.Document = workflowDoc;
                    BatchFieldsViewModel.Document = workflowDoc;
                    PagesViewModel.Document = value;
                    ImageViewerViewModel.Document = workflowDoc;
                    currentDocument = value;

                    // The viewer opens at page 0 on the first medium, or on null for a document
                    // with no media.
                    ImageViewerViewModel.CurrentMedium = workflowDoc.Media.FirstOrDefault();
                    ImageViewerViewModel.PageIndex = 0;

                    DocumentIndexViewer = Documents.IndexOf(value) + 1;
                }

                // The search position counts only documents marked as search matches. Example:
                // with matches at positions 2, 5 and 7 and the current document at 5,
                // DocumentSearchIndexViewer becomes 2. If the current document is not a match, the
                // old value is kept.
                if (currentDocument != null && currentDocument.IsSearchMatchVisibility)
                {
                    DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                }

                StateHasChanged?.Invoke(ViewRegions.Fields);
                StateHasChanged?.Invoke(ViewRegions.Documents);
                StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);

                LogDebug("Document set");
            }
        }
    }

    /// <summary>
    /// Switches documents like CurrentDocument, with these differences: null is ignored,
    /// SelectedPageIndex is updated only in profile-mapping mode, and the selected field is
    /// cleared. The search position is recomputed whenever DocumentSearchVisibility is on, and only
    /// the fields region is redrawn, even when the value did not change.
    /// </summary>
    public override TreeDocumentViewModel CurrentDocumentViewer
    {
        get
        {
            return currentDocument;
        }
        set
        {
            if (value == null) return;

            if (currentDocument != value)
            {
                LogDebug("Set currentDocumentViewer");

                foreach (TreeDocumentViewModel doc in Documents)
                {
                    doc.IsActive = false;
                }

                if (currentDocument != null) currentDocument.IsSelected = false;

                // As in CurrentDocument, the outgoing document is still in currentDocument when
                // CheckSaveOcrResults runs.
                CheckSaveOcrResults(currentDocument, value, false);
                object savedSettings = null; var workflowDoc = value.Document;

                if (value != null)
                {
                    value.IsSelected = true;
                    value.IsActive = true;

                    ValidationSettings setts = Settings;

                    if (setts.ProfileType == ValidationProfileTypes.Single)
                    {
                        savedSettings = setts;
                    }
                    else
                    {
                        savedSettings = setts.StoredProfileMappings.FirstOrDefault(p => workflowDoc.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;
                        SelectedPageIndex = Documents.IndexOf(value);
                    }
                    if (savedSettings == null)
                    {
                        savedSettings = new ValidationSettings();
                    }
                }
                FieldsViewModel.Settings = (ValidationSettings)savedSettings;
                BatchFieldsViewModel.Settings = Settings;
                PagesViewModel.Settings = (ValidationSettings)savedSettings;
                ImageViewerViewModel.Settings = (ValidationSettings)savedSettings;

                LoadOcrResults(workflowDoc);

                FieldsViewModel.Document = workflowDoc;
                BatchFieldsViewModel.Document = workflowDoc;
                PagesViewModel.Document = value;
                ImageViewerViewModel.Document = workflowDoc;

                // Drops any field selection carried over from the previous document.
                FieldsViewModel.SelectedField = null;

                ImageViewerViewModel.CurrentMedium = workflowDoc.Media.FirstOrDefault();
                ImageViewerViewModel.PageIndex = 0;

                DocumentIndexViewer = Documents.IndexOf(value) + 1;
                // currentDocument is updated only after the child view models hold the new
                // document; CurrentDocument sets it before choosing settings.
                currentDocument = value;

                if (currentDocument != null && DocumentSearchVisibility)
                {
                    DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                }

                LogDebug("CurrentDocumentViewer set");
            }

            // This redraw sits outside the change check, so assigning the document that is already
            // current still refreshes the fields region.
            StateHasChanged?.Invoke(ViewRegions.Fields);
        }
    }

    public BatchCloseOptionsDialogViewModel BatchCloseOptionsDialogVm { get; set; }

    public DocumentPropsDialogViewModelV DocumentPropsDialogVm { get; set; }

    protected override ActivityTypes ModuleActivityType => ActivityTypes.Validation;
    protected override ActivityTypes NextBatchActivityType => ActivityTypes.Validation;
    /// <summary>
    /// Auto-save temp files and the working folder both resolve to the process's validation working
    /// folder.
    /// </summary>
    protected override string GetAutoSaveTempFilesFolder(BaseDocumentProcess proc) => proc.ValidationWorkingFolder;
    protected override string GetWorkingFolder(BaseDocumentProcess proc) => proc.ValidationWorkingFolder;

    /// <summary>
    /// Loads the workflow's validation settings, lets each profile mapping store its items, and
    /// keeps a copy of the mappings, made by ObjectCopier.Clone, in StoredProfileMappings. Both
    /// document setters read profiles from that copy, not from ProfileMappings.
    /// </summary>
    protected override ValidationSettings LoadSettings(BaseDocumentProcess proc)
    {
        var st = LoadWorkflowAndSettings<ValidationSettings>(proc, ProfilesCollection.ValidationSettingsProfiles);
        st.ProfileMappings.ForEach(p => p.StoreItems());
        st.StoredProfileMappings = ObjectCopier.Clone(st.ProfileMappings);
        return st;
    }

    /// <summary>
    /// Assigns the process without going through the DocProcess setter, so no assembly lookup,
    /// event wiring, temp-file clearing or batch-loaded script event happens.
    /// </summary>
    protected override void SetDocProcessField(BaseDocumentProcess proc)
    {
        _docProcess = proc;
    }

    protected override TreeDocumentViewModel CreateTreeDocumentViewModel(WorkflowDocument doc)
        => new TreeDocumentViewModelV(doc, this, DocProcess, Settings);

    /// <summary>
    /// Delegates to the document fields view model's MoveToNextField.
    /// </summary>
    protected override async Task MoveToFirstInvalidFieldAsync()
        => await FieldsViewModel.MoveToNextField();

    protected override IImageViewerViewModelBase ImageViewerBase => ImageViewerViewModel;
    protected override string BatchNotFoundMessageKey => "Message_Error_BatchNotFound";
    protected override string BatchOpeningMessageKey => "Message_Error_BatchOpening";
    protected override string BatchChangedExternallyMessageKey => "Message_Error_BatchChangedExternally";
    protected override string BatchOpenAlreadyMessageKey => "Message_Error_BatchOpenAlready";

    protected override bool LocksAtActionLevel => true;
    protected override bool ContinueOnCapturedContextAfterSave => IsAutoLoadNextBatch;

    protected override void OnBatchLockedError() => SendError("Message_Error_BatchOpenAlready");

    protected override bool SaveChangesOnDisconnect => true;
    protected override string DisconnectFallbackNote => "Connection lost (no save)";

    /// <summary>
    /// Any exception from loading the next batch is logged, reported as
    /// Message_Error_AutoLoadNextBatch and turned into false, so it does not reach the caller.
    /// </summary>
    protected override async Task<bool> TryAutoLoadNextBatchAsync(IMonitorService svc)
    {
        try
        {
            return await AutoLoadNextBatchCoreAsync(svc);
        }
        catch (Exception ex)
        {
            SendError("Message_Error_AutoLoadNextBatch");
            LogError(ex, "Error automatically loading next batch");
            return false;
        }
    }

    /// <summary>
    /// Disposes the four child view models; the null-conditional calls skip any that are null.
    /// </summary>
    protected override void DisposeViewModels()
    {
        BatchFieldsViewModel?.Dispose();
        FieldsViewModel?.Dispose();
        PagesViewModel?.Dispose();
        ImageViewerViewModel?.Dispose();
    }

    /// <summary>
    /// Drops the references to the current document and the close dialog view model.
    /// </summary>
    protected override void OnDisposing()
    {
        currentDocument = null;
        BatchCloseOptionsDialogVm = null;
    }

    /// <summary>
    /// Reports the current document as validated to the script hook, then looks for work left. It
    /// checks in order: the first invalid document after the current one, the first invalid
    /// document from the start up to the current one, and a batch-level extraction result that
    /// still needs attention. If none remains and every document has media, the batch is closed,
    /// either directly or after a confirmation. The method returns false only when the first step
    /// throws; later errors are logged and reported, and it still returns true.
    /// </summary>
    internal override async Task<bool> MoveToNextDocument()
    {
        try
        {
            // Any exception in this step stops the method before any navigation happens.
            ScriptEventHelper.ProcessDocumentValidated(CurrentDocument.Document, Settings.Name);
        }
        catch (Exception)
        {
            return false;
        }

        try
        {
            int currentIndex = -1;

            if (CurrentDocument != null)
            {
                currentIndex = Documents.IndexOf(CurrentDocument);
            }

            bool bAllDocsValid = true;

            // Example with four documents and the current one at index 1: if documents 0 and 3 are
            // invalid, the forward scan picks 3. If only document 0 is invalid, the forward scan
            // finds nothing and the wrap-around scan below picks 0.
            for (int i = currentIndex + 1; i < Documents.Count; i++)
            {
                if (!Documents[i].Document.IsExternalProcessValid)
                {
                    bAllDocsValid = false;
                    CurrentDocument = Documents[i];
                    await FieldsViewModel.MoveToNextField();
                    break;
                }
            }

            if (bAllDocsValid)
            {
                // The wrap-around scan includes the current index. If it reaches the current
                // document, that document is still invalid just after being reported as validated;
                // the index is logged and reported instead of navigating.
                for (int i = 0; i <= currentIndex; i++)
                {
                    if (!Documents[i].Document.IsExternalProcessValid)
                    {
                        bAllDocsValid = false;
                        if (CurrentDocument == Documents[i])
                        {
                            ImageViewerViewModel.PageIndex = 0;
                            LogError(null, $"IsExternalProcessValid mismatch on document '{i}'");
                            SendError("Message_Error_DocumentValidation_Mismatch", new string[] { i.ToString() });
                            break;
                        }
                        CurrentDocument = Documents[i];
                        await FieldsViewModel.MoveToNextField();
                        break;
                    }
                }
            }

            // With all documents valid, batch-level extraction results are checked. A result that
            // is unconfirmed, modified or invalid stops the close and moves to the next batch
            // field, unless that result is forced.
            if (bAllDocsValid && DocProcess.ExtractionResults != null)
            {
                foreach (IExtractionResult result in DocProcess.ExtractionResults.Results)
                {
                    if (!result.IsValidationConfirmed || result.IsValidationModified ||
                        !result.IsValidationValid)
                    {
                        if (!result.IsValidationForced)
                        {
                            bAllDocsValid = false;
                            await BatchFieldsViewModel.MoveToNextField();
                            break;
                        }
                    }
                }
            }

            if (bAllDocsValid)
            {
                // A document with no media blocks the automatic close, and this method shows
                // nothing in that case.
                if (!Documents.Any(p => !p.Document.Media.Any()))
                {
                    if (Settings.CloseBatchDialogLogic == CloseBatchDialogLogic.NoDialog)
                    {
                        await BatchClose(false, null);
                    }
                    else
                    {
                        // The batch closes only if the confirmation is accepted. The last argument
                        // is whether the setting is FocusYes.
                        ModalService.ShowPopupConfirm(GetTranslation("Message_CloseBatch_Title"), GetTranslation("Message_CloseBatch_Confirm"),
                            async () => { await BatchClose(false, null); },
                            Settings.CloseBatchDialogLogic == CloseBatchDialogLogic.FocusYes);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error moving to the next document");
            SendError("Message_Error_MoveToDocument", new string[] { "Move_Next" });
        }
        LogDebug("End MoveToNextDocument");
        return true;
    }

    #region ActionButtonEvents
    /// <summary>
    /// Starts the move to the next field without awaiting it, then redraws every region. This
    /// happens only when a process and the pages and fields view models exist; the method always
    /// returns true.
    /// </summary>
    public async Task<bool> EnterKeyPressed()
    {
        if (PagesViewModel != null && FieldsViewModel != null && DocProcess != null)
        {
            _ = FieldsViewModel?.MoveToNextField();
            StateHasChanged(ViewRegions.All);
        }
        return true;
    }
    #endregion

    #region Close methods
    /// <summary>
    /// Builds or refreshes the close options dialog. canClose needs every document to be valid.
    /// canClosePartial needs at least one valid document, PartialRelease on and
    /// PartialValidationPrevention off on the process; isPartialVisible needs only the last two.
    /// Empty documents produce an error, but the dialog still opens.
    /// </summary>
    internal void ShowBatchCloseOptionsDialog()
    {
        LogDebug("Start ShowDialogs");
        try
        {
            if (DocProcess != null)
            {
                bool canClose = Documents.All(p => p.Document.IsExternalProcessValid);
                bool canClosePartial = Documents.Any(p => p.Document.IsExternalProcessValid) && Settings.PartialRelease && !_docProcess.PartialValidationPrevention;
                bool isPartialVisible = Settings.PartialRelease && !_docProcess.PartialValidationPrevention;

                if (Documents.Any(p => !p.Document.Media.Any()))
                {
                    SendError("Message_Error_EmptyDocuments");
                }

                // The dialog view model is created with the note and claim flags when none exists.
                // If one already exists, only the three close flags are refreshed, so
                // LastProcessNote and the claim flags keep their values from creation.
                // HandleBatchCloseOptions sets it back to null.
                if (BatchCloseOptionsDialogVm == null)
                {
                    BatchCloseOptionsDialogVm = new BatchCloseOptionsDialogViewModel(
                        canClose, 
                        canClosePartial, 
                        isPartialVisible, LastProcessNote,
                        HasGeneralClaim(ClaimTypesGeneral.ValProcessDelete), 
                        HasGeneralClaim(ClaimTypesGeneral.ValProcessMoveTo), 
                        HasGeneralClaim(ClaimTypesGeneral.ValProcessReject)
                    );
                }
                else
                {
                    BatchCloseOptionsDialogVm.CanClose = canClose;
                    BatchCloseOptionsDialogVm.CanClosePartial = canClosePartial;
                    BatchCloseOptionsDialogVm.IsPartialVisible = isPartialVisible;
                }

                BatchCloseOptionsDialogVm.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error showing BatchcloseOptionsDialog");
            SendError(ex.Message);
        }
        LogDebug("End ShowDialogs");
    }

    /// <summary>
    /// Runs the operation chosen in the dialog with the dialog's note, then discards the dialog
    /// view model so the next ShowBatchCloseOptionsDialog builds a new one. An option not listed
    /// runs nothing, and the method returns true whatever the operation returned.
    /// </summary>
    internal async Task<bool> HandleBatchCloseOptions()
    {
        switch (BatchCloseOptionsDialogVm.Option)
        {
            case BatchCloseOptions.SuspendWithChanges:
                await BatchSuspend(true, BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.SuspendWithoutChanges:
                await BatchSuspend(false, BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.Close:
                await BatchClose(false, BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.ClosePartial:
                await BatchClosePartial(false, BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.Reject:
                await BatchReject(BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.Delete:
                await BatchDelete(BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.MoveToError:
                await BatchMoveToError(BatchCloseOptionsDialogVm.Note);
                break;
            case BatchCloseOptions.MoveToProcessed:
                await BatchMoveToProcessed(BatchCloseOptionsDialogVm.Note);
                break;
        }

        BatchCloseOptionsDialogVm = null;

        return true;
    }

    /// <summary>
    /// Returns false when another operation is running or a document has no media, and true
    /// otherwise, including after errors, which are logged and reported. For users without the
    /// ValTraining claim, ValidationTrainingPrevention is set on the process before any check.
    /// </summary>
    internal async Task<bool> BatchClose(bool ignoreScriptError, string note)
    {
        try
        {
            if (DocProcess != null)
            {
                if (IsOperationRunning)
                {
                    return false;
                }
                IsOperationRunning = true;
                LogInformation($"Start BatchClose {ignoreScriptError} {note}");

                if (!HasGeneralClaim(ClaimTypesGeneral.ValTraining))
                {
                    _docProcess.ValidationTrainingPrevention = true;
                }

                // Empty documents end the close and offer a suspend with changes instead. The
                // running flag is cleared first, because the offered BatchSuspend may run later.
                if (Documents.Any(p => p != null && !p.Document.Media.Any()))
                {
                    IsOperationRunning = false;
                    ModalService.ShowPopupConfirm(Localize["Confirm_BatchCloseFailed_Title"], Localize["Confirm_BatchCloseFailed_Empty"],
                        async () => { await BatchSuspend(true, null); });
                    return false;
                }

                // Invalid documents also only offer a suspend; here the running flag is cleared at
                // the end of the method.
                if (Documents.Any(p => !p.Document.IsExternalProcessValid))
                {
                    ModalService.ShowPopupConfirm(Localize["Confirm_BatchCloseFailed_Title"],
                        Localize["Confirm_BatchCloseFailed_Invalid"],
                        async () => { await BatchSuspend(true, null); });
                }
                else
                {
                    // GenerateMissingAlternatives runs before the script hook. The batch is saved
                    // as Completed only when the hook returns true; when it returns false, the
                    // batch is not saved and this method shows no message.
                    GenerateMissingAlternatives();

                    bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Completed);

                    if (success)
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Completed, note, true, true);
                    }
                }

                LogDebug("End BatchClose");
                IsOperationRunning = false;
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error in BatchClose");
            SendError("Message_Error_BatchClosing");
            IsOperationRunning = false;
        }
        return true;
    }

    /// <summary>
    /// Partial close keeps the same running-flag guard and empty-document check as BatchClose. It
    /// does anything further only when PartialRelease is on and the process does not prevent
    /// partial validation.
    /// </summary>
    internal async Task<bool> BatchClosePartial(bool ignoreScriptError, string note)
    {
        try
        {
            if (DocProcess != null)
            {
                if (IsOperationRunning)
                {
                    return false;
                }
                IsOperationRunning = true;
                LogInformation($"Start BatchClosePartial {ignoreScriptError} {note}");

                if (Documents.Any(p => p != null && !p.Document.Media.Any()))
                {
                    IsOperationRunning = false;
                    ModalService.ShowPopupConfirm(Localize["Confirm_BatchCloseFailed_Title"], Localize["Confirm_BatchCloseFailed_Empty"],
                        async () => { await BatchSuspend(true, null); });
                    return false;
                }

                if (Settings.PartialRelease && !_docProcess.PartialValidationPrevention)
                {
                    // index counts the invalid documents. With five documents, zero invalid closes
                    // the whole batch through BatchClose, two invalid closes the batch partially,
                    // and all five invalid sends Message_Error_NoValidDocuments.
                    int index = Documents.Count(p => !p.Document.IsExternalProcessValid);
                    if (index >= 0 && index < Documents.Count)
                    {
                        if (index == 0)
                        {
                            // The running flag is cleared before delegating, because BatchClose
                            // returns false while it is set.
                            IsOperationRunning = false;
                            await BatchClose(false, note);
                        }
                        else
                        {
                            // Records the partial suspension against the current activity and
                            // marks each still-invalid document as not valid for partial
                            // validation, before the script hook runs and the state is saved.
                            DocProcess.PartialValidationSuspended = true;
                            DocProcess.PartialValidationActivityId = DocProcess.CurrentActivityId;

                            foreach (var doc in Documents.Where(p => !p.Document.IsExternalProcessValid))
                            {
                                doc.Document.IsPartialValidationValid = false;
                            }

                            bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Completed);

                            if (success)
                            {
                                await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Completed, note, true, true);
                            }
                        }
                    }
                    else
                    {
                        SendError("Message_Error_NoValidDocuments");
                    }
                }
            }
            LogDebug("End BatchClosePartial");
            IsOperationRunning = false;
        }
        catch (Exception ex)
        {
            LogError(ex, "Error in BatchClosePartial");
            SendError("Message_Error_BatchClosing");
            IsOperationRunning = false;
        }
        return true;
    }

    /// <summary>
    /// Runs only with a loaded process and the ValProcessReject claim. If the script hook reports
    /// failure, the user can still save the batch as Rejected through a confirmation; otherwise it
    /// is saved at once. The view is redrawn afterwards unless the method returned early because
    /// another operation was running.
    /// </summary>
    internal async Task<bool> BatchReject(string note)
    {
        try
        {
            if (DocProcess != null && HasGeneralClaim(ClaimTypesGeneral.ValProcessReject))
            {
                if (IsOperationRunning)
                {
                    return false;
                }
                IsOperationRunning = true;
                LogInformation("Start BatchReject " + note);

                bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Rejected);

                if (!success)
                {
                    ModalService.ShowPopupConfirm(GetTranslation("Message_ScriptError_Title"),
                        GetTranslation("Message_ScriptError_BatchReject"),
                        async () =>
                        {
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false, true);
                        });
                }
                else
                {
                    await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false, true);
                }
                LogDebug("End BatchReject");
                IsOperationRunning = false;
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error on BatchReject");
            SendError("Message_Error_BatchRejecting");
            IsOperationRunning = false;
        }
        StateHasChanged(ViewRegions.All);
        return true;
    }

    /// <summary>
    /// Follows the same flow as BatchReject for the Delete state, gated by the ValProcessDelete
    /// claim. An extra outer try logs and reports anything that escapes the inner handling.
    /// </summary>
    internal async Task<bool> BatchDelete(string note)
    {
        try
        {
            try
            {
                if (DocProcess != null && HasGeneralClaim(ClaimTypesGeneral.ValProcessDelete))
                {
                    if (IsOperationRunning)
                    {
                        return false;
                    }
                    IsOperationRunning = true;
                    LogInformation("Start BatchDelete " + note);

                    bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Delete);

                    if (!success)
                    {
                        ModalService.ShowPopupConfirm(GetTranslation("Message_ScriptError_Title"),
                            GetTranslation("Message_ScriptError_BatchDelete"),
                            async () =>
                            {
                                await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Delete, note, false, true);
                            });
                    }
                    else
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Delete, note, false, true);
                    }
                    LogDebug("End BatchDelete");
                    IsOperationRunning = false;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchDeleting");
                SendError("Message_Error_BatchRejecting");
                IsOperationRunning = false;
            }
            StateHasChanged(ViewRegions.All);
            return true;
        }
        catch (Exception ex)
        {
            LogError(ex, "Error on BatchDelete");
            SendError("Message_Error_BatchDeletion");
        }
        return true;
    }

    /// <summary>
    /// Follows the same flow for the MoveToError state, gated by the ValProcessMoveTo claim.
    /// </summary>
    internal async Task<bool> BatchMoveToError(string note)
    {
        try
        {
            try
            {
                if (DocProcess != null && HasGeneralClaim(ClaimTypesGeneral.ValProcessMoveTo))
                {
                    if (IsOperationRunning)
                    {
                        return false;
                    }
                    IsOperationRunning = true;
                    LogInformation("Start BatchMoveToError " + note);

                    bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.MoveToError);

                    if (!success)
                    {
                        ModalService.ShowPopupConfirm(GetTranslation("Message_ScriptError_Title"),
                            GetTranslation("Message_ScriptError_BatchMoveToError"),
                            async () =>
                            {
                                await SaveBatchState(CurrentExternalObjectPath, ActivityStates.MoveToError, note, false, true);
                            });
                    }
                    else
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.MoveToError, note, false, true);
                    }
                    LogDebug("End BatchMoveToError");
                    IsOperationRunning = false;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchMoveToError");
                SendError("Message_Error_BatchRejecting");
                IsOperationRunning = false;
            }
            StateHasChanged(ViewRegions.All);
            return true;
        }
        catch (Exception ex)
        {
            LogError(ex, "Error on BatchMoveToError");
            SendError("Message_Error_BatchDeletion");
        }
        return true;
    }

    /// <summary>
    /// Follows the same flow for the MoveToProcessed state, sharing the ValProcessMoveTo claim with
    /// BatchMoveToError.
    /// </summary>
    internal async Task<bool> BatchMoveToProcessed(string note)
    {
        try
        {
            try
            {
                if (DocProcess != null && HasGeneralClaim(ClaimTypesGeneral.ValProcessMoveTo))
                {
                    if (IsOperationRunning)
                    {
                        return false;
                    }
                    IsOperationRunning = true;
                    LogInformation("Start BatchMoveToProcessed " + note);

                    bool success = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.MoveToProcessed);

                    if (!success)
                    {
                        ModalService.ShowPopupConfirm(GetTranslation("Message_ScriptError_Title"),
                            GetTranslation("Message_ScriptError_BatchMoveToProcessed"),
                            async () =>
                            {
                                await SaveBatchState(CurrentExternalObjectPath, ActivityStates.MoveToProcessed, note, false, true);
                            });
                    }
                    else
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.MoveToProcessed, note, false, true);
                    }
                    LogDebug("End BatchMoveToProcessed");
                    IsOperationRunning = false;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchMoveToProcessed");
                SendError("Message_Error_BatchRejecting");
                IsOperationRunning = false;
            }
            StateHasChanged(ViewRegions.All);
            return true;
        }
        catch (Exception ex)
        {
            LogError(ex, "Error on BatchMoveToProcessed");
            SendError("Message_Error_BatchDeletion");
        }
        return true;
    }
    #endregion
}

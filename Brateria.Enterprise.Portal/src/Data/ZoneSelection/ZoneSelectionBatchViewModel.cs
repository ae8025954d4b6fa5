/*
 * Drives the zone-selection validation screen for a batch. It works in one of two modes, chosen by
 * IsOriginDossierManager. In single mode it loads one process from its serialized JSON file, or
 * from a newer autosave. In dossier mode it merges several dossier documents, each from its own
 * process, into one synthetic document process. Loading sets Settings first, then DocProcess,
 * whose setter starts scripting and autosave, and then fills Documents and picks a starting
 * document. Saves write "<objectPath>.temp", then rotate it into place with a ".bck" backup before
 * logging the end of the process step. The shared IsOperationRunning flag keeps saves, autosaves
 * and HQ image generation from overlapping. Black/white listing, page comments, bulk operations,
 * exports, training files and content search are handed to helper objects that are created on
 * first use.
 */
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Activities.ZoneSelection.BwListing;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Bulk;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using Brateria.Enterprise.Portal.Data.ZoneSelection.FieldsViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection.StructureViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures.DbContexts;
using Telerik.Blazor;
using Brateria.Enterprise.Activities.DossierManager.Services;
using Brateria.Dossiers.Contracts.V1.Document.Enums;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Brateria.Enterprise.Portal.Data.Shared.Dialogs;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    /// <summary>
    /// Single and dossier behaviour differ throughout: closing, suspending, saving, the autosave
    /// timer and dossier manager updates all branch on IsOriginDossierManager, which is fixed by
    /// the constructor.
    /// </summary>
    public class ZoneSelectionBatchViewModel : BaseBatchViewModel
    {
        /// <summary>
        /// Stays null until the ActionItems getter builds the list on first read, so the user's
        /// claims are checked once per list and not on every redraw.
        /// </summary>
        private List<ActionItem> _actionItems = null;
        private BaseDocumentProcess _docProcess;
        /// <summary>
        /// Helper coordinators behind these fields are built on demand by the matching private
        /// properties, each receiving this view model, so they share its documents, settings and
        /// services.
        /// </summary>
        private Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing.BwListingCoordinator _bwListing;
        private Brateria.Enterprise.Portal.Data.ZoneSelection.PageComments.PageCommentNavigator _pageCommentNavigator;
        private BulkDocumentOperations _bulkOperations;
        private Brateria.Enterprise.Portal.Data.ZoneSelection.Exports.ZoneSelectionExportService _exportService;
        private Brateria.Enterprise.Portal.Data.ZoneSelection.Training.ZoneSelectionTrainingExporter _trainingExporter;
        private Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch.ContentSearchCoordinator _contentSearch;
        /// <summary>
        /// Set at the very end of Dispose(bool), so a second call after a completed dispose returns
        /// at once.
        /// </summary>
        private bool _isDisposed;

        internal List<BwListResultItem> TempBwListChanges { get; } = [];

        /// <summary>
        /// Reloaded through LoadCustomTagsFile after every batch load, so it always reflects the
        /// tags file of the batch that is currently open.
        /// </summary>
        internal List<string> DossierCustomTags { get; } = [];
        internal List<string> TempCustomTagChanges { get; } = [];
        internal List<string> TempCustomTagRemovals { get; } = [];
        internal List<KeyValuePair<string, string>> DossierExtrapolateValuesAll = new();
        internal List<KeyValuePair<string, string>> DossierExtrapolateValuesInvalid = new();
        internal List<KeyValuePair<string, string>> DossierExtrapolateValuesGlobal = new();
        internal List<string> DossierRemoveValuesAll = new();
        internal List<string> DossierRemoveValuesInvalid = new();
        internal List<string> DossierRemoveValuesGlobal = new();

        /// <summary>
        /// Deep copy of the export documents, taken at load time only when
        /// Settings.IsStoreExtInfoUsers is on. CollectDocumentChanges compares the edited documents
        /// against it. When the setting is off it stays null, which CollectDocumentChanges treats
        /// as an empty list, so no change records are produced.
        /// </summary>
        private List<WorkflowDocument> OriginalDocStates { get; set; }
        /// <summary>
        /// Maps an external document id to the set of activities done on it in dossier mode. The
        /// HashSet keeps a repeated activity only once. SaveBatchStateMulti reads it when sending
        /// the document's state to the dossier manager.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<DocumentActivityType>> _documentActivityHistory = new();


        /// <summary>
        /// Only stores services and builds the child view models; no batch is loaded yet.
        /// PreventAllValidPopup starts equal to isOriginDossierManager, so in dossier mode the
        /// first "all documents valid" prompt from MoveToNextDocument is suppressed once.
        /// FieldsViewModel receives DocProcess while the backing field is still null; the
        /// DocProcess setter pushes the real process to it later.
        /// </summary>
        public ZoneSelectionBatchViewModel(ClaimsGroup cg, Services.ModalService modalService, Services.SpinnerService spinnerService, IServiceScopeFactory scopeFactory, IDbContextFactory<SqlDbContext> sqlDbContextFactory, bool isOriginDossierManager, string dossierManagerApiUrl, string dossierManagerApiKey, Services.ZipHandlingService zipHandlingService
            )
        {
            ModalService = modalService;
            SpinnerService = spinnerService;
            ScopeFactory = scopeFactory;
            SqlDbContextFactory = sqlDbContextFactory;
            ZipHandlingService = zipHandlingService;
            DossierManagerApiUrl = dossierManagerApiUrl;
            DossierManagerApiKey = dossierManagerApiKey;

            ClaimsGroup = cg;
            IsOriginDossierManager = isOriginDossierManager;
            PreventAllValidPopup = isOriginDossierManager;
            ScriptEventHelper = new ScriptEventHelperZ(this);
            FieldsViewModel = new FieldsViewModelZ(null, null, this, FieldTypes.Document, DocProcess);
            ImageViewerViewModel = new ImageViewerViewModelZ(null, null, this, modalService);
            AllowBulkSelection = true;
        }

        protected internal override bool HasGeneralClaim(ClaimTypesGeneral claim)
        {
            // A claim counts as granted when the user holds it or holds ZsAllActions, both scoped
            // to WorkflowId. The loaders set WorkflowId, so checks made before a batch is loaded
            // use its default value.
            return ClaimsGroup.HasGeneralClaim(claim, WorkflowId) || ClaimsGroup.HasGeneralClaim(ClaimTypesGeneral.ZsAllActions, WorkflowId);
        }

        /// <summary>
        /// Seeded by the DocProcess setter from the InitialDescriptionValue of the container field
        /// named in Settings.ZoneSelectionContainerFieldName.
        /// </summary>
        internal string LastRefusalGround { get; set; }

        /// <summary>
        /// Extraction result of the current document whose field name matches
        /// Settings.ZoneSelectionContainerFieldName, ignoring case. Both current-document setters
        /// recompute it, and Dispose clears it. It is null when the document has no such field.
        /// </summary>
        public IExtractionResult ZoneSelectionField { get; set; }

        private bool _isActionsMenuExpanded = true;
        /// <summary>
        /// Collapsing the menu empties the content search results and redraws the zones in the
        /// image viewer, so search highlights disappear with it. Expanding only stores the value.
        /// </summary>
        public bool IsActionsMenuExpanded
        {
            get => _isActionsMenuExpanded;
            set
            {
                _isActionsMenuExpanded = value;
                if (!value)
                {
                    ReplaceContentSearchResults(new List<ContentSearchResult>());
                    ImageViewerViewModel.UpdateZoneSelectionZones();
                    LogDebug($"Set IsActionsMenuExpanded {value}");
                }
            }
        }

        /// <summary>
        /// Built once and cached. Editing actions appear only with the ZsBatchEditing claim, while
        /// PAGECOMMENT is always present. For example, a user without the claim gets one item, and
        /// a user with it gets six: the four editing actions, then the comment, then the
        /// danger-styled clear-all action. Because of the cache, a claim change after the first
        /// read is not reflected.
        /// </summary>
        public List<ActionItem> ActionItems
        {
            get
            {
                if (_actionItems == null)
                {
                    LogDebug("Create ActionItems collection");
                    _actionItems = new List<ActionItem>();
                    if (HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing))
                    {
                        _actionItems.Add(new ActionItem() { Name = "SETDESCRIPTIONVALUE", DisplayName = GetTranslation("Action_SetDescriptionValue"), ToolTip = GetTranslation("Action_SetDescriptionValue_ToolTip"), Icon = "icon-actionsetdisplayvalue", IconWidth = 16, IconHeight = 20 });
                        _actionItems.Add(new ActionItem() { Name = "BLACKLIST", DisplayName = GetTranslation("Action_BlackList"), ToolTip = GetTranslation("Action_BlackList_ToolTip"), Icon = "icon-actionblacklist", IconWidth = 16, IconHeight = 16 });
                        _actionItems.Add(new ActionItem() { Name = "WHITELIST", DisplayName = GetTranslation("Action_WhiteList"), ToolTip = GetTranslation("Action_WhiteList_ToolTip"), Icon = "icon-actionwhitelist", IconWidth = 16, IconHeight = 16 });
                        _actionItems.Add(new ActionItem() { Name = "UNDO", DisplayName = GetTranslation("Action_Undo"), ToolTip = GetTranslation("Action_Undo_ToolTip"), Icon = "icon-actionundo", IconWidth = 20, IconHeight = 20 });
                    }
                    _actionItems.Add(new ActionItem() { Name = "PAGECOMMENT", DisplayName = GetTranslation("Action_Comment"), ToolTip = GetTranslation("Action_Comment_ToolTip"), Icon = "icon-actionpagecomment", IconWidth = 20, IconHeight = 20 });
                    if (HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing))
                    {
                        _actionItems.Add(new ActionItem() { Name = "CLEARALLFIELDS", DisplayName = GetTranslation("Action_ClearAllZones"), ToolTip = GetTranslation("Action_ClearAllZones_ToolTip"), Icon = "icon-actionclearallzones", IconWidth = 20, IconHeight = 20, IsDanger = true });
                    }
                    LogDebug("ActionItems collection created");
                }
                return _actionItems;
            }
        }

        /// <summary>
        /// The order here matters. Validation events of a replaced process are detached first. For
        /// a new process the script helper is loaded from the project assembly before the process's
        /// validation events are initialized, and ProcessBatchLoaded fires only after
        /// FieldsViewModel has the process. Settings must already be assigned, because the assembly
        /// path and the container field come from it; this is why both loaders assign Settings
        /// before DocProcess.
        /// </summary>
        public override BaseDocumentProcess DocProcess
        {
            get => _docProcess;
            set
            {
                if (_docProcess != null && _docProcess != value)
                {
                    _docProcess.DeInitializeValidationEvents();
                }
                if (value != null)
                {
                    if (!IsOriginDossierManager)
                    {
                        // Autosave runs only outside dossier mode. 900000 ms is 15 minutes between
                        // NotifyTimerElapsed calls.
                        AutoSaveTimer = new System.Timers.Timer(900000);
                        AutoSaveTimer.Elapsed += NotifyTimerElapsed;
                        AutoSaveTimer.Enabled = true;
                        AutoSaveTimer.Start();
                    }

                    LogDebug("Set DocProcess");
                    // The project folder comes from the project registered under the settings'
                    // ProjectId, and the assembly is expected in its "Assemblies" subfolder.
                    ProjectBasePath = Path.Combine(Path.GetDirectoryName(ProjectsCollection.GetItem(((SettingsProfile)Settings).ProjectId).ProjectPath), "Assemblies");
                    var projectId = Settings.ProjectId;
                    // Only the top level of that folder is searched, for an exact
                    // "<ProjectId>.dll", so a ProjectId of 12 looks for "12.dll". If the file is
                    // missing, an exception is thrown before _docProcess is replaced.
                    var sourceFile = new DirectoryInfo(ProjectBasePath).GetFiles(projectId + ".dll").FirstOrDefault()?.FullName;
                    if (sourceFile == null)
                    {
                        throw new Exception("Assembly file '" + sourceFile + "' not found");
                    }

                    ScriptEventHelper.Initialize(sourceFile);
                    value.InitializeValidationEvents();
                    ScriptEventHelper.CurrentProjectId = projectId;

                    var zoneSelectionField = Settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(Settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (zoneSelectionField != null)
                    {
                        LastRefusalGround = zoneSelectionField.InitialDescriptionValue;
                    }
                }
                // The field is assigned only after initialization has succeeded. An exception
                // above leaves the previous process in place, although its validation events were
                // already detached.
                _docProcess = value;
                if (value != null)
                {
                    // Temporary files are forgotten only when a new process arrives. Clearing the
                    // process on close or dispose keeps the list.
                    TempFilesList.Clear();
                }
                // Also runs for null, so closing a batch detaches the process from the fields view
                // as well.
                FieldsViewModel.DocProcess = value;
                if (value != null)
                {
                    ScriptEventHelper.ProcessBatchLoaded(value, Settings.Name);
                }
            }
        }

        /// <summary>
        /// Timer callback, running as an async void event handler on a timer thread. A tick is
        /// skipped while another save or operation holds IsOperationRunning. The timer is stopped
        /// during the save so a slow save cannot overlap the next tick, and it is restarted only
        /// after the save returns. Exceptions are swallowed, so the UI is never told about a failed
        /// autosave.
        /// </summary>
        private async void NotifyTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (IsOperationRunning)
                {
                    return;
                }

                AutoSaveTimer?.Stop();

                // Saves every document to "<CurrentExternalObjectPath>.temp", because
                // BatchSaveTask appends ".temp". LoadBatch resumes from that file on the next open
                // when it is larger than 100 bytes.
                await BatchSaveAsync(CurrentExternalObjectPath, DocProcess.ProcessId, true, Documents.ToList());

                AutoSaveTimer?.Start();
            }
            catch (Exception ex)
            {
                //edge case, new user not logged in yet sometimes causes crash
            }
        }

        public FieldsViewModelZ FieldsViewModel
        {
            get;
            set;
        }

        public ImageViewerViewModelZ ImageViewerViewModel
        {
            get;
            set;
        }

        /// <summary>
        /// Shared backing field for CurrentDocument and CurrentDocumentViewer. Dispose writes it
        /// directly to bypass the setters' loading logic.
        /// </summary>
        internal TreeDocumentViewModel currentDocument;

        /// <summary>
        /// Selecting the same document is a no-op. Null deactivates every document. For a new
        /// document, it is marked selected and active while all others become inactive, its OCR
        /// results are loaded, and the fields and image viewers switch to it at the first page. The
        /// view then scrolls it into view through ViewRegions.ActiveDocIntoView.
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

                LogDebug("Set currentDocument");

                WorkflowDocument doc;
                if (value == null)
                {
                    //deselect current doc
                    foreach (var pageItem in Documents)
                    {
                        pageItem.IsActive = false;
                    }
                }
                //deselect old
                if (currentDocument != null)
                {
                    currentDocument.IsSelected = false;
                }

                // Called before the field changes, so CheckSaveOcrResults receives the outgoing
                // document first and the incoming one second.
                CheckSaveOcrResults(currentDocument, value);

                currentDocument = value;
                doc = value?.Document;

                //select new
                if (value != null)
                {
                    value.IsSelected = true;
                }
                FieldsViewModel.Settings = this.Settings;
                ImageViewerViewModel.Settings = this.Settings;

                if (value != null)
                {
                    value.IsActive = true;
                    foreach (var pageItem in Documents)
                    {
                        if (pageItem != value)
                        {
                            pageItem.IsActive = false;
                        }
                    }
                    // SelectedPageIndex is zero-based, while DocumentIndexViewer below is
                    // one-based. For the third document the values are 2 and 3.
                    SelectedPageIndex = Documents.IndexOf(value);

                    LoadOcrResults(doc);
                    FieldsViewModel.Document = doc;
                    ImageViewerViewModel.Document = doc;
                    ZoneSelectionField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(Settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));

                    currentDocument = value;
                    ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                    ImageViewerViewModel.PageIndex = 0;
                    DocumentIndexViewer = Documents.IndexOf(value) + 1;
                }

                // Looked up again from the image viewer's document. When value is null the viewer
                // still holds the previous document, so the field is taken from that one.
                ZoneSelectionField = ImageViewerViewModel.Document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldsViewModel.Settings?.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));

                if (currentDocument != null && currentDocument.IsSearchMatchVisibility)
                {

                    // Position among the search matches, counted from 1. With matches at documents
                    // 2, 5 and 7 and document 5 current, the index is 2.
                    DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                }

                StateHasChanged(ViewRegions.ActiveDocIntoView);

                LogDebug("Document set");
            }
        }

        /// <summary>
        /// Used by the loaders to pick the starting document. It differs from CurrentDocument in
        /// several ways: it rejects null, deactivates every document first, calls
        /// CheckSaveOcrResults with a third argument of true, assigns the field only after the
        /// viewers are loaded, and updates the search index whenever DocumentSearchVisibility is
        /// on. It does not request the ActiveDocIntoView redraw.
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
                if (currentDocument == value)
                {
                    return;
                }

                LogDebug("Set currentDocumentViewer");

                WorkflowDocument doc;
                foreach (var pageItem in Documents)
                {
                    pageItem.IsActive = false;
                }
                //deselect old
                if (currentDocument != null)
                {
                    currentDocument.IsSelected = false;
                }

                CheckSaveOcrResults(currentDocument, value, true);

                //select new
                doc = value.Document;
                if (value != null)
                {
                    value.IsSelected = true;
                    value.IsActive = true;
                    SelectedPageIndex = Documents.IndexOf(value);
                }

                FieldsViewModel.Settings = this.Settings;
                ImageViewerViewModel.Settings = this.Settings;

                LoadOcrResults(doc);
                FieldsViewModel.Document = doc;
                ImageViewerViewModel.Document = doc;
                ZoneSelectionField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(Settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));
                ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                ImageViewerViewModel.PageIndex = 0;
                DocumentIndexViewer = Documents.IndexOf(value) + 1;

                currentDocument = value;

                if (currentDocument != null && DocumentSearchVisibility)
                {
                    DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                }

                LogDebug("CurrentDocumentViewer set");
            }
        }

        /// <summary>
        /// Set by ShowBatchOverviewDialog and cleared by CloseBatchOverView.
        /// </summary>
        public bool IsShowBatchOverviewDialog
        {
            get;
            set;
        }

        /// <summary>
        /// Created on the first ShowBatchCloseOptionsDialog call and reused after that, so a note
        /// typed earlier survives until HandleBatchCloseOptions clears the property.
        /// </summary>
        public BatchCloseOptionsDialogViewModelZ BatchCloseOptionsDialogVm
        {
            get;
            set;
        }

        public BwListingOptionsDialogViewModel BwListingOptionsDialogVm
        {
            get;
            set;
        }

        public BwListingChangesDialogViewModel BwListingChangesDialogVm
        {
            get;
            set;
        }

        public BwListingChangesDetailsDialogViewModel BwListingChangesDetailsDialogVm
        {
            get;
            set;
        }

        public DocumentRenameDialogViewModel DocumentRenameDialogVm
        {
            get;
            set;
        }

        public DocumentNoteDialogViewModel DocumentNoteDialogVm
        {
            get;
            set;
        }

        public DocumentTagDialogViewModel DocumentTagDialogVm
        {
            get;
            set;
        }

        /// <summary>
        /// Non-null only while the removal dialog is open. TryShowDocumentRemovalDialog creates it
        /// and its completion callback clears it.
        /// </summary>
        public DocumentRemovalDialogViewModel DocumentRemovalDialogVm
        {
            get;
            set;
        }

        public ZoneDescriptionTextDialogViewModel ZoneDescriptionTextDialogVm
        {
            get;
            set;
        }

        public PageCommentDialogViewModel PageCommentDialogVm
        {
            get;
            set;
        }


        /// <summary>
        /// Always returns true, because the dialog is always shown. The caller's action runs later,
        /// only when the dialog completes. The action is invoked before the dialog is cleared, so
        /// it can still read the dialog state.
        /// </summary>
        internal override bool TryShowDocumentRemovalDialog(string title, string message, bool showDetachChildren, Action<string, string, bool> action)
        {
            DocumentRemovalDialogVm = new DocumentRemovalDialogViewModel(title, message, showDetachChildren,
                (refusalGrounds, comment, detachChildren) =>
            {
                action?.Invoke(refusalGrounds, comment, detachChildren);
                DocumentRemovalDialogVm = null;
                StateHasChanged(ViewRegions.Dialogs);
            });
            StateHasChanged(ViewRegions.Dialogs);
            return true;
        }

        /// <summary>
        /// Makes sure each page of the first medium's OCR result has a validation page image. Work
        /// is needed when ValidationPages is null or no OCR result has exactly as many pages as
        /// there are validation pages. The missing indexes are those without a validation page of
        /// the same Index: OCR pages 0 to 4 with validation pages 0, 1 and 3 give [2, 4]. A
        /// document without media is left alone.
        /// </summary>
        private void ValidateValidationPages(WorkflowDocument doc)
        {
            var medium = doc.Media.FirstOrDefault();
            if (medium == null)
            {
                return;
            }
            var ocrResult = medium.OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);
            if (medium.ValidationPages == null ||
                !medium.OcrResults.Any(p => p.ResultType == RecogResultTypes.Ocr && p.Pages.Count == medium.ValidationPages.Count))
            {
                try
                {
                    SpinnerService.Show("Laden van pagina's", 500);

                    var missingPages = new List<int>();
                    foreach (var p in ocrResult.Pages)
                    {
                        if (medium.ValidationPages?.Any(q => q.Index == p.PageIndex) != true)
                        {
                            missingPages.Add(p.PageIndex);
                        }
                    }
                    // Generated pages are marked confirmed only when the whole document is already
                    // valid, so a valid document does not become partly unconfirmed.
                    GenerateMissingValidationPages(missingPages, medium, doc.IsExternalProcessValid);

                }
                finally
                {
                    SpinnerService?.Hide();
                }
            }
        }

        /// <summary>
        /// Returns false when no document or medium is shown, or when rendering fails. Rendering
        /// runs on a worker thread. Each missing page is drawn from the medium's PDF as a 150 DPI
        /// JPEG with quality 40 and added as a ValidationPage. The pages are then sorted so that
        /// list positions follow page indexes again. Errors are logged and reported to the user
        /// instead of being thrown.
        /// </summary>
        private async Task<bool> GenerateMissingValidationPages(List<int> missingPages, Medium medium, bool setPagesValid)
        {
            try
            {
                if (CurrentDocument == null)
                {
                    return false;  //could be closed while opening another document in explorer
                }
                if (ImageViewerViewModel?.CurrentMedium == null)
                {
                    return false;
                }
                LogInformation("Start GenerateMissingValidationPages {@objectpath} {@missingPages}", medium.FileName, string.Join(", ", missingPages));
                SpinnerService.Show("Laden van pagina's", 500);

                try
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            using (Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document(medium.FileName))
                            {
                                foreach (var missingPage in missingPages)
                                {
                                    // Aspose page collections are one-based, so page index 2 is
                                    // read as Pages[3].
                                    var page = pdfDocument.Pages[missingPage + 1];
                                    var device = new JpegDevice(new Resolution(150), 40);
                                    // The image goes into the folder of the first existing
                                    // validation page. Index 2 of "scan.pdf" becomes
                                    // "scan_2_missing.jpg".
                                    var newFileName = Path.Combine(Path.GetDirectoryName(medium.ValidationPages.First().FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_" + missingPage.ToString() + "_missing.jpg");
                                    device.Process(page, newFileName);
                                    page.Dispose();
                                    medium.ValidationPages.Add(new ValidationPage(newFileName, missingPage)
                                    {
                                        IsZoneSelectionConfirmed = setPagesValid
                                    });
                                }
                            }
                            // New pages were appended at the end. Sorting by Index restores the
                            // order that lookups by PageIndex and by list position both rely on.
                            medium.ValidationPages = medium.ValidationPages.OrderBy(p => p.Index).ToList();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Rethrown with the file name added. The outer handler catches it,
                            // logs it and returns false.
                            throw new Exception("Error generating validation export file for '" + Path.GetFileName(medium.FileName) + "' : " + ex.Message);
                        }
                    });
                    StateHasChanged(ViewRegions.Image);
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogError(ex, "Error generating missing validation pages for file '" + medium.FileName + "'");
                    SendError("Fout bij laden van de pagina's");
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error generating missing validation pages for file '" + medium.FileName + "'");
                    SendError("Fout bij laden van de pagina's");
                }
                LogDebug("End GenerateMissingValidationPages");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing HQ image");
                SendError("Message_Error_HQImageCreate");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            return false;
        }

        /// <summary>
        /// Also leaves the overview's cut mode, so a reopened overview does not resume a
        /// half-finished cut.
        /// </summary>
        internal void CloseBatchOverView()
        {
            IsOverviewCutMode = false;
            IsShowBatchOverviewDialog = false;
            StateHasChanged(ViewRegions.All);
        }

        /// <summary>
        /// Single-mode load. The monitor service locks the process for this session, the batch file
        /// is deserialized, and settings, process and documents are set up in that order. The first
        /// invalid document is chosen, or the first document when all are valid. Failures are not
        /// thrown: they set BatchErrorMessage and the error dialog instead. A generic failure also
        /// logs the validation as ended after 5 seconds. The method returns true whenever it
        /// returns.
        /// </summary>
        internal async Task<bool> LoadBatch(int processId)
        {
            ProcessId = processId;
            try
            {
                LogInformation("Start LoadBatch");

                using (var serviceScope = ScopeFactory.CreateScope())
                {
                    var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                    // The same timestamp is handed to LoadBatchExternal as the session marker.
                    // SaveBatchState later replaces it after the service has started a new
                    // session.
                    this.ActiveSessionTimestamp = DateTime.Now;
                    var process = await svc.LoadBatchExternal(ClaimsGroup, processId, this.ActiveSessionTimestamp, ActivityTypes.ZoneSelection);
                    this.LastProcessNote = process.ProcessNote;

                    var objectPath = process.ExternalProcessObjectPath;
                    this.CurrentExternalObjectPath = objectPath;

                    this.ProjectBasePath = Path.Combine(process.Project.Path, "Assemblies");

                    // The autosave file is "<objectPath>.temp", so "batch.json" gives
                    // "batch.json.temp". It is used only when it is over 100 bytes, and the load
                    // fails if it is older than the json file.
                    var fileAutoSaveTemp = Path.Combine(Path.GetDirectoryName(objectPath), Path.GetFileName(objectPath) + ".temp");
                    var bLoadTemp = false;
                    if (File.Exists(fileAutoSaveTemp) && new FileInfo(fileAutoSaveTemp).Length > 100)
                    {
                        // A temp file older than the JSON was written before the last full save.
                        // Loading it would roll back saved work, so the whole load fails here.
                        if (File.GetLastWriteTime(fileAutoSaveTemp) < File.GetLastWriteTime(objectPath))
                        {
                            throw new Exception($"Batch contains a temp file '{fileAutoSaveTemp}' which is older then the .json file '{objectPath}'");
                        }
                        bLoadTemp = true;
                    }

                    //workflow
                    if (process.WorkflowId != null)
                    {
                        // Needed before any claim check, because HasGeneralClaim scopes claims to
                        // WorkflowId.
                        WorkflowId = process.WorkflowId.Value;
                    }

                    await Task.Run(() =>
                    {
                        LogInformation("Loading batch object: " + (bLoadTemp ? fileAutoSaveTemp : objectPath));
                        try
                        {
                            SpinnerService.Show("Laden van dossier...", 500);
                            var docProcess = Brateria.Enterprise.Common.Crypto.DeserializeDocProcess<BaseDocumentProcess>(bLoadTemp ? fileAutoSaveTemp : objectPath);

                            // Settings must be loaded before DocProcess is assigned, because the
                            // DocProcess setter reads them.
                            BindDocProcessToProcess(docProcess, process);
                            Settings = this.LoadWorkflowAndSettings<ZoneSelectionSettings>(docProcess, ProfilesCollection.ZoneSelectionSettingsProfiles);
                            DocProcess = docProcess;
                            UpdateObjectPaths(docProcess, objectPath);

                            if (Settings.IsStoreExtInfoUsers)
                            {
                                // The snapshot drops executed locators, activity settings and OCR
                                // results, which CollectDocumentChanges never compares. This keeps
                                // the copy small.
                                OriginalDocStates = ObjectCopier.Clone(docProcess.CurrentExportDocuments);
                                foreach (var d in OriginalDocStates)
                                {
                                    d.ExecutedLocators = null;
                                    d.ExternalActivitySettings = null;
                                    foreach (var m in d.Media)
                                    {
                                        m.OcrResults = null;
                                    }
                                }
                            }
                            // After a successful temp load, each "*.tmp" file in the working
                            // folder replaces the file of the same name without ".tmp". For
                            // example, "page1.json.tmp" replaces "page1.json". A ".tmp" file
                            // without a matching file is left as it is.
                            if (bLoadTemp)
                            {
                                //rename temp to json files
                                var dirinfo = new DirectoryInfo(_docProcess.ZoneSelectionWorkingFolder);
                                var filterTempFiles = from f in dirinfo.GetFiles("*.tmp") select f;
                                foreach (var f in filterTempFiles)
                                {
                                    if (File.Exists(f.FullName.Replace(".tmp", "")))
                                    {
                                        File.Delete(f.FullName.Replace(".tmp", ""));
                                        File.Move(f.FullName, f.FullName.Replace(".tmp", ""));
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // When the autosave cannot be read, the batch is loaded from the JSON
                            // instead, and every ".tmp" file in the working folder is deleted, so
                            // autosaved edits are discarded. A failure loading the JSON itself is
                            // rethrown to the outer handlers.
                            if (bLoadTemp)
                            {
                                //reload
                                var docProcess = Brateria.Enterprise.Common.Crypto.DeserializeDocProcess<BaseDocumentProcess>(objectPath);

                                BindDocProcessToProcess(docProcess, process);
                                Settings = this.LoadWorkflowAndSettings<ZoneSelectionSettings>(docProcess, ProfilesCollection.ZoneSelectionSettingsProfiles);
                                DocProcess = docProcess;
                                UpdateObjectPaths(_docProcess, objectPath);

                                //remove temp files
                                var dirinfo = new DirectoryInfo(_docProcess.ZoneSelectionWorkingFolder);
                                var filterTempFiles = from f in dirinfo.GetFiles("*.tmp") select f;
                                foreach (var f in filterTempFiles)
                                {
                                    File.Delete(f.FullName);
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            SpinnerService?.Hide();
                        }
                        LogDebug("Batch loaded");
                    });

                    // The tags come from the monitor's process record, not from the serialized
                    // file, so values changed by the monitor since the last save win.
                    _docProcess.ProcessTag1 = process.ProcessTag1;
                    _docProcess.ProcessTag2 = process.ProcessTag2;
                    _docProcess.ProcessTag3 = process.ProcessTag3;
                    _docProcess.ProcessTag4 = process.ProcessTag4;
                    _docProcess.ProcessTag5 = process.ProcessTag5;
                    _docProcess.ProcessTagDescription = process.ProcessTagDescription;

                    Documents.Clear();
                    foreach (var doc in DocProcess.CurrentExportDocumentsZoneSelection)
                    {
                        Documents.Add(new TreeDocumentViewModelZ(doc, this, DocProcess));
                    }
                    // Subscribed after the initial fill, so the handler sees only later changes,
                    // not the documents added during load.
                    Documents.CollectionChanged += Documents_CollectionChanged;

                    DossierCustomTags.Clear();
                    DossierCustomTags.AddRange(LoadCustomTagsFile());


                    var invalidDocument = Documents.FirstOrDefault(p => !p.Document.IsExternalProcessValid);
                    if (invalidDocument == null)
                    {
                        // Documents.First throws on an empty batch, and that lands in the generic
                        // error handler.
                        CurrentDocumentViewer = Documents.First();
                    }
                    else
                    {
                        CurrentDocumentViewer = invalidDocument;
                    }

                    ImageViewerViewModel.RefreshActions();
                }
                StateHasChanged?.Invoke(ViewRegions.All);
                StateHasChanged?.Invoke(ViewRegions.Image);
                LogDebug("End LoadBatch");
            }
            catch (StateOutOfSynchException ex)
            {
                LogError(ex, "Error batch out of sync");
                IsShowBatchErrorDialog = true;
                // Localize can be null, for example after Dispose, in which case the dialog is
                // shown with the previous message.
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
            }
            catch (Exception ex)
            {
                LogError(ex, "Error LoadBatch");
                if (Localize != null)
                {
                    // A message containing "cannot be found" is reported as a missing batch, with
                    // processId formatted into the localized text.
                    if (ex.Message.Contains("cannot be found"))
                    {
                        BatchErrorMessage = string.Format(Localize["Message_Error_BatchNotFound"], processId);
                    }
                    else
                    {
                        BatchErrorMessage = Localize["Message_Error_BatchOpening"];
                    }
                }

                // After the 5 second pause the process is logged as ended with "Connection lost
                // (Error)". If that logging fails, its exception escapes LoadBatch.
                await Task.Delay(5000);

                using (var serviceScope = ScopeFactory.CreateScope())
                {
                    var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                    var result = await svc.LogEndValidationErrorProcess(processId, "Connection lost (Error)", ex.Message);
                    if (!result.Succeeded)
                    {
                        throw new Exception("LogEndProcessStep error: " + string.Join("; ", result.Errors.Select(p => p.Description)));
                    }
                }

                IsShowBatchErrorDialog = true;
            }
            StateHasChanged?.Invoke(ViewRegions.All);
            StateHasChanged?.Invoke(ViewRegions.Image);
            return true;
        }

        /// <summary>
        /// Dossier-mode load of several processes into one view. Each process is locked through the
        /// monitor service. The ones that failed are reported by display id and handled by
        /// exception type. The rest are merged as one document each into a synthetic
        /// BaseDocumentProcess. It returns false on any error that reaches the handlers below, and
        /// true otherwise.
        /// </summary>
        internal async Task<bool> LoadBatchMulti(List<int> processIds)
        {
            try
            {
                // The loop only logs. ProcessId ends up holding the last id in the list.
                foreach (var p in processIds)
                {
                    ProcessId = p;
                    LogInformation("LoadBatchMulti");
                }

                using (var serviceScope = ScopeFactory.CreateScope())
                {
                    var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                    this.ActiveSessionTimestamp = DateTime.Now;
                    var processesListAll = await svc.LoadBatchExternalMulti(ClaimsGroup, processIds, this.ActiveSessionTimestamp, ActivityTypes.ZoneSelection);
                    // Entries whose value holds an exception failed to load. Their keys are turned
                    // into readable ids for one combined error message.
                    var errors = processesListAll.Where(p => p.Value != null).Select(p => GetProcessDisplayId(p.Key)).ToList();
                    if (errors.Any())
                    {
                        SendError("Sommige geselecteerde documenten konden niet worden geopend of waren al in gebruik. Gelieve deze documenten later opnieuw te proberen: " + string.Join(", ", errors));
                    }


                    foreach (var exception in processesListAll.Where(p => p.Value != null))
                    {
                        switch (exception.Value)
                        {
                            case UnauthorizedAccessException ex:
                                LogErrorMulti(ex, "Error unauthorized access", exception.Key.Id);
                                await svc.LogCancelledProcess(exception.Key.Id);
                                break;
                            case StateOutOfSynchException ex:
                                LogErrorMulti(ex, "Error process out of synch", exception.Key.Id);
                                await svc.LogCancelledProcess(exception.Key.Id);
                                break;
                            // A locked process belongs to someone else, so it is only logged and
                            // not cancelled. Other failures are logged as cancelled.
                            case StateLockedException ex:  //set by a different session or service
                                LogErrorMulti(ex, "Error batch locked", exception.Key.Id);
                                break;
                            default:
                                LogError(exception.Value, "Error LoadBatchMulti");
                                await svc.LogCancelledProcess(exception.Key.Id);
                                break;
                        }
                    }

                    var processes = processesListAll.Where(p => p.Value == null).Select(p => p.Key).ToList();
                    if (!processes.Any())
                    {
                        // With every process failed, the first stored exception is rethrown. The
                        // fallback exception only applies when the result set is empty.
                        throw processesListAll.FirstOrDefault().Value ?? new Exception("No valid processes found");
                    }

                    // Project path, workflow and account are taken from the first loaded process
                    // and used for all documents.
                    this.ProjectBasePath = Path.Combine(processes.First().Project.Path, "Assemblies");
                    WorkflowId = processes.First().WorkflowId.Value;
                    int prjId = processes.First().AccountId!.Value;

                    var svcProjects = serviceScope.ServiceProvider.GetService<ProjectManager>();
                    var account = await svcProjects.GetAccountByIdAsync(prjId);
                    var workflowGuid = await svcProjects.GetWorkflowGuidByIdAsync(WorkflowId);
                    await Task.Run(() =>
                    {
                        LogInformation("Loading batch objects");
                        try
                        {
                            // One synthetic process holds every document. Each process's own file
                            // is read only for its settings, first attachment and stored
                            // databases. The header fields below are overwritten on each pass, so
                            // the last process's values remain.
                            var docProcess = new BaseDocumentProcess();
                            Documents.Clear();
                            var exeAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                            var version = FileVersionInfo.GetVersionInfo(exeAssembly.Location);
                            var mainStartTime = DateTime.Now;
                            var docUpdater = new DocProcessUpdater();
                            int i = 1;
                            int max = processes.Count;
                            foreach (var process in processes)
                            {
                                SpinnerService.Show($"Laden van document {i} van {max}", 500);

                                //objectpath override of setting process.ExternalProcessObjectPath
                                var objectPath = process.ExternalProcessObjectPath;
                                // A missing object path is replaced by the newest JSON file in the
                                // same folder. VerifyObjectPath throws when nothing suitable
                                // exists.
                                if (!File.Exists(objectPath))
                                {
                                    objectPath = VerifyObjectPath(objectPath);
                                }

                                var odocProcess = Brateria.Enterprise.Common.Crypto.DeserializeDocProcess<BaseDocumentProcess>(objectPath);

                                // Settings are reloaded for every process, and the last process's
                                // settings stay in effect.
                                Settings = this.LoadWorkflowAndSettings<ZoneSelectionSettings>(odocProcess, ProfilesCollection.ZoneSelectionSettingsProfiles);

                                // Dossier properties come from the process's ExtraProperties JSON.
                                // The parent, exclusion and parent-flag values are then overridden
                                // by the process record's own columns.
                                var processProperties = System.Text.Json.JsonSerializer.Deserialize<Dto.ProcessProperties>(process.ExtraProperties);
                                  processProperties.DossierDocumentParentId = process.DossierDocumentParentId;
                                  processProperties.IsExcluded = process.DossierDocumentIsExcluded;
                                  processProperties.IsParent = process.DossierDocumentIsParent;

                                string rootWorkingFolder = Path.Combine(account.Project.WorkingFolder, "API");

                                //rudimentary docprocess for use in treedocviewmodel
                                docProcess.Version = version.FileVersion;
                                docProcess.WorkflowId = workflowGuid;
                                docProcess.AccountSettingsId = account.AccountGuid;
                                docProcess.StartDownloadTime = mainStartTime;
                                docProcess.StartProcessTime = mainStartTime;
                                docProcess.ProcessTagDescription = RemoveInvalidPathChars(processProperties.TagDescription);
                                docProcess.ProcessIdExternal = processProperties.DossierId.ToString();
                                docProcess.ProcessNameExternal = processProperties.DossierName;
                                docProcess.TenantIdExternal = processProperties.VirtualTenantId.ToString();
                                docProcess.TransactionIdExternal = processProperties.TransactionId;
                                docProcess.IsSkipAllBeforeValidation = true;
                                // A missing old state is stored as 0 here and also on the tree
                                // document below, where SaveBatchStateMulti uses it when
                                // cancelling.
                                docProcess.OldDocumentStateExternal = (int?)processProperties.OldState ?? 0;
                                docProcess.RootWorkingFolder = rootWorkingFolder;

                                // Only the first attachment of each process file is taken, updated
                                // with the dossier properties and added to the shared process.
                                var attachment = docUpdater.UpdateAttachment(odocProcess.Attachments[0], processProperties);
                                docProcess.Attachments.Add(attachment);
                                docProcess.CurrentAssignedDocumentTypes.AddRange(attachment.DocumentTypes);
                                if (odocProcess.StoredDatabases?.Any() == true)
                                {
                                    docProcess.StoredDatabases = odocProcess.StoredDatabases;
                                }
                                // The original process id, object path, old state and properties
                                // stay with each tree document. SaveBatchStateMulti and
                                // BatchSaveTask use them to write each document back to its own
                                // process file.
                                Documents.Add(new TreeDocumentViewModelZ(attachment, this, docProcess) { OrgProcessId = process.Id, OrgObjectPath = objectPath, OldDocumentState = (int)processProperties.OldState.GetValueOrDefault(), ProcessProperties = processProperties });
                                i++;
                            }
                            // Assigned once after the loop, so the DocProcess setter initializes
                            // scripting for the merged process a single time.
                            DocProcess = docProcess;

                            DossierCustomTags.Clear();
                            DossierCustomTags.AddRange(LoadCustomTagsFile());
                        }
                        finally
                        {
                            SpinnerService?.Hide();
                        }
                        LogDebug("Process loaded");
                    });

                    var invalidDocument = Documents.FirstOrDefault(p => !p.Document.IsExternalProcessValid);
                    if (invalidDocument == null)
                    {
                        CurrentDocumentViewer = Documents.First();
                    }
                    else
                    {
                        CurrentDocumentViewer = invalidDocument;
                    }

                    ImageViewerViewModel.RefreshActions();

                }
                LogDebug("End LoadBatch");
                StateHasChanged(ViewRegions.All);
                StateHasChanged(ViewRegions.Image);
            }
            catch (StateOutOfSynchException ex)
            {
                IsShowBatchErrorDialog = true;
                BatchErrorMessage = Localize["Message_Error_BatchChangedExternally"];
                return false;
            }
            catch (StateLockedException ex)
            {
                IsShowBatchErrorDialog = true;
                BatchErrorMessage = Localize["Message_Error_BatchOpenAlready"];
                return false;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                IsShowBatchErrorDialog = true;
                BatchErrorMessage = $"Gebruiker heeft onvoldoende rechten om dit document te openen";
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, "Error LoadBatchMulti");
                IsShowBatchErrorDialog = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops every character that Path.GetInvalidFileNameChars reports for the current
        /// platform. "A/B" becomes "AB", because '/' is invalid everywhere. Null returns null, and
        /// an empty string returns an empty string.
        /// </summary>
        private string RemoveInvalidPathChars(string s)
        {
            if (s == null)
            {
                return null;
            }
            string res = "";
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var c in s)
            {
                if (!invalidChars.Contains(c))
                {
                    res += c;
                }
            }
            return res;
        }

        /// <summary>
        /// Verify objectPath exists and determine alternative if not exists.
        /// THis situation occurs when an old OCRElements export is opened in ZSV - an old objectpath still in database.
        /// </summary>
        /// <param name="objectPath"></param>
        /// <returns></returns>
        private string VerifyObjectPath(string objectPath)
        {
            // Get the directory of the original object path
            string directory = Path.GetDirectoryName(objectPath);

            // Validate and handle the directory and JSON file logic
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                // Attempt to obtain a different JSON file
                var jsonFiles = Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                    .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToArray();

                // For example, with the listed file gone and "a.json" older than "b.json" in that
                // folder, "b.json" is used.
                if (jsonFiles.Any())
                {
                    // Use the json file that contains the most recently modified file
                    objectPath = jsonFiles.First();
                    LogInformation("Object path not found, using most recent JSON file: " + objectPath);
                }
                else
                {
                    LogError(null,"No JSON files found in directory: " + directory);
                    throw new FileNotFoundException("Object path '" + objectPath + "' does not exist and no alternative JSON files found in directory.");
                }
            }
            else
            {
                // No valid directory to perform the recovery
                throw new DirectoryNotFoundException("Object path directory '" + directory + "' does not exist.");
            }
            return objectPath;
        }

        /// <summary>
        /// Builds the id shown in the multi-load error message, in order of preference. The order
        /// is: the dossier document number from ExtraProperties; then "&lt;id&gt; (&lt;user file
        /// name&gt;)"; then a DocumentId found in ProcessTagDescription; then "&lt;id&gt;
        /// (&lt;description&gt;)"; then the plain process id. A null process gives a fixed
        /// placeholder. Unreadable ExtraProperties JSON falls through to the text fields.
        /// </summary>
        private string GetProcessDisplayId(Common.Structures.Process process)
        {
            if (process == null)
            {
                return "onbekend";
            }

            if (!string.IsNullOrWhiteSpace(process.ExtraProperties))
            {
                try
                {
                    var properties = JsonSerializer.Deserialize<Dto.ProcessProperties>(process.ExtraProperties);
                    if (properties?.DossierDocumentIdInt.HasValue == true)
                    {
                        return properties.DossierDocumentIdInt.Value.ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(properties?.UserFileName))
                    {
                        return $"{process.Id} ({properties.UserFileName})";
                    }
                }
                catch
                {
                    // Fall back to parsing process text fields below.
                }
            }

            // For example, a description "Scan DocumentId: 4711" yields "4711", while a
            // description without that marker yields "<id> (Scan ...)".
            if (TryExtractDocumentId(process.ProcessTagDescription, out var documentIdFromDescription))
            {
                return documentIdFromDescription.ToString();
            }

            if (!string.IsNullOrWhiteSpace(process.ProcessTagDescription))
            {
                return $"{process.Id} ({process.ProcessTagDescription})";
            }

            return process.Id.ToString();
        }

        /// <summary>
        /// Finds the first "DocumentId" followed by an optional colon, optional whitespace and
        /// digits. The match is case-sensitive: "DocumentId:123" gives 123, while "documentid 5"
        /// gives false. A number too large for int also gives false. The regex timeout comes from
        /// Global.RegexTimeout in milliseconds, and exceeding it throws RegexMatchTimeoutException.
        /// </summary>
        private bool TryExtractDocumentId(string input, out int documentId)
        {
            documentId = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            const string pattern = @"DocumentId:?\s*(\d+)";
            var match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromMilliseconds(Common.Global.RegexTimeout));
            return match.Success && int.TryParse(match.Groups[1].Value, out documentId);
        }

        /// <summary>
        /// Created on first use with this view model, and kept for the lifetime of the batch view.
        /// </summary>
        private Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing.BwListingCoordinator BwListing => _bwListing ??= new Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing.BwListingCoordinator(this);

        internal Task ExtrapolateDossier(BwListingService dossierService)
        {
            return BwListing.ExtrapolateDossier(dossierService);
        }

        internal void DeleteFieldDossier(BwListingService dossierService)
        {
            BwListing.DeleteFieldDossier(dossierService);
        }


        /// <summary>
        /// Set by the loaders from the workflow's zone-selection profile. It must be set before
        /// DocProcess, because that setter reads it.
        /// </summary>
        public ZoneSelectionSettings Settings
        {
            get;
            set;
        }

        /// <summary>
        /// Every extraction result in the zone-selection documents that has no alternatives gets an
        /// empty Alternative marked IsValidationModified. After this, a saved or closed batch has
        /// at least one alternative per result. It runs before every save and close.
        /// </summary>
        private void GenerateMissingAlternatives()
        {
            LogDebug("Get GenerateMissingAlternatives");
            //when manual value entered - make sure Alternative exists ()
            //"Active" documents only - important to respect pre-extracted document fields (in case of batches without activities)
            foreach (var doc in DocProcess.CurrentExportDocumentsZoneSelection)
            {
                foreach (var extResult in doc.ExtractionResults.Results)
                {
                    if (!extResult.Alternatives.Any())
                    {
                        extResult.Alternatives.Add(new Alternative()
                        {
                            IsValidationModified = true
                        });
                    }
                }
            }
        }

        public void SearchKeyDown(KeyboardEventArgs args)
        {
            // Only Enter with non-blank text starts a search. SearchDocument itself returns early
            // when CanDocSearch is false, but the search is still flagged active.
            if ((args.Key.Equals("Enter") && !string.IsNullOrWhiteSpace(DocumentSearchText)))
            {
                SearchDocument();
                IsDocumentSearchActive = true;
            }
        }

        /// <summary>
        /// Fires the document-validated script event, then jumps to the next invalid document. It
        /// searches forward from the current one and wraps to the start. With five documents, the
        /// current at index 2 and invalid ones at 1 and 4, it goes to 4; if only 1 is invalid, it
        /// goes to 1. When every document is valid and none is empty, it offers to close the batch.
        /// It returns false only when the script event throws.
        /// </summary>
        internal override async Task<bool> MoveToNextDocument()
        {
            LogDebug("Start MoveToNextDocument");
            try
            {
                ScriptEventHelper.ProcessDocumentValidated(CurrentDocument.Document, Settings.Name);
            }
            catch (Exception ex)
            {
                return false;
            }

            try
            {
                var index = -1;
                if (CurrentDocument != null)
                {
                    index = Documents.IndexOf(CurrentDocument);
                }

                LogDebug($"Move to document {index}");

                var bAllDocsValid = true;
                for (var i = index + 1; i < Documents.Count; i++)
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
                    for (var i = 0; i <= index; i++)
                    {
                        if (!Documents[i].Document.IsExternalProcessValid)
                        {
                            bAllDocsValid = false;
                            // When the current document is the only invalid one, the
                            // CurrentDocument setter ignores the same value, so the page index is
                            // reset to 0 here instead.
                            if (CurrentDocument == Documents[i])
                            {
                                ImageViewerViewModel.PageIndex = 0;
                            }
                            CurrentDocument = Documents[i];
                            await FieldsViewModel.MoveToNextField();
                            break;
                        }
                    }
                }

                if (bAllDocsValid)
                {
                    // No prompt is shown while any document has lost all its pages, since closing
                    // would then be refused.
                    if (!Documents.Any(p => !p.Document.Media.Any()))
                    {
                        // PreventAllValidPopup suppresses exactly one prompt and then clears
                        // itself, so the next all-valid state prompts normally.
                        if (!PreventAllValidPopup)
                        {
                            if (IsOriginDossierManager)
                            {
                                ModalService.ShowPopupConfirm("Document(en) afronden", "Alle documenten zijn goedgekeurd, wil je deze selectie van documenten afronden?", async () =>
                                {
                                    await BatchClose(false, null);
                                }, false, true, true);
                            }
                            else
                            {
                                ModalService.ShowPopupConfirm(GetTranslation("Message_CloseBatch_Title"), GetTranslation("Message_CloseBatch_Confirm"), async () =>
                                {
                                    await BatchClose(false, null);
                                }, false, true, true);
                            }
                        }
                        else
                        {
                            PreventAllValidPopup = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error moving to the next document");
                SendError("Message_Error_MoveToDocument", new[] { "Move_Next" });
            }

            LogDebug("End MoveToNextDocument");
            return true;
        }

        /// <summary>
        /// Requires the ZsBatchEditing claim. The current page is confirmed only when every page of
        /// the medium has a validation image, that is, when the page count equals the validation
        /// page count. In that case focus then moves to the next field. Otherwise only a redraw
        /// happens. The validation page is indexed by the viewer's PageIndex, which relies on
        /// ValidationPages being sorted by Index.
        /// </summary>
        public async Task<bool> EnterKeyPressed()
        {
            if (!HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing))
            {
                SendError("Message_Error_NoPermission");
                return false;
            }

            if (FieldsViewModel != null && DocProcess != null)
            {
                if (this.ImageViewerViewModel.CurrentMedium.PageCount == this.ImageViewerViewModel.CurrentMedium.ValidationPages.Count)
                {
                    this.ImageViewerViewModel.CurrentMedium.ValidationPages[this.ImageViewerViewModel.PageIndex].IsZoneSelectionConfirmed = true;
                    await FieldsViewModel?.MoveToNextField();
                }
                StateHasChanged(ViewRegions.All);
            }
            return true;
        }

        internal void ShowBatchOverviewDialog()
        {
            LogDebug("Start ShowOverviewDialog");
            try
            {
                // Opens only when a batch is loaded and the overview is not already open. Search
                // switches back from tag mode to text mode.
                if (DocProcess != null && !IsShowBatchOverviewDialog)
                {
                    IsTagSearch = false;
                    IsShowBatchOverviewDialog = true;
                    StateHasChanged(ViewRegions.Dialogs);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error showing ShowOverviewDialog");
                SendError(ex.Message);
            }
            LogDebug("End ShowOverviewDialog");
        }

        /// <summary>
        /// Prepares and shows the close dialog. In dossier mode closing is always allowed and
        /// preselected. In single mode closing is allowed only when every document is valid, and
        /// suspending with changes is preselected. Empty documents trigger an error message, but
        /// the dialog still opens.
        /// </summary>
        internal void ShowBatchCloseOptionsDialog()
        {
            LogDebug("Start ShowBatchCloseOptionsDialog");
            try
            {
                if (DocProcess != null)
                {
                    var canClose = false;
                    if (IsOriginDossierManager)
                    {
                        canClose = true;
                    }
                    else
                    {
                        canClose = (Documents.All(p => p.Document.IsExternalProcessValid));
                    }

                    if (Documents.Any(p => !p.Document.Media.Any()))
                    {
                        // All pages have been deleted. You have to either suspend the document or deny/reject the document.
                        SendError("Message_Error_EmptyDocuments");
                    }

                    if (BatchCloseOptionsDialogVm == null)
                    {
                        BatchCloseOptionsDialogVm = new BatchCloseOptionsDialogViewModelZ(canClose, LastProcessNote);
                    }
                    else
                    {
                        // The existing dialog model is reused, so its note is kept and only the
                        // close permission is refreshed.
                        BatchCloseOptionsDialogVm.CanClose = canClose;
                    }
                    if (IsOriginDossierManager)
                    {
                        BatchCloseOptionsDialogVm.Option = BatchCloseOptions.Close;
                    }
                    else
                    {
                        BatchCloseOptionsDialogVm.Option = BatchCloseOptions.SuspendWithChanges;

                    }
                    BatchCloseOptionsDialogVm.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error showing BatchcloseOptionsDialog");
                SendError(ex.Message);
            }
            LogDebug("End ShowBatchCloseOptionsDialog");
        }

        internal void ShowBwListingOptionsDialog(bool isBlackList)
        {
            // All four listing calls below pass straight to the coordinator created on first use.
            BwListing.ShowBwListingOptionsDialog(isBlackList);
        }

        internal void ShowBwListingChangesDialog()
        {
            BwListing.ShowBwListingChangesDialog();
        }

        public void ShowBwListingChangesDetails()
        {
            BwListing.ShowBwListingChangesDetails();
        }

        public void HandleBwListingChangesDetails()
        {
            BwListing.HandleBwListingChangesDetails();
        }

        /// <summary>
        /// Created on first use. The comment members below all pass through to it.
        /// </summary>
        private Brateria.Enterprise.Portal.Data.ZoneSelection.PageComments.PageCommentNavigator PageCommentNavigator => _pageCommentNavigator ??= new Brateria.Enterprise.Portal.Data.ZoneSelection.PageComments.PageCommentNavigator(this);

        internal void MoveToComment(Guid commentId)
        {
            PageCommentNavigator.MoveToComment(commentId);
        }

        internal int PageCommentCount
        {
            get => PageCommentNavigator.PageCommentCount;
        }

        internal int PageCommentIndexViewer
        {
            get => PageCommentNavigator.PageCommentIndexViewer;
        }

        internal void SelectPrevPageComment()
        {
            PageCommentNavigator.SelectPrevPageComment();
        }

        internal void SelectNextPageComment()
        {
            PageCommentNavigator.SelectNextPageComment();
        }

        internal void HideReadOnlyPageCommentDialog()
        {
            PageCommentNavigator.HideReadOnlyPageCommentDialog();
        }

        internal Task EnablePageCommentDialogDraggable(IJSRuntime jsRuntime)
        {
            return PageCommentNavigator.EnablePageCommentDialogDraggable(jsRuntime);
        }

        internal Task EnableDocumentNoteDialogDraggable(IJSRuntime jsRuntime)
        {
            return PageCommentNavigator.EnableDocumentNoteDialogDraggable(jsRuntime);
        }

        /// <summary>
        /// Runs the option chosen in the close dialog, passing its note on. The dialog model is
        /// discarded afterwards whatever the option was, so the next ShowBatchCloseOptionsDialog
        /// starts with an empty note. An option not listed does nothing. The method returns true
        /// whenever it returns.
        /// </summary>
        internal async Task<bool> HandleBatchCloseOptions()
        {
            LogInformation("Load HandleBatchCloseOptions {@option}", BatchCloseOptionsDialogVm.Option);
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
                case BatchCloseOptions.Reject:
                    await BatchReject(BatchCloseOptionsDialogVm.Note);
                    break;
            }
            BatchCloseOptionsDialogVm = null;
            return true;
        }

        internal Task<bool> HandleBwListingOptions()
        {
            return BwListing.HandleBwListingOptions();
        }

        internal Task<bool> HandleBwListingChanges()
        {
            return BwListing.HandleBwListingChanges();
        }


        /// <summary>
        /// Dossier mode always closes through BatchCloseMulti, which takes no ignoreScriptError
        /// argument.
        /// </summary>
        internal async Task<bool> BatchClose(bool ignoreScriptError, string note)
        {
            if (IsOriginDossierManager)
            {
                return await BatchCloseMulti(note);
            }
            else
            {
                return await BatchCloseSingle(ignoreScriptError, note);
            }
        }

        /// <summary>
        /// Closes a single batch as Completed. A batch with an empty document, or with any invalid
        /// document, is not closed; the user is offered a suspend with changes instead, and only
        /// the empty case returns false. Otherwise alternatives are completed, low-confidence zones
        /// removed and the batch-closed script run. The batch is saved only when the script returns
        /// true. Errors are reported, not thrown.
        /// </summary>
        internal async Task<bool> BatchCloseSingle(bool ignoreScriptError, string note)
        {
            try
            {
                if (DocProcess != null)
                {
                    LogInformation("BatchCloseSingle : " + note);

                    if (Documents.Any(p => p is TreeDocumentViewModelZ treeDoc && !treeDoc.Document.Media.Any()))
                    {
                        // All pages have been deleted. You have to either suspend the document or deny/reject the document.
                        ModalService.ShowPopupConfirm(Localize["Confirm_BatchCloseFailed_Title"], Localize["Confirm_BatchCloseFailed_Empty"],
                            async () =>
                            {
                                await BatchSuspend(true, null);
                            }, true, false, false);
                        return false;
                    }

                    if (Documents.Any(p => !p.Document.IsExternalProcessValid))
                    {
                        // Not all pages have been validated. All pages should be validated before declaring the batch valid. Continue?
                        ModalService.ShowPopupConfirm(Localize["Confirm_BatchCloseFailed_Title"], Localize["Confirm_BatchCloseFailed_Invalid"], async () =>
                        {
                            await BatchSuspend(true, null);
                        }, true, false, false);
                    }
                    else
                    {
                        GenerateMissingAlternatives();
                        ClearUnconfidentFields();
                        var ret = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Completed);
                        if (ret)
                        {
                            //if script failed - do not save anything
                            Documents.ToList().ForEach(p => p.Document.IsSelectedForBulkOperation = false);
                            try
                            {
                                // Failures in storing the extrapolated dossier values are only
                                // logged, so the close still goes ahead.
                                StoreExtrapolateDossierValues();
                            }
                            catch (Exception e)
                            {
                                LogError(e, "Error on StoreExtrapolateDossierValues");
                                //continue; optional save to bw
                            }
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Completed, note, true, true);
                        }
                    }
                    LogDebug("End BatchCloseSingle");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error in BatchCloseSingle");
                SendError("Message_Error_BatchClosing");
            }
            return true;
        }

        /// <summary>
        /// Closes a dossier selection document by document. Each valid document is saved as
        /// Completed and each invalid one as Suspended, each through its own SaveBatchStateMulti
        /// call. Then the process is cleared and the view returns to the dossier manager. No
        /// batch-closed script event is fired in this mode.
        /// </summary>
        internal async Task<bool> BatchCloseMulti(string note)
        {
            try
            {
                if (DocProcess != null)
                {
                    LogInformation("BatchCloseMulti : " + note);

                    GenerateMissingAlternatives();
                    ClearUnconfidentFields();
                    Documents.ToList().ForEach(p => p.Document.IsSelectedForBulkOperation = false);
                    SpinnerService.Show("Bezig met opslaan dossier...", 0);
                    await Task.Delay(1000);
                    try
                    {
                        StoreExtrapolateDossierValues();
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Error on StoreExtrapolateDossierValues");
                        //continue; optional save to bw
                    }

                    var iDoc = 1;
                    // Both lists are taken up front, so the counters in the spinner text are
                    // fixed, for example "1 of 3" up to "3 of 3".
                    var processes = Documents.Where(p => p.Document.IsExternalProcessValid).ToList();
                    foreach (var d in processes)
                    {
                        SpinnerService.Show($"Afronden document {iDoc} van {processes.Count()}", 0);
                        LogInformationMulti("Start BatchClose", d.OrgProcessId);

                        await SaveBatchStateMulti(d, ActivityStates.Completed, note, true, true);

                        iDoc++;
                    }
                    iDoc = 1;
                    var processespc = Documents.Where(p => !p.Document.IsExternalProcessValid).ToList();
                    foreach (var d in processespc)
                    {
                        SpinnerService.Show($"Uitstellen document {iDoc} van {processespc.Count()}", 0);
                        LogInformationMulti("Start BatchSuspendWithChanges", d.OrgProcessId);

                        await SaveBatchStateMulti(d, ActivityStates.Suspended, note, true, true);

                        iDoc++;
                    }
                    LogDebug("End BatchCloseMulti");

                    DocProcess = null;
                    NavigateToDossierManager?.Invoke();
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error in BatchClose");
                SendError("Message_Error_BatchClosing");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            return true;
        }



        /// <summary>
        /// Sends a document's outcome to the dossier manager API, in dossier mode only. A
        /// cancellation asks the service to restore the old document state. Otherwise the state,
        /// file name, note, tags and activity types are sent. The user's email is used as author
        /// when it is not blank. Errors are logged only, so one failed update does not stop a close
        /// or suspend loop.
        /// </summary>
        private void UpdateDossierManagerDocumentState(Guid documentIdExternal, int processId, ActivityStates state, string activeFileName, string note, List<string> documentTags, bool isCancellation, int oldDocumentState, List<DocumentActivityType> activityTypes)
        {
            try
            {
                if (IsOriginDossierManager)
                {
                    string author = null;
                    if (!string.IsNullOrWhiteSpace(ClaimsGroup?.User?.Email))
                    {
                        author = ClaimsGroup.User.Email;
                    }

                    if (isCancellation)
                    {
                        var svc = new UpdateDocumentStateService(new Progress<ProgressMessage>(), processId, CancellationToken.None);
                        svc.ExecuteCancellation(documentIdExternal, DossierManagerApiUrl, DossierManagerApiKey, oldDocumentState, author);
                    }
                    else
                    {
                        var svc = new UpdateDocumentStateService(new Progress<ProgressMessage>(), processId, CancellationToken.None);
                        svc.Execute(documentIdExternal, DossierManagerApiUrl, DossierManagerApiKey, state, activeFileName, note, documentTags, null, activityTypes, author);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error in UpdateDossierManagerDocumentState");
            }
        }


        /// <summary>
        /// Rejection exists only in single mode; dossier mode does nothing here. The batch is
        /// logged as Rejected without saving the edited process, and its autosave file is removed.
        /// When the batch-closed script returns false, the user must confirm before the rejection
        /// is saved.
        /// </summary>
        internal async Task<bool> BatchReject(string note)
        {
            try
            {
                if (DocProcess != null && !IsOriginDossierManager)
                {
                    LogInformation("BatchReject");
                    var ret = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Rejected);
                    if (!ret)
                    {
                        ModalService.ShowPopupConfirm("Script error", ret + "Continue rejecting batch?", async () =>
                        {
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false, true);
                        }, true, false, false);
                    }
                    else
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false, true);
                    }
                    LogDebug("End BatchReject");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchRejecting");
                SendError("Message_Error_BatchRejecting");
            }
            StateHasChanged(ViewRegions.All);
            return true;
        }

        /// <summary>
        /// Chooses the per-document suspend in dossier mode, and the single-file suspend otherwise.
        /// </summary>
        internal async Task<bool> BatchSuspend(bool saveChanges, string note, bool removeAutoSave = true)
        {
            if (IsOriginDossierManager)
            {
                return await BatchSuspendMulti(saveChanges, note, removeAutoSave);
            }
            else
            {
                return await BatchSuspendSingle(saveChanges, note, removeAutoSave);
            }
        }

        /// <summary>
        /// Suspends a single batch. Extrapolated dossier values are stored only when changes are
        /// kept, and failures there are only logged. removeAutoSave matters only when saveChanges
        /// is false, because saving replaces the autosave file anyway.
        /// </summary>
        internal async Task<bool> BatchSuspendSingle(bool saveChanges, string note, bool removeAutoSave = true)
        {
            try
            {
                if (DocProcess != null)
                {
                    LogInformation("Start BatchSuspendSingle", DocProcess.ProcessId, saveChanges, note);
                    Documents.ToList().ForEach(p => p.Document.IsSelectedForBulkOperation = false);
                    try
                    {
                        if (saveChanges)
                        {
                            StoreExtrapolateDossierValues();
                        }
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Error on StoreExtrapolateDossierValues");
                        //continue; optional save to bw
                    }
                    await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Suspended, note, saveChanges, removeAutoSave);
                    LogDebug("End BatchSuspendSingle");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchSuspendSingle");
                SendError("Message_Error_BatchSuspending");
            }
            return true;
        }

        /// <summary>
        /// Suspends every document of the dossier selection, each through SaveBatchStateMulti, then
        /// clears the process and returns to the dossier manager. ProcessId is switched to each
        /// document's own process before it is saved.
        /// </summary>
        internal async Task<bool> BatchSuspendMulti(bool saveChanges, string note, bool removeAutoSave = true)
        {
            try
            {
                Documents.ToList().ForEach(p => p.Document.IsSelectedForBulkOperation = false);
                SpinnerService.Show("Bezig met opslaan dossier...", 0);
                if (saveChanges)
                {
                    SpinnerService.Show("Bezig met opslaan dossier...", 0);
                }
                else
                {
                    SpinnerService.Show("Bezig met sluiten dossier...", 0);
                }
                await Task.Delay(1000);
                try
                {
                    if (saveChanges)
                    {
                        StoreExtrapolateDossierValues();
                    }
                }
                catch (Exception e)
                {
                    LogError(e, "Error on StoreExtrapolateDossierValues");
                    //continue; optional save to bw
                }

                var iDoc = 1;
                foreach (var d in Documents)
                {
                    ProcessId = d.OrgProcessId;

                    LogInformation("Start BatchSuspend", d.OrgProcessId, saveChanges, note);
                    if (saveChanges)
                    {
                        SpinnerService.Show($"Uitstellen document {iDoc} van {Documents.Count()}", 0);
                    }
                    else
                    {
                        SpinnerService.Show($"Sluiten document {iDoc} van {Documents.Count()}", 0);
                    }

                    await SaveBatchStateMulti(d, ActivityStates.Suspended, note, saveChanges, removeAutoSave);

                    iDoc++;
                }
                LogDebug("End BatchSuspendMulti");
                DocProcess = null;
                NavigateToDossierManager?.Invoke();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchSuspendMulti");
                SendError("Message_Error_BatchSuspending");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            return true;
        }


        /// <summary>
        /// Ends the single batch's step. It returns false at once while another operation holds
        /// IsOperationRunning, and also on any error, in which case the batch stays loaded. When
        /// saving, the batch is written to "&lt;objectPath&gt;.temp" and then rotated. For
        /// "batch.json", the old "batch.json.bck" is deleted, "batch.json" becomes the new ".bck"
        /// and "batch.json.temp" becomes "batch.json". On success the process is logged as ended,
        /// cleared, and the view returns to the batch list.
        /// </summary>
        internal async Task<bool> SaveBatchState(string objectPath, ActivityStates state, string lastProcessNote, bool saveDocProcess, bool removeAutoSave, bool useTask = true)
        {
            if (IsOperationRunning)
            {
                return false;
            }
            LogDebug($"Start SaveBatchState {objectPath} {state} {lastProcessNote} {saveDocProcess} {removeAutoSave} {useTask}");
            try
            {
                using (var serviceScope = ScopeFactory.CreateScope())
                {
                    var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                    var newDateTime = DateTime.Now;

                    if (saveDocProcess)
                    {
                        // The user is recorded once in ValidationUsers before the save, so the
                        // saved file includes them.
                        if (!DocProcess.ValidationUsers.Contains(ClaimsGroup.UserDisplayName))
                        {
                            DocProcess.ValidationUsers.Add(ClaimsGroup.UserDisplayName);
                        }
                        await BatchSaveAsync(objectPath, DocProcess.ProcessId, useTask, Documents.ToList(), true).ConfigureAwait(false);
                    }
                    UpdateResult result = null;
                    if (Settings.IsStoreExtInfoUsers)
                    {
                        // Computed from the in-memory documents against the load-time snapshot,
                        // before the files are rotated.
                        var dataset = CollectDocumentChanges();
                        result = await svc.UpdateExtInfoUsers(DocProcess.ProcessId, dataset);
                        if (!result.Succeeded)
                        {
                            throw new Exception("UpdateExtInfoUsers error:  " + string.Join("; ", result.Errors.Select(p => p.Description)));
                        }
                    }

                    if (saveDocProcess)
                    {
                        if (File.Exists(objectPath + ".bck") && File.Exists(objectPath))
                        {
                            DeleteFileWithRetry(objectPath + ".bck");
                        }
                        MoveFileWithRetry(objectPath, objectPath + ".bck");

                        MoveFileWithRetry(objectPath + ".temp", objectPath);
                    }
                    else if (removeAutoSave)
                    {
                        // When changes are discarded, the autosave file is removed, so the next
                        // LoadBatch does not resume from it.
                        var tempObjectPath = objectPath + ".temp";
                        var tempName = Path.Combine(tempObjectPath);
                        if (File.Exists(tempName))
                        {
                            DeleteFileWithRetry(tempName);
                        }
                    }
                    result = await svc.LogEndProcessStep(DocProcess, state, lastProcessNote, ActivityTypes.ZoneSelection);
                    if (!result.Succeeded)
                    {
                        throw new Exception("LogEndProcessStep error: " + string.Join("; ", result.Errors.Select(p => p.Description)));
                    }

                    this.ActiveSessionTimestamp = newDateTime; //new session started inside UpdateBatchExternal, so we have to set the new sessiondatetime as well

                    LogDebug("End SaveBatchState");
                    DocProcess = null;
                    NavigateToBatchCollection?.Invoke();
                    return true;
                }
            }
            catch (StateOutOfSynchException ex)
            {
                LogError(ex, "Error batch out of synch");
                SendError("Message_Error_BatchChangedExternally");
            }
            catch (StateLockedException ex)
            {
                LogError(ex, "Error batch was already opened by another user or service");
                SendError("Message_Error_BatchOpenAlready");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error SaveBatch");
                SendError("Message_Error_BatchSaving");
            }
            finally
            {
                // Cleared here as well as in BatchSaveAsync, so an error path never leaves the
                // flag set.
                IsOperationRunning = false;
            }
            return false;
        }


        /// <summary>
        /// Ends the step for one document of a dossier selection. Errors are reported per document,
        /// not thrown, so the calling loop moves on to the next document. It returns false only
        /// while another operation is running. The document is written back to "batch.json" in its
        /// own process folder. The end step is logged from the file read back from disk, and the
        /// outcome is then sent to the dossier manager.
        /// </summary>
        internal async Task<bool> SaveBatchStateMulti(TreeDocumentViewModel doc, ActivityStates state, string lastProcessNote, bool saveDocProcess, bool removeAutoSave, bool useTask = true)
        {
            if (IsOperationRunning)
            {
                return false;
            }
            try
            {
                var objectPath = doc.OrgObjectPath;
                this.LogDebug("Start SaveBatchStateMulti {@objectpath} {@state} {@lastprocessnote} {@savedocprocess} {@removeautosave} {@useexistingsession} {@usetask}", objectPath, state, lastProcessNote, saveDocProcess, removeAutoSave, useTask);
                try
                {
                    using (var serviceScope = ScopeFactory.CreateScope())
                    {
                        var svc = serviceScope.ServiceProvider.GetService<IMonitorService>();
                        var newDateTime = DateTime.Now;

                        if (saveDocProcess)
                        {
                            if (!DocProcess.ValidationUsers.Contains(ClaimsGroup.UserDisplayName))
                            {
                                DocProcess.ValidationUsers.Add(ClaimsGroup.UserDisplayName);
                            }
                            ProcessId = doc.OrgProcessId;
                            // Saves always target "batch.json". An original path of
                            // ".../p42/old.json" is saved to ".../p42/batch.json" through
                            // ".../p42/batch.json.temp".
                            if (!Path.GetFileName(objectPath).Equals("batch.json", StringComparison.OrdinalIgnoreCase))
                            {
                                objectPath = Path.Combine(Path.GetDirectoryName(objectPath), "batch.json");
                            }
                            await BatchSaveAsync(objectPath, doc.OrgProcessId, useTask, [doc], false).ConfigureAwait(false);
                        }
                        UpdateResult result = null;

                        if (Settings.IsStoreExtInfoUsers)
                        {
                            var dataset = CollectDocumentChanges();
                            result = await svc.UpdateExtInfoUsers(doc.OrgProcessId, dataset);
                            if (!result.Succeeded)
                            {
                                throw new Exception("UpdateExtInfoUsers error:  " + string.Join("; ", result.Errors.Select(p => p.Description)));
                            }
                        }

                        if (saveDocProcess)
                        {
                            if (File.Exists(objectPath + ".bck") && File.Exists(objectPath))
                            {
                                DeleteFileWithRetry(objectPath + ".bck");
                            }
                            // The file the document was loaded from is the one moved to ".bck",
                            // even when it is not named "batch.json".
                            MoveFileWithRetry(doc.OrgObjectPath, doc.OrgObjectPath + ".bck", true);

                            MoveFileWithRetry(objectPath + ".temp", objectPath, true);
                        }
                        else if (removeAutoSave)
                        {
                            var tempObjectPath = objectPath + ".temp";
                            var tempName = Path.Combine(tempObjectPath);
                            if (File.Exists(tempName))
                            {
                                DeleteFileWithRetry(tempName);
                            }
                        }
                        BaseDocumentProcess docProcess;


                        // Read back from disk, so the end-of-step log uses this document's stored
                        // process and not the shared, merged DocProcess.
                        docProcess = Common.Crypto.DeserializeDocProcess<BaseDocumentProcess>(objectPath);

                        SetDetachedDocProcessId(docProcess, doc.OrgProcessId);

                        result = await svc.LogEndProcessStep(docProcess, state, lastProcessNote, ActivityTypes.ZoneSelection);
                        if (!result.Succeeded)
                        {
                            throw new Exception("LogEndProcessStep error: " + string.Join("; ", result.Errors.Select(p => p.Description)));
                        }

                        // Discarding changes also logs the process as cancelled, and the dossier
                        // manager update below is then sent as a cancellation.
                        if (!saveDocProcess)
                        {
                            result = await svc.LogCancelledProcess(doc.OrgProcessId);
                            if (!result.Succeeded)
                            {
                                throw new Exception("LogEndProcessStep error: " + string.Join("; ", result.Errors.Select(p => p.Description)));
                            }
                        }

                        this.ActiveSessionTimestamp = newDateTime; //new session started inside UpdateBatchExternal, so we have to set the new sessiondatetime as well

                        LogDebug("End SaveBatchState");

                        var note = doc.Document.Note;
                        var tags = doc.Document.DocumentTags;
                        var userfilename = doc.Document.UserFileName;
                        // Without saving, the note, tags and file name captured when the document
                        // was loaded are sent, so the dossier manager gets back the values it
                        // started with.
                        if (!saveDocProcess)
                        {
                            note = doc.InitDocumentNote;
                            tags = doc.InitDocumentTags;
                            userfilename = doc.InitDocumentUserFileName;
                        }
                        // Activity types are sent only for saved documents. They come from
                        // RegisterDocumentActivity and are null when none were registered.
                        var types = saveDocProcess ? GetDocumentActivityTypes(doc.Document) : null;

                        UpdateDossierManagerDocumentState(doc.Document.DocumentIdExternal!.Value, doc.OrgProcessId, state, userfilename, note, tags, !saveDocProcess, doc.OldDocumentState, types);
                    }
                }
                catch (StateOutOfSynchException ex)
                {
                    this.LogErrorMulti(ex, $"Error process {doc.OrgProcessId} out of synch", doc.OrgProcessId);
                    SendError("Message_Error_BatchChangedExternally");
                }
                catch (StateLockedException ex)
                {
                    this.LogErrorMulti(ex, $"Error process {doc.OrgProcessId} was already opened by another user or service", doc.OrgProcessId);
                    SendError("Message_Error_BatchOpenAlready");
                }
                catch (Exception ex)
                {
                    this.LogErrorMulti(ex, $"Error SaveBatch with process {doc.OrgProcessId}", doc.OrgProcessId);
                    SendError("Message_Error_BatchSaving");
                }
            }
            finally
            {
                IsOperationRunning = false;
            }
            return true;
        }

        internal void RegisterClearAllFieldsActivity(WorkflowDocument document)
        {
            RegisterDocumentActivity(document, DocumentActivityType.ClearAllFields);
        }

        /// <summary>
        /// Records activities only in dossier mode and only for documents with an external id.
        /// Other cases are silently ignored. The first activity for an id creates its set.
        /// </summary>
        private void RegisterDocumentActivity(WorkflowDocument document, DocumentActivityType activityType)
        {
            if (!IsOriginDossierManager || document?.DocumentIdExternal == null)
            {
                return;
            }

            var documentId = document.DocumentIdExternal.Value;
            if (!_documentActivityHistory.TryGetValue(documentId, out var history))
            {
                history = new HashSet<DocumentActivityType>();
                _documentActivityHistory.Add(documentId, history);
            }

            history.Add(activityType);
        }

        /// <summary>
        /// Returns a new list built from the recorded set, or null when the document has no
        /// external id or no recorded activity.
        /// </summary>
        private List<DocumentActivityType> GetDocumentActivityTypes(WorkflowDocument document)
        {
            if (document?.DocumentIdExternal == null)
            {
                return null;
            }

            return _documentActivityHistory.TryGetValue(document.DocumentIdExternal.Value, out var history)
                ? history.ToList()
                : null;
        }


        /// <summary>
        /// Remove incorrectly detected alternatives
        /// </summary>
        private void ClearUnconfidentFields()
        {
            // Only documents already confirmed valid are cleaned. The threshold follows
            // Settings.ValidConfidenceLevel: High uses the upper field threshold, Medium the lower
            // one, and Low or any other value uses 0. An alternative is removed when it has a
            // zone, its confidence is below the threshold, and its zone is not the whole page (0
            // to 100 both ways). With threshold 80, a 60-confidence zone at Left 10 goes, while a
            // 60-confidence whole-page zone stays.
            foreach (var d in _docProcess.CurrentExportDocumentsZoneSelection.Where(p => p.IsExternalProcessValid))
            {
                foreach (var extResult in d.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
                {
                    var minConfidence = Settings.ValidConfidenceLevel switch
                    {
                        ValidConfidenceLevels.High => extResult.ValidationMinConfidenceUpper,
                        ValidConfidenceLevels.Medium => extResult.ValidationMinConfidenceLower,
                        ValidConfidenceLevels.Low => 0,
                        _ => 0,
                    };
                    extResult.Alternatives.RemoveAll(p => p.Line != null && (p.Confidence) < minConfidence && (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100));
                }
            }
        }

        /// <summary>
        /// Builds one change record for each originally loaded document that was removed, renamed,
        /// confirmed, or had pages changed, removed, confirmed or unconfirmed. Pages are compared
        /// on the first medium only. Page lists are one-based and joined with ";", so changed
        /// indexes 0 and 2 give "1;3". All records share one timestamp and the current user id.
        /// Extraction results are paired by position, not by name.
        /// </summary>
        private List<ExtInfoUser> CollectDocumentChanges()
        {
            var docsNew = DocProcess.CurrentExportDocuments;
            var datasetNew = new List<ExtInfoUser>();
            var dt = DateTime.Now;
            var listRemoved = new List<int>();
            var listChanged = new List<int>();
            var listConfirmed = new List<int>();
            var listUnconfirmed = new List<int>();
            // With no snapshot, the loop has nothing to compare, so an empty list is returned.
            foreach (var docOrg in OriginalDocStates ?? new List<WorkflowDocument>())
            {
                listRemoved.Clear();
                listChanged.Clear();
                listConfirmed.Clear();
                listUnconfirmed.Clear();
                ExtInfoUser changeItem = null;

                var docNew = docsNew.FirstOrDefault(p => p.DocumentId == docOrg.DocumentId);
                if (docNew != null)
                {
                    // Both names null means no rename. Any other difference, including set versus
                    // cleared, counts as a rename.
                    if (docOrg.UserFileName != null || docNew.UserFileName != null)
                    {
                        if (!string.Equals(docNew.UserFileName, docOrg.UserFileName))
                        {
                            changeItem = new ExtInfoUser() { DocRenamed = true };
                        }
                    }

                    if (!docOrg.IsExternalProcessValid && docNew.IsExternalProcessValid)
                    {
                        changeItem ??= new ExtInfoUser();
                        changeItem.DocConfirmed = true;
                    }

                    foreach (var pOrg in docOrg.Media[0].ValidationPages)
                    {
                        var pageNew = docNew.Media[0].ValidationPages.FirstOrDefault(p => p.Index == pOrg.Index);
                        if (pageNew != null)
                        {
                            if (pOrg.IsZoneSelectionConfirmed && !pageNew.IsZoneSelectionConfirmed)
                            {
                                listUnconfirmed.Add(pageNew.Index + 1);
                            }
                            if (!pOrg.IsZoneSelectionConfirmed && pageNew.IsZoneSelectionConfirmed)
                            {
                                listConfirmed.Add(pageNew.Index + 1);
                            }

                            // A page is reported as changed at most once. The first result whose
                            // zones on that page differ ends the search for that page.
                            bool check = false;

                            for (int i = 0; i < docOrg.ExtractionResults.Results.Count; i++)
                            {
                                var orgAlts = docOrg.ExtractionResults.Results[i].Alternatives.Where(p => p.Line != null && p.PageIndex == pageNew.Index).ToList();
                                var newAlts = docNew.ExtractionResults.Results[i].Alternatives.Where(p => p.Line != null && p.PageIndex == pageNew.Index).ToList();

                                if (orgAlts.Count() != newAlts.Count())
                                {
                                    listChanged.Add(pageNew.Index + 1);
                                    check = true;
                                    break;
                                }
                                else
                                {
                                    foreach (var alt in orgAlts)
                                    {
                                        // An original zone survives when the new document has a
                                        // zone with the same box, the same value, and matching
                                        // descriptions. Descriptions match when both are blank or
                                        // when they are equal.
                                        if (!newAlts.Any(p => p.Line.Left == alt.Line.Left && p.Line.Top == alt.Line.Top && p.Line.Width == alt.Line.Width && p.Line.Height == alt.Line.Height
                                            && p.Value.Equals(alt.Value) && (string.IsNullOrWhiteSpace(p.DescriptionValue) == string.IsNullOrWhiteSpace(alt.DescriptionValue) || (p.DescriptionValue?.Equals(alt.DescriptionValue) ?? false))))
                                        {
                                            listChanged.Add(pageNew.Index + 1);
                                            check = true;
                                            break;
                                        }
                                    }
                                }
                                if (check)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            listRemoved.Add(pOrg.Index + 1);
                        }
                    }

                    if (listChanged.Any() || listRemoved.Any() || listConfirmed.Any() || listUnconfirmed.Any())
                    {
                        changeItem ??= new ExtInfoUser();
                        changeItem.PagesChanged = string.Join(";", listChanged);
                        changeItem.PagesRemoved = string.Join(";", listRemoved);
                        changeItem.PagesConfirmed = string.Join(";", listConfirmed);
                        changeItem.PagesUnconfirmed = string.Join(";", listUnconfirmed);

                    }
                }
                else
                {
                    changeItem = new ExtInfoUser() { DocRemoved = true };
                }
                if (changeItem != null)
                {
                    changeItem.BatchClosed = dt;
                    changeItem.UserId = ClaimsGroup.User.Id;
                    changeItem.DocumentId = docOrg.DocumentId;
                    datasetNew.Add(changeItem);
                }
            }
            return datasetNew;
        }

        /// <summary>
        /// Created on first use. The bulk members below all pass through to it.
        /// </summary>
        private BulkDocumentOperations BulkOperations => _bulkOperations ??= new BulkDocumentOperations(this);

        internal void ConfirmBulkDelete(bool useSelection)
        {
            BulkOperations.ConfirmBulkDelete(useSelection);
        }

        internal void ConfirmBulkTags()
        {
            BulkOperations.ConfirmBulkTags();
        }

        internal void RemoveCustomTag(string tagToRemove)
        {
            BulkOperations.RemoveCustomTag(tagToRemove);
        }

        internal void ConfirmBulkNotes()
        {
            BulkOperations.ConfirmBulkNotes();
        }

        internal void ConfirmBulkMoveToTop()
        {
            BulkOperations.ConfirmBulkMoveToTop();
        }

        internal void ConfirmBulkMoveToBottom()
        {
            BulkOperations.ConfirmBulkMoveToBottom();
        }

        internal void ConfirmDoc(bool useSelection, bool onlyCurrent = false)
        {
            BulkOperations.ConfirmDoc(useSelection, onlyCurrent);
        }

        /// <summary>
        /// Export and training helpers are created on first use. The download members pass straight
        /// through with the JS runtime used for the browser download.
        /// </summary>
        private Brateria.Enterprise.Portal.Data.ZoneSelection.Exports.ZoneSelectionExportService ExportService => _exportService ??= new Brateria.Enterprise.Portal.Data.ZoneSelection.Exports.ZoneSelectionExportService(this);

        internal Task DownloadPreviewDoc(IJSRuntime js)
        {
            return ExportService.DownloadPreviewDoc(js);
        }

        internal Task DownloadPreviewCsv(IJSRuntime js, bool useSelection = false)
        {
            return ExportService.DownloadPreviewCsv(js, useSelection);
        }

        internal Task DownloadPreviewBatch(IJSRuntime js, bool useSelection = false)
        {
            return ExportService.DownloadPreviewBatch(js, useSelection);
        }

        internal Task DownloadTestExportBatch(IJSRuntime js)
        {
            return ExportService.DownloadTestExportBatch(js);
        }

        private Brateria.Enterprise.Portal.Data.ZoneSelection.Training.ZoneSelectionTrainingExporter TrainingExporter => _trainingExporter ??= new Brateria.Enterprise.Portal.Data.ZoneSelection.Training.ZoneSelectionTrainingExporter(this);

        internal Task DownloadTrainingFiles(IJSRuntime js)
        {
            return TrainingExporter.DownloadTrainingFiles(js);
        }

        internal Task DownloadTrainingPdfBatch(IJSRuntime js)
        {
            return TrainingExporter.DownloadTrainingPdfBatch(js);
        }

        /// <summary>
        /// Creates HQ version jpeg of selected confirmed page being too big for storing in database but required for high quality printing
        /// </summary>
        internal async Task GenerateHighQualityImage()
        {
            if (IsOperationRunning)
            {
                return;
            }
            IsOperationRunning = true;
            try
            {
                if (CurrentDocument != null)
                {
                    if (ImageViewerViewModel?.CurrentMedium != null)
                    {

                        var fileName = ImageViewerViewModel.CurrentMedium.FileName;
                        var iCurrentPage = ImageViewerViewModel.PageIndex;
                        var validationPage = ImageViewerViewModel.CurrentValidationPage;
                        if (validationPage == null)
                        {
                            return;
                        }
                        var validationFileName = validationPage.FileName;
                        var fileNameHq = Path.Combine(Path.GetDirectoryName(validationFileName), Path.GetFileNameWithoutExtension(validationFileName) + "_HQ.jpg");
                        LogInformation("Start GenerateHighQualityImage " + fileName + " " + fileNameHq);
                        if (Path.GetExtension(fileName).ToLower().Equals(".pdf"))
                        {
                            if (!validationFileName.EndsWith("_hq.jpg", StringComparison.OrdinalIgnoreCase))
                            {
                                SpinnerService.Show(GetTranslation("Message_Spinner_GenerateHQImage"), 500);
                                try
                                {
                                    await Task.Run(() =>
                                    {
                                        var zoneSelector = new ZoneSelector(null, 0, System.Threading.CancellationToken.None);
                                        validationPage.FileName = zoneSelector.GenerateHighQualityImage(fileName, fileNameHq, iCurrentPage);
                                    });
                                    //force update image
                                    var pageIndex = ImageViewerViewModel.PageIndex;
                                    // Setting the page to -1 and back forces the viewer to reload
                                    // the image, which now comes from the new file.
                                    ImageViewerViewModel.PageIndex = -1;
                                    ImageViewerViewModel.PageIndex = pageIndex;
                                    StateHasChanged(ViewRegions.Canvas);
                                    StateHasChanged(ViewRegions.Image);
                                }
                                catch (UnauthorizedAccessException ex)
                                {
                                    LogError(ex, "Eror reading HQ image '" + fileNameHq + "'");
                                    SendError("Message_Error_HQImageRead");
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex, "Error creating the HQ image '" + fileNameHq + "'");
                                    SendError("Message_Error_HQImageCreate");
                                    return;
                                }
                            }
                            validationPage.IsHighQualityExport = true;
                            StateHasChanged(ViewRegions.Image);
                        }
                        else if (!Path.GetExtension(fileName).ToLower().Equals(".pdf"))
                        {
                            SendError("Message_Error_HQImageOriginalDocumentNotPDF");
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
                SpinnerService?.Hide();
                IsOperationRunning = false;
            }
        }

        /// <summary>
        /// Marks matching documents and moves to the next match after the current one, wrapping to
        /// the start. Tag mode matches a document having any of the selected tags. Text mode
        /// matches a lowercase substring in any of the three captions. Navigation prefers Caption1
        /// matches over Caption2, and Caption2 over Caption3, across the whole forward range. For
        /// example, with the current document at index 1, a Caption2 hit at 3 and a Caption1 hit at
        /// 4, it goes to 4.
        /// </summary>
        protected internal override void SearchDocument()
        {
            if (!CanDocSearch)
            {
                return;
            }
            // CanDocSearch acts as a one-shot gate and is not reopened in this method, so repeated
            // Enter presses search only once until it is set again.
            CanDocSearch = false;

            // This early exit happens before the try block, so the finally block's redraw and
            // index clamp do not run for it.
            if (!Documents.Any() || (!IsTagSearch && string.IsNullOrWhiteSpace(DocumentSearchText)) || (IsTagSearch && !DocumentSearchTags.Any()))
            {
                DocumentSearchVisibility = false;
                return;
            }

            try
            {
                if (CurrentDocument == null)
                {
                    // Without a current document the first one is selected through the setter, and
                    // the search runs forward from there.
                    CurrentDocument = Documents[0];
                }
                var index = Documents.IndexOf(CurrentDocument);

                LogInformation("Start SearchDocument " + CurrentDocument.Id);

                TreeDocumentViewModelZ firstResult = null;
                var search = string.IsNullOrWhiteSpace(DocumentSearchText) ? "" : DocumentSearchText.ToLower();
                foreach (var doc in Documents)
                {
                    if (IsTagSearch)
                    {
                        doc.IsSearchMatchVisibility = false;
                        foreach (var t in doc.DocumentTags)
                        {
                            if (DocumentSearchTags.Contains(t))
                            {
                                doc.IsSearchMatchVisibility = true;
                                break;
                            }
                        }
                        continue;
                    }
                    if (doc.DocumentCaption1?.ToLower().Contains(search) == true || doc.DocumentCaption2?.ToLower().Contains(search) == true || doc.DocumentCaption3?.ToLower().Contains(search) == true)
                    {
                        doc.IsSearchMatchVisibility = true;
                    }
                    else
                    {
                        doc.IsSearchMatchVisibility = false;
                    }
                }

                for (var i = index + 1; i < Documents.Count; i++)
                {
                    if (IsTagSearch)
                    {
                        foreach (var t in Documents[i].DocumentTags)
                        {
                            if (DocumentSearchTags.Contains(t))
                            {
                                CurrentDocument = Documents[i];
                                return;
                            }
                        }
                        continue;
                    }

                    if (Documents[i].DocumentCaption1?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                    {
                        CurrentDocument = Documents[i];
                        return;
                    }
                }
                if (firstResult == null)
                {
                    for (var i = index + 1; i < Documents.Count; i++)
                    {
                        if (Documents[i].DocumentCaption2?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                        {
                            CurrentDocument = Documents[i];
                            return;
                        }
                    }
                }
                if (firstResult == null)
                {
                    for (var i = index + 1; i < Documents.Count; i++)
                    {
                        if (Documents[i].DocumentCaption3?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                        {
                            CurrentDocument = Documents[i];
                            return;
                        }
                    }
                }

                // resume from 1st doc
                for (var i = 0; i <= index; i++)
                {
                    if (IsTagSearch)
                    {
                        foreach (var t in Documents[i].DocumentTags)
                        {
                            if (DocumentSearchTags.Contains(t))
                            {
                                CurrentDocument = Documents[i];
                                return;
                            }
                        }
                        continue;
                    }

                    if (Documents[i].DocumentCaption1?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                    {
                        CurrentDocument = Documents[i];
                        return;
                    }
                }
                if (firstResult == null)
                {
                    for (var i = 0; i <= index; i++)
                    {
                        if (Documents[i].DocumentCaption2?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                        {
                            CurrentDocument = Documents[i];
                            return;
                        }
                    }
                }

                if (firstResult == null)
                {
                    for (var i = 0; i <= index; i++)
                    {
                        if (Documents[i].DocumentCaption3?.ToLower().Contains(DocumentSearchText.ToLower()) == true)
                        {
                            CurrentDocument = Documents[i];
                            return;
                        }
                    }
                }
                LogDebug("End SearchDocument");
            }
            finally
            {
                // Runs after a match is selected as well. The results are shown and the match
                // index is clamped to the match count, so with 3 matches a stale index of 5
                // becomes 3.
                DocumentSearchVisibility = true;
                DocumentSearchIndexViewer = Math.Min(DocumentSearchCount, DocumentSearchIndexViewer);
                StateHasChanged(ViewRegions.Documents);
            }
        }

        protected internal override void SetCurrentPageIndex(int index)
        {
            ImageViewerViewModel.PageIndex = index;
        }

        protected internal override void InsertSplitDocument(WorkflowDocument document, WorkflowDocument splitDoc)
        {
            // Splitting documents is not available in zone selection. Any caller of the base hook
            // gets NotSupportedException.
            throw new NotSupportedException();
        }


        /// <summary>
        /// Created on first use. The content search properties and methods below all pass through
        /// to it, and Dispose cancels, disposes and clears it.
        /// </summary>
        private Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch.ContentSearchCoordinator ContentSearch => _contentSearch ??= new Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch.ContentSearchCoordinator(this);

        internal DateTime ContentSearchLastUpdate
        {
            get => ContentSearch.LastUpdate;
            set => ContentSearch.LastUpdate = value;
        }

        internal DateTime ContentSearchLastUpdateGlobal
        {
            get => ContentSearch.LastUpdateGlobal;
            set => ContentSearch.LastUpdateGlobal = value;
        }

        public string? ContentSearchText
        {
            get => ContentSearch.SearchText;
            set => ContentSearch.SearchText = value;
        }

        internal void ShowContentSearchResult(ContentSearchResult contentSearchResult)
        {
            ContentSearch.ShowContentSearchResult(contentSearchResult);
        }

        public List<ContentSearchResult> ContentSearchResults
        {
            get => ContentSearch.Results;
        }

        public ContentSearchResult SelectedSearchResult
        {
            get => ContentSearch.SelectedResult;
            set => ContentSearch.SelectedResult = value;
        }

        /// <summary>
        /// The NoRefresh setters are write-only, so a value can be set without the coordinator's
        /// refresh that the plain setter may trigger.
        /// </summary>
        public ContentSearchResult SelectedSearchResultNoRefresh
        {
            set => ContentSearch.SelectedResultNoRefresh = value;
        }

        public List<ContentSearchResult> SelectedSearchResultList
        {
            get => ContentSearch.SelectedResultList;
        }

        public int ContentSearchIndexViewer
        {
            get => ContentSearch.IndexViewer;
        }

        public int ContentSearchCount
        {
            get => ContentSearch.Count;
        }

        public bool ContentSearchResultVisibility
        {
            get => ContentSearch.ResultVisibility;
        }

        private void ReplaceContentSearchResults(List<ContentSearchResult> results)
        {
            ContentSearch.ReplaceResults(results);
        }

        public bool ContentSearchVisibility
        {
            get => ContentSearch.Visibility;
            set => ContentSearch.Visibility = value;
        }

        public bool ContentSearchVisibilityNoRefresh
        {
            set => ContentSearch.VisibilityNoRefresh = value;
        }

        internal void SelectPrevSearchResult()
        {
            ContentSearch.SelectPrevSearchResult();
        }

        internal void SelectNextSearchResult()
        {
            ContentSearch.SelectNextSearchResult();
        }

        internal void ClearSearchContent()
        {
            ContentSearch.ClearSearchContent();
        }

        internal Task<bool> SearchContent()
        {
            return ContentSearch.SearchContent();
        }


        /// <summary>
        /// Writes the given documents to "&lt;objectPath&gt;.temp", never to objectPath itself. It
        /// returns false while another operation holds IsOperationRunning. Flagged pages are first
        /// removed from the PDFs, and a result message gives the number of removed pages. Errors
        /// are logged, reported and rethrown with the translated message, so callers must handle
        /// them. Outside dossier mode a spinner and a one-second delay come before saving.
        /// </summary>
        internal async Task<bool> BatchSaveAsync(string objectPath, int processId, bool useTask, List<TreeDocumentViewModel> docs, bool preserveBulkSelection = false)
        {
            if (IsOperationRunning)
            {
                return false;
            }
            IsOperationRunning = true;
            try
            {
                if (DocProcess != null)
                {
                    LogInformation("BatchSaveAsync start : " + useTask);
                    if (!IsOriginDossierManager)
                    {
                        SpinnerService.Show("Bezig met opslaan dossier...", 0);
                        await Task.Delay(1000);
                    }
                    GenerateMissingAlternatives();
                    var removedPagescount = 0;
                    if (CurrentDocument != null && ImageViewerViewModel.IsPageDeleteFlagged)
                    {

                        LogDebug("IsPageDeleteFlagged");

                        // Moves the viewer to the first page not flagged for deletion before those
                        // pages disappear. First throws when every page is flagged, and that ends
                        // up in the catch below.
                        ImageViewerViewModel.PageIndex = CurrentDocument.Document.Media[0].ValidationPages.First(p => !p.IsFlaggedDeletion).Index;
                    }

                    if (!preserveBulkSelection)
                    {
                        docs.ForEach(p => p.Document.IsSelectedForBulkOperation = false);
                    }

                    // BatchSaveTask runs synchronously in both branches. useTask only changes the
                    // debug logging.
                    if (useTask)
                    {
                        LogDebug("BatchSaveAsync Mid Start : " + useTask);
                        removedPagescount = BatchSaveTask(objectPath + ".temp", removedPagescount, docs, processId);
                        LogDebug("BatchSaveAsync Mid End : " + useTask);
                    }
                    else
                    {
                        removedPagescount = BatchSaveTask(objectPath + ".temp", removedPagescount, docs, processId);
                    }

                    if (removedPagescount == 0)
                    {
                        SendMessage("Message_SavingBatch_Result");
                    }
                    else
                    {
                        SendMessage("Message_SavingBatchWithDelete_Result", new[] { removedPagescount.ToString() });
                    }
                }
                LogDebug("End BatchSaveAsync");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error saving batch");
                SendError("Message_Error_SavingBatch");
                throw new Exception(string.Format(GetTranslation("Message_Error_SavingBatch"), ex.Message));
            }
            finally
            {
                LogInformation("BatchSaveAsync end : " + useTask);
                IsOperationRunning = false;
                if (!IsOriginDossierManager)
                {
                    SpinnerService?.Hide();
                }
            }
            return true;
        }

        /// <summary>
        /// Removes flagged pages from each medium's PDF, then serializes the process to
        /// externalObjectPath and returns the running total of removed pages. An empty list throws.
        /// In dossier mode exactly one document is expected: Single throws otherwise. That document
        /// is written into a copy of its own original process file, and not into the merged
        /// DocProcess.
        /// </summary>
        private int BatchSaveTask(string externalObjectPath, int removedPagesCount, List<TreeDocumentViewModel> docs, int processId)
        {
            if (!docs.Any())
            {
                throw new Exception("No document available to store");
            }

            //save changed Originals
            LogInformation($"Start BatchSaveTask {externalObjectPath} {removedPagesCount} {docs.Count}");
            foreach (var vmDoc in docs)
            {
                foreach (var medium in vmDoc.Document.Media)
                {
                    var removedPages = medium.ValidationPages.Where(p => p.IsFlaggedDeletion).Select(p => p.Index).ToList();

                    removedPagesCount += removedPages.Count();

                    if (removedPages.Any())
                    {
                        try
                        {
                            // Outside dossier mode an edited "scan.pdf" is saved as "scan_rv.pdf",
                            // leaving the original untouched. An "_rv.pdf" file, or any file in
                            // dossier mode, is overwritten in place.
                            var newFileName = medium.FileName.ToLower().EndsWith("_rv.pdf") || IsOriginDossierManager ? medium.FileName : Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rv.pdf");
                            LogDebug("Save file " + newFileName);

                            using (Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document(medium.FileName))
                            {
                                // Pages are deleted from the highest index down, with +1 for
                                // Aspose's one-based pages, so earlier deletions do not shift
                                // later ones. Flagged indexes [1, 3] delete page 4, then page 2.
                                foreach (var page in removedPages.OrderByDescending(p => p))
                                {
                                    pdfDocument.Pages.Delete(page + 1);

                                }

                                if (medium.FileName.Equals(newFileName))
                                {
                                    ExecuteFileOperationWithRetry(() =>
                                        pdfDocument.Save(newFileName + ".pdf"),
                                        "Save PDF",
                                        newFileName + ".pdf");

                                    DeleteFileWithRetry(newFileName);
                                    MoveFileWithRetry(newFileName + ".pdf", newFileName);

                                }
                                else
                                {
                                    ExecuteFileOperationWithRetry(() =>
                                        pdfDocument.Save(newFileName),
                                        "Save PDF",
                                        newFileName);

                                    //wijzig medium Filename - export will be executed later
                                    medium.FileName = newFileName;
                                }
                            }
                            // OCR results are reloaded from their export file when they are not in
                            // memory, because UpdateDeletedPages needs them to drop the removed
                            // pages.
                            if (medium.OcrResults == null && !string.IsNullOrWhiteSpace(medium.OcrResultsExportFile))
                            {
                                var b = medium.OcrResultsExportFile;
                                medium.OcrResults = Common.Crypto.DeserializeOcrResults(b);
                            }
                            vmDoc.Document.UpdateDeletedPages(medium, removedPages);

                            medium.IsZonesUpdated = true;

                            CheckSaveOcrResults(vmDoc, null, true); // ocr results in memory includes all pages, while edited version possibly include deleted pages
                            if (vmDoc != CurrentDocument) // lazyload others
                            {
                                medium.OcrResults?.Clear();
                                medium.OcrResults = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "Could not save file");
                            throw;
                        }
                    }
                }
            }
            // Marks the external activity as done before serialization, so the flag is stored in
            // the saved file.
            DocProcess.IsExternalActivityPassed = true;

            //nogmaals; de ocrresults staan al in het document opgelagen
            foreach (var doc in DocProcess.AllExportDocuments.Union(DocProcess.AllExportDocumentsExcluded))
            {
                foreach (var m in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                {
                    m.OcrResults?.Clear();
                    m.OcrResults = null;
                }
            }

            //change attachment in dp
            if (IsOriginDossierManager)
            {
                // The document's own process file is read, updated with its dossier properties,
                // and reduced to this one document as its attachment and only child. It is then
                // saved with the detached process id.
                var docProcess2 = Common.Crypto.DeserializeDocProcess<BaseDocumentProcess>(docs.Single().OrgObjectPath);

                new DocProcessUpdater().UpdateDocProcess(docProcess2, docs.Single().ProcessProperties, DocProcess, docs.Single().OrgProcessId);
                docProcess2.Attachments.Clear();
                docProcess2.Attachments.Add(docs.Single().Document);
                docProcess2.Info.Children.Clear();
                docProcess2.Info.Children.Add(docs.Single().Document);
                SetDetachedDocProcessId(docProcess2, processId);

                SerializeDocProcessWithRetry(externalObjectPath, docProcess2);
            }
            else
            {
                SerializeDocProcessWithRetry(externalObjectPath, DocProcess);
            }
            // Outside dossier mode the viewer's medium has its OCR results reloaded from the
            // export file, because they were just cleared above and the open document still needs
            // them.
            if (!IsOriginDossierManager)
            {
                if (ImageViewerViewModel.CurrentMedium.OcrResults == null || !ImageViewerViewModel.CurrentMedium.OcrResults.Any())
                {
                    if (!string.IsNullOrWhiteSpace(ImageViewerViewModel.CurrentMedium.OcrResultsExportFile))
                    {
                        var b = ImageViewerViewModel.CurrentMedium.OcrResultsExportFile;
                        ImageViewerViewModel.CurrentMedium.OcrResults = Common.Crypto.DeserializeOcrResults(b);
                    }
                }
            }
            LogDebug("End BatchSaveTask");
            return removedPagesCount;
        }


        private List<string> LoadCustomTagsFile()
        {
            return BwListing.LoadCustomTagsFile();
        }

        private void StoreExtrapolateDossierValues()
        {
            BwListing.StoreExtrapolateDossierValues();
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs as async void, so callers do not wait for it. Any batch still loaded is saved as
        /// suspended with the note "Connection lost", after waiting up to 300 seconds, polled every
        /// second, for a running operation. If that fails, it is suspended without saving and with
        /// the autosave file kept, so the next load can resume from it. Callbacks and services are
        /// released only afterwards, so the suspend can still report and navigate.
        /// </summary>
        protected virtual async void Dispose(bool disposing)
        {
            LogInformation("Disposing ZoneSelectionBatch {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                Cts?.Cancel();
                _contentSearch?.CancelActiveRun();

                // The timer is stopped and unhooked before the suspend, so no autosave tick can
                // start during the final save.
                if (AutoSaveTimer != null)
                {
                    AutoSaveTimer.Stop();
                    AutoSaveTimer.Elapsed -= NotifyTimerElapsed;
                    AutoSaveTimer.Enabled = false;
                    AutoSaveTimer.Dispose();
                }

                _contentSearch?.ResetSearchTextSilently();
                DocumentSearchText = "";
                ZoneSelectionField = null;

                if (DocProcess != null)
                {
                    try
                    {
                        var timeStart = DateTime.Now;

                        while (IsOperationRunning && DateTime.Now.Subtract(timeStart).TotalSeconds < 300)
                        {
                            await Task.Delay(1000);
                        }
                        await BatchSuspend(true, "Connection lost");
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, "Error autosave on connection lost");
                        // removeAutoSave is false here, so the ".temp" autosave survives for
                        // LoadBatch to resume from.
                        await BatchSuspend(false, "Connection lost (no save)", false);
                    }
                }
                FieldsViewModel?.Dispose();
                ImageViewerViewModel?.Dispose();
                StateHasChanged = null;
                NavigateToBatchCollection = null;
                NavigateToDossierManager = null;
                SendMessageAction = null;
                SendErrorAction = null;
                // Goes through the DocProcess setter, which detaches the process's validation
                // events and clears the fields view's process.
                DocProcess = null;

                if (Documents != null)
                {
                    Documents?.Clear();
                }
                DisposeDocuments();
                currentDocument = null;

                ActionItems?.ForEach(p => p.Dispose());
                ActionItems?.Clear();
                _actionItems = null;

                _contentSearch?.DisposeResults();
                _contentSearch?.Dispose();
                _contentSearch = null;
                BatchCloseOptionsDialogVm = null;
                DocumentRenameDialogVm = null;
                ZoneDescriptionTextDialogVm = null;
                DocumentRemovalDialogVm = null;
                ScriptEventHelper?.Dispose();
                ScriptEventHelper = null;
                ModalService = null;
                SpinnerService = null;
                SqlDbContextFactory = null;
                Localize = null;
                Cts?.Dispose();
            }
            _isDisposed = true;
        }
    }
}

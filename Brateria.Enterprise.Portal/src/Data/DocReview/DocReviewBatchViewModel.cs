/*
 * Drives the review screen for one batch of documents. It loads the batch's document process and
 * builds one type group per classification profile. It gives each document a type selection per
 * group and keeps the current document in step across the fields, pages and image viewer view
 * models. Setting DocProcess is the entry point: it loads the project assembly for script events,
 * builds TypeGroups, seeds the selections and then passes the process to the fields view model.
 * Reclassifying rewrites one group's selection, rebuilds the document's extraction results from
 * the selected types and re-runs extraction. Closing checks media and validity, notifies scripts,
 * records review feedback and saves the batch state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.DocReview.Dialogs;
using Brateria.Enterprise.Portal.Data.DocReview.FieldsViewModels;
using Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures.DbContexts;

#pragma warning disable CS8669

using FieldTypes = Brateria.Enterprise.Common.Interfaces.FieldTypes;
using CloseBatchDialogLogic = Brateria.Enterprise.Activities.DocReview.Settings.CloseBatchDialogLogic;
using BatchCloseOptions = Brateria.Enterprise.Portal.Data.Validation.Dialogs.BatchCloseOptions;
namespace Brateria.Enterprise.Portal.Data.DocReview
{
    /// <summary>
    /// View model class that represents a document review batch. It implements IDisposable.
    /// </summary>
    public class DocReviewBatchViewModel : ModuleBatchViewModel<DocReviewSettings>, IDisposable
    {
        /// <summary>
        /// Stores the injected services and the next-batch filter, then creates the script helper
        /// and the three child view models with no document or settings. They get their process and
        /// document later, through the DocProcess and CurrentDocument setters. ProcessedIds starts
        /// as an empty collection.
        /// </summary>
        public DocReviewBatchViewModel(
            ClaimsGroup cg,
            ModalService modalService,
            SpinnerService spinnerService,
            IServiceScopeFactory scopeFactory,
            IDbContextFactory<SqlDbContext> sqlDbContextFactory,
            ProjectManager projectManager,
            List<FilterCondition> filter)
        {
            ModalService = modalService;
            SpinnerService = spinnerService;
            ScopeFactory = scopeFactory;
            SqlDbContextFactory = sqlDbContextFactory;
            ProjectManager = projectManager;
            ClaimsGroup = cg;
            NextBatchFilter = filter;
            // The helper is bound to this instance here, but it only gets its project assembly in
            // the DocProcess setter, which must run before any batch or document script event is
            // raised.
            ScriptEventHelper = new ScriptEventHelperD(this);
            FieldsViewModel = new FieldsViewModelD((WorkflowDocument?)null, (ValidationSettings?)null, this, FieldTypes.Document);
            PagesViewModel = new PagesViewModel(null, null, this);
            ImageViewerViewModel = new ImageViewerViewModelD(null, null, this);
            ProcessedIds = [];
        }

        /// <summary>
        /// A claim is granted if the user holds that specific claim or the DrAllActions claim for
        /// the current workflow. Either one is enough.
        /// </summary>
        protected internal override bool HasGeneralClaim(ClaimTypesGeneral claim) =>
            ClaimsGroup.HasGeneralClaim(claim, WorkflowId)
            || ClaimsGroup.HasGeneralClaim(ClaimTypesGeneral.DrAllActions, WorkflowId);

        /// <summary>
        /// Both the module type and the next-batch type are DocReview, so requesting the next batch
        /// keeps the user in this activity.
        /// </summary>
        protected override ActivityTypes ModuleActivityType => ActivityTypes.DocReview;

        protected override ActivityTypes NextBatchActivityType => ActivityTypes.DocReview;

        protected override string? GetAutoSaveTempFilesFolder(BaseDocumentProcess proc) =>
            proc.ExternalActivityImagesPath;

        protected override string? GetWorkingFolder(BaseDocumentProcess proc) =>
            proc.DocumentReviewWorkingFolder;

        /// <summary>
        /// Settings come from the DocReview settings profiles through the shared
        /// workflow-and-settings loader.
        /// </summary>
        protected override DocReviewSettings? LoadSettings(BaseDocumentProcess proc) =>
            LoadWorkflowAndSettings<DocReviewSettings>(proc, ProfilesCollection.DocReviewSettingsProfiles);

        /// <summary>
        /// This hook writes only the backing field. None of the DocProcess setter's work (script
        /// setup, type groups, selections, batch-loaded event) runs when the process is set this
        /// way.
        /// </summary>
        protected override void SetDocProcessField(BaseDocumentProcess proc) => _docProcess = proc;

        protected override TreeDocumentViewModel CreateTreeDocumentViewModel(WorkflowDocument doc) =>
            new TreeDocumentViewModelD(doc, this, DocProcess, Settings);

        /// <summary>
        /// When AlwaysShowBatches or UseModelReviewPolicy is on, this first jumps to the document
        /// that DocReviewFeedback reports as invalid. If there is none and AlwaysShowBatches is on,
        /// it returns without moving the field focus. In every other case it ends by moving to the
        /// next field of the current document.
        /// </summary>
        protected override async Task MoveToFirstInvalidFieldAsync()
        {
            if (Settings.AlwaysShowBatches || Settings.UseModelReviewPolicy)
            {
                var firstInvalid = DocReviewFeedback.FirstInvalid(
                    Documents.Select(item => item.Document), Settings);
                if (firstInvalid != null)
                {
                    CurrentDocument = Documents.First(item => item.Document == firstInvalid);
                }
                else if (Settings.AlwaysShowBatches)
                {
                    return;
                }
            }

            await FieldsViewModel.MoveToNextField();
        }


        /// <summary>
        /// Gets or sets the logic the Fields page uses to display form data
        /// </summary>
        public BaseFieldsViewModel FieldsViewModel { get; set; }

        /// <summary>
        /// Cleared and rebuilt by BuildTypeGroups whenever a non-null process is set. After that
        /// build it always holds at least one group, because a default group is added when nothing
        /// else qualifies.
        /// </summary>
        public List<DocReviewTypeGroupViewModel> TypeGroups { get; } = [];

        /// <summary>
        /// Not bounds-checked when set; ActiveTypeGroup clamps a value past the end to the last
        /// group.
        /// </summary>
        public int SelectedTypeGroupIndex { get; set; }

        private bool _isActionsMenuExpanded = true;

        protected override IImageViewerViewModelBase ImageViewerBase => ImageViewerViewModel;

        protected override string BatchNotFoundMessageKey => "Message_Error_BatchNotFound";
        protected override string BatchOpeningMessageKey => "Message_Error_BatchOpening";
        protected override string BatchChangedExternallyMessageKey => "Message_Error_BatchChangedExternally";
        protected override string BatchOpenAlreadyMessageKey => "Message_Error_BatchOpenAlready";

        protected override bool LocksAtActionLevel => false;

        /// <summary>
        /// The auto-save copy is a temp.json inside the object folder. It is deleted (with retries)
        /// only if it exists, so calling this when nothing was auto-saved does nothing.
        /// </summary>
        protected override void RemoveAutoSaveTempFile(string objectPath)
        {
            var tempFilePath = Path.Combine(objectPath, "temp.json");
            if (File.Exists(tempFilePath))
                DeleteFileWithRetry(tempFilePath);
        }

        public bool IsActionsMenuExpanded
        {
            get => _isActionsMenuExpanded;
            set
            {
                _isActionsMenuExpanded = value;
                // Only collapsing the menu recomputes the image viewer's zone selection zones;
                // expanding it just stores the flag.
                if (value == false)
                {
                    ImageViewerViewModel.UpdateZoneSelectionZones();
                    LogDebug($"Set IsActionsMenuExpanded {false}");
                }
            }
        }



        public PagesViewModel PagesViewModel { get; set; }

        public ImageViewerViewModelD ImageViewerViewModel { get; set; }

        /// <summary>
        /// Disposes the pages and image viewer child view models; the null-conditional calls
        /// tolerate either one being unset.
        /// </summary>
        protected override void DisposeViewModels()
        {
            PagesViewModel?.Dispose();
            ImageViewerViewModel?.Dispose();
        }

        /// <summary>
        /// Drops the references to the current document and the close-options dialog so they are
        /// not held after disposal.
        /// </summary>
        protected override void OnDisposing()
        {
            currentDocument = null;
            BatchCloseOptionsDialogVm = null;
        }

        /// <summary>
        /// DocProcess is the common in-memory shared data structure used by workflow and automation to store a batch of content.
        /// </summary>
        private BaseDocumentProcess? _docProcess;

        /// <summary>
        /// Shared backing field for both CurrentDocument and CurrentDocumentViewer; each setter
        /// reads the old value from it before replacing it.
        /// </summary>
        internal TreeDocumentViewModel? currentDocument;

        public override BaseDocumentProcess? DocProcess
        {
            get => _docProcess;
            set
            {
                // Validation events are detached from the old process only when it is being
                // replaced by a different instance. Re-setting the same process keeps its event
                // wiring.
                if (_docProcess != null && _docProcess != value)
                {
                    _docProcess.DeInitializeValidationEvents();
                }

                if (value != null)
                {
                    LogDebug($"Set DocProcess");
                    // The assembly folder is an "Assemblies" folder beside the project file. For
                    // example, a ProjectPath of C:\Projects\P1\P1.proj gives
                    // C:\Projects\P1\Assemblies.
                    ProjectBasePath = Path.Combine(Path.GetDirectoryName(ProjectsCollection.GetItem(Settings.ProjectId).ProjectPath), "Assemblies");


                    var projectId = Settings.ProjectId;
                    // find the file with the project id name in the ProjectBasePath directory
                    var pathFile = new DirectoryInfo(ProjectBasePath).GetFiles($"{projectId}.dll").FirstOrDefault()?.FullName;
                    if (pathFile is null)
                    {
                        // This throw happens before _docProcess is assigned, so the field still
                        // holds the previous process, although its validation events were already
                        // detached above.
                        throw new Exception($"Assembly file '{Path.Combine(ProjectBasePath, projectId + ".dll")}' not found");
                    }
                    var dllName = pathFile;


                    // The script helper must be initialized with the project DLL before validation
                    // events are wired and before ProcessBatchLoaded is raised at the end of this
                    // setter.
                    ScriptEventHelper.Initialize(dllName);

                    value.InitializeValidationEvents();

                    ScriptEventHelper.CurrentProjectId = projectId;
                    // Type groups must be built before selections are seeded, because
                    // InitializeDocumentReviewSelections iterates TypeGroups.
                    BuildTypeGroups(value);
                    InitializeDocumentReviewSelections(value);
                    StateHasChanged(ViewRegions.All);
                }

                _docProcess = value;

                if (value != null)
                {
                    // Temp files from the previous batch are forgotten only when a new process
                    // arrives; setting null keeps the list.
                    TempFilesList.Clear();
                }

                // The fields view model always receives the value, including null, so clearing the
                // process also clears it there.
                FieldsViewModel.DocProcess = value;

                if (value != null)
                {
                    // The batch-loaded script event is raised last, once the field, type groups,
                    // selections and fields view model all reflect the new process.
                    ScriptEventHelper.ProcessBatchLoaded(value, Settings.Name);
                }
            }
        }

        /// <summary>
        /// Null when there are no groups. Otherwise the index is clamped from above: with 3 groups
        /// and SelectedTypeGroupIndex 5, it returns TypeGroups[2].
        /// </summary>
        public DocReviewTypeGroupViewModel? ActiveTypeGroup =>
            TypeGroups.Count == 0
                ? null
                : TypeGroups[Math.Min(SelectedTypeGroupIndex, TypeGroups.Count - 1)];

        /// <summary>
        /// This and the following tree properties forward to the active group. Getters return empty
        /// (or null) with no group, and setters are silently ignored.
        /// </summary>
        public IEnumerable<TreeDocType> TreeDocTypes => ActiveTypeGroup?.TreeDocTypes ?? [];

        public IEnumerable<object> ExpandedItems
        {
            get => ActiveTypeGroup?.ExpandedItems ?? Array.Empty<object>();
            set
            {
                if (ActiveTypeGroup != null)
                    ActiveTypeGroup.ExpandedItems = value;
            }
        }

        public IEnumerable<object> SelectedTreeDocTypes
        {
            get => ActiveTypeGroup?.SelectedTreeDocTypes ?? Array.Empty<object>();
            set
            {
                if (ActiveTypeGroup != null)
                    ActiveTypeGroup.SelectedTreeDocTypes = value;
            }
        }

        public string? FilteredValue
        {
            get => ActiveTypeGroup?.FilteredValue;
            set
            {
                if (ActiveTypeGroup != null)
                    ActiveTypeGroup.FilteredValue = value;
            }
        }

        public IEnumerable<TreeDocType> FilteredDocTypes => ActiveTypeGroup?.FilteredDocTypes ?? [];

        /// <summary>
        /// Forwards the filter input to the active group and refreshes only the actions region.
        /// </summary>
        public void ChangeValues(string input)
        {
            ActiveTypeGroup?.ChangeValues(input);
            StateHasChanged(ViewRegions.Actions);
        }

        /// <summary>
        /// After switching groups, the highlighted tree type is re-synced for the current document,
        /// and the fields are regenerated from its existing extraction results without
        /// re-extracting.
        /// </summary>
        public void SetSelectedTypeGroupIndex(int index)
        {
            SelectedTypeGroupIndex = index;
            UpdateSelectedTreeDocTypes(CurrentDocument?.Document);

            if (CurrentDocument?.Document?.ExtractionResults != null)
            {
                FieldsViewModel.GenerateFieldsCollection(CurrentDocument.Document.ExtractionResults);
            }

            StateHasChanged(ViewRegions.Actions);
            StateHasChanged(ViewRegions.Fields);
        }

        /// <summary>
        /// Configured groups are kept if the process has no processed classification ids at all, or
        /// if the group's Id or ClassificationSettingsId is among them. For example, with processed
        /// ids {A,B} and configured groups G1 (profile A) and G3 (profile C), G1 is kept, G3 is
        /// dropped, and a fallback group for B is added.
        /// </summary>
        private void BuildTypeGroups(BaseDocumentProcess value)
        {
            TypeGroups.Clear();

            var processedClassificationIds = value.ProcessedClassificationIds.ToHashSet();
            var configuredGroups = Settings.TypeGroups
                .Where(group =>
                    !processedClassificationIds.Any()
                    || processedClassificationIds.Contains(group.Id)
                    || processedClassificationIds.Contains(group.ClassificationSettingsId))
                .ToList();

            // Builds one fallback group per processed classification id. Its Id and
            // ClassificationSettingsId are both that id, and its names come from the profile, or
            // from the id's text when no profile is found.
            foreach (var fallbackGroup in value.ProcessedClassificationIds
                .Select(id =>
                {
                    var prof = ProfilesCollection.GetProfile(
                        ProfilesCollection.ClassificationSettingsProfiles,
                        value.ConfigId,
                        id) as ClassificationSettings;

                    return new DocReviewTypeGroup
                    {
                        Id = id,
                        ClassificationSettingsId = id,
                        Name = prof?.Name ?? id.ToString(),
                        DisplayName = prof?.Name ?? id.ToString(),
                        IsRequired = true
                    };
                }))
            {
                // A fallback is skipped when a kept group already covers the same id or the same
                // classification settings, so no profile gets two groups.
                if (configuredGroups.Any(group =>
                        group.Id == fallbackGroup.Id
                        || group.ClassificationSettingsId == fallbackGroup.ClassificationSettingsId))
                {
                    continue;
                }

                configuredGroups.Add(fallbackGroup);
            }

            foreach (var group in configuredGroups)
            {
                var prof = ProfilesCollection.GetProfile(
                    ProfilesCollection.ClassificationSettingsProfiles,
                    value.ConfigId,
                    group.ClassificationSettingsId) as ClassificationSettings;

                // Groups whose classification profile cannot be loaded are left out of TypeGroups,
                // even if they were configured.
                if (prof == null)
                    continue;

                var docTypes = BuildTreeDocTypes(value, prof, group);
                TypeGroups.Add(new DocReviewTypeGroupViewModel(group, docTypes));
            }

            // If no group survived, one catch-all group with Guid.Empty as its Id collects the
            // assignable types of every processed profile that loads. With no loadable profile,
            // its type list is empty.
            if (!TypeGroups.Any())
            {
                var docTypes = new List<TreeDocType>();
                foreach (var id in value.ProcessedClassificationIds)
                {
                    var prof = ProfilesCollection.GetProfile(
                        ProfilesCollection.ClassificationSettingsProfiles,
                        value.ConfigId,
                        id) as ClassificationSettings;

                    if (prof != null)
                        DocTypeTreeBuilder.AddAssignableDocTypes(prof, null, docTypes);
                }

                TypeGroups.Add(new DocReviewTypeGroupViewModel(
                    new DocReviewTypeGroup
                    {
                        Id = Guid.Empty,
                        Name = "Document types",
                        DisplayName = "Document types",
                        IsRequired = true
                    },
                    docTypes));
            }

            // Always resets to the first group after a rebuild.
            SelectedTypeGroupIndex = 0;
        }

        private List<TreeDocType> BuildTreeDocTypes(
            BaseDocumentProcess value,
            ClassificationSettings prof,
            DocReviewTypeGroup group)
        {
            // The tree is built from the group's profile, the group itself and the DocReviewFields
            // settings.
            return DocTypeTreeBuilder.BuildTreeDocTypes(
                prof,
                group,
                Settings.DocReviewFields);
        }

        /// <summary>
        /// Adds a selection for each export document and group that has none yet. Existing
        /// selections are never overwritten, so reloading a batch keeps the choices already
        /// reviewed.
        /// </summary>
        private void InitializeDocumentReviewSelections(BaseDocumentProcess value)
        {
            foreach (var doc in value.CurrentExportDocuments)
            {
                foreach (var group in TypeGroups.Select(p => p.Group))
                {
                    if (doc.DocumentReviewTypeSelections.Any(p => IsSelectionForGroup(p, group)))
                        continue;

                    var prof = ProfilesCollection.GetProfile(
                        ProfilesCollection.ClassificationSettingsProfiles,
                        value.ConfigId,
                        group.ClassificationSettingsId) as ClassificationSettings;
                    // Picks the first type in the group's profile whose Id matches any of the
                    // document's current types. If there is none, or the profile is missing, it
                    // uses a new "Unclassified" document type.
                    var docType = prof?.DocumentTypesAll.FirstOrDefault(p => doc.DocumentTypes.Any(d => d.Id == p.Id))
                        ?? new DocumentType("Unclassified");

                    // The confidence is forced to 0 when the chosen type's Id is the fixed 1111…
                    // Guid; otherwise the document's own classification confidence is copied.
                    doc.DocumentReviewTypeSelections.Add(new DocumentReviewTypeSelection
                    {
                        GroupId = group.Id,
                        GroupName = group.DisplayName,
                        ClassificationSettingsId = group.ClassificationSettingsId,
                        DocumentTypeId = docType.Id,
                        DocumentTypeName = docType.Name,
                        DocumentTypeDisplayName = docType.DisplayName,
                        ClassificationConf = docType.Id == new Guid("11111111-1111-1111-1111-111111111111") ? 0 : doc.ClassificationConf
                    });
                }
            }
        }

        /// <summary>
        /// Matches on the group Id or on the classification settings id. A selection stored under a
        /// fallback group (whose Id equals its settings id) therefore still matches a configured
        /// group that uses the same profile.
        /// </summary>
        private static bool IsSelectionForGroup(
            DocumentReviewTypeSelection selection,
            DocReviewTypeGroup group)
        {
            return selection.GroupId == group.Id || selection.ClassificationSettingsId == group.ClassificationSettingsId;
        }

        /// <summary>
        /// First tries the active group's selection and returns the fields of its type from that
        /// group's profile. Otherwise it scans every processed profile for a type whose name equals
        /// (case-sensitively) the name of the document's first type. It returns null if nothing
        /// matches.
        /// </summary>
        public List<DocumentTypeField>? GetDocumentFieldsCollection()
        {
            var selection = GetActiveTypeSelection(CurrentDocument?.Document);
            if (selection != null)
            {
                var prof = ProfilesCollection.GetProfile(
                    ProfilesCollection.ClassificationSettingsProfiles,
                    DocProcess.ConfigId,
                    selection.ClassificationSettingsId) as ClassificationSettings;
                var docType = prof?.DocumentTypesAll.FirstOrDefault(p => p.Id == selection.DocumentTypeId);
                if (docType != null)
                    return docType.DocumentTypeFields;
            }

            foreach (var id in _docProcess.ProcessedClassificationIds)
            {
                var prof = ProfilesCollection.GetProfile(
                    ProfilesCollection.ClassificationSettingsProfiles,
                    DocProcess.ConfigId,
                    id) as ClassificationSettings;

                var docType = prof?.DocumentTypesAll.FirstOrDefault(
                    p => p.Name.Equals(CurrentDocument.Document.DocumentTypes.First().Name));

                if (docType != null)
                    return docType.DocumentTypeFields;
            }

            return null;
        }

        /// <summary>
        /// Reclassifies within the active group, or under Guid.Empty when there are no groups; the
        /// two-argument overload then falls back to the active group.
        /// </summary>
        public void ReclassifyDoc(Guid docTypeId)
        {
            ReclassifyDoc(ActiveTypeGroup?.Group.Id ?? Guid.Empty, docTypeId);
        }

        /// <summary>
        /// Reclassifies the current document for one group. It resolves the group, its profile and
        /// the type (looked up in the profile first, then in the process's assignable types). It
        /// updates the selection and syncs DocumentTypes. It then rebuilds the extraction results
        /// from every selected type and re-runs extraction for the new type's fields. The fields
        /// view and tree highlight are refreshed afterwards.
        /// </summary>
        public void ReclassifyDoc(Guid groupId, Guid docTypeId)
        {
            List<IExtractionResult> tempFields = [];

            var doc = CurrentDocument.Document;
            var group = TypeGroups.FirstOrDefault(p => p.Group.Id == groupId)?.Group ?? ActiveTypeGroup?.Group;
            var prof = group != null
                ? ProfilesCollection.GetProfile(
                    ProfilesCollection.ClassificationSettingsProfiles,
                    DocProcess.ConfigId,
                    group.ClassificationSettingsId) as ClassificationSettings
                : null;
            // If neither source has a type with this id, First throws and nothing on the document
            // has been changed yet.
            var docType = prof?.DocumentTypesAll.FirstOrDefault(p => p.Id == docTypeId)
                ?? DocProcess.AssignableDocumentTypes.First(p => p.Id == docTypeId);

            var selection = GetOrCreateTypeSelection(doc, group, docType);
            var previousTypeId = selection.DocumentTypeId;
            selection.DocumentTypeId = docType.Id;
            selection.DocumentTypeName = docType.Name;
            selection.DocumentTypeDisplayName = docType.DisplayName;
            // A manual choice is stored with confidence 100. The error is cleared, and
            // confirmation is reset to null so the document has to be confirmed again.
            selection.ClassificationConf = 100;
            selection.IsDocReviewConfirmed = null;
            selection.IsDocReviewValid = true;
            selection.DocReviewErrDesc = null;

            if (Settings.CollectReviewedTrainingData)
            {
                selection.FeedbackSource = ClassificationFeedbackSource.IndependentLabelReview;
                selection.IsIndependentLabelReview = true;
                // The selection is flagged for the class trainer unless the chosen type is
                // unclassified.
                selection.IsMarkedForClassTrainer = !selection.IsUnclassified;

                // A field counts as open if it needs confirmation, names this type by Id or by its
                // last name part (case-insensitive), and applies to all groups (Guid.Empty) or to
                // this selection's group. The selection is marked confirmed only when no such
                // field exists.
                var hasOpenDocumentFields = Settings.DocReviewFields.Any(field =>
                    field.IsConfirm
                    && (field.DocumentTypeId == docType.Id
                        || field.NameLastPart.Equals(docType.Name, StringComparison.OrdinalIgnoreCase))
                    && (field.GroupId == Guid.Empty || field.GroupId == selection.GroupId));
                selection.IsDocReviewConfirmed = !hasOpenDocumentFields;
            }

            // The previous type is removed from the document only if one was set, it differs from
            // the new type, and no other group's selection still points to it. A type shared by
            // two groups stays.
            if (previousTypeId != Guid.Empty
                && previousTypeId != docType.Id
                && !IsDocumentTypeUsedByOtherSelection(doc, previousTypeId, selection))
            {
                doc.DocumentTypes.RemoveAll(p => p.Id == previousTypeId);
            }

            // The fixed 1111… Guid type is never added to DocumentTypes; any real type is added
            // once.
            if (docType.Id != new Guid("11111111-1111-1111-1111-111111111111")
                && doc.DocumentTypes.All(p => p.Id != docType.Id))
            {
                doc.DocumentTypes.Add(docType);
            }

            NormalizeDocumentTypes(doc);

            // Materialized before the loop so the lazy lookup in GetSelectedDocumentTypes runs
            // once against the updated selections.
            var selectedTypes = GetSelectedDocumentTypes(doc).ToList();

            foreach (var type in selectedTypes)
            {

                //Create a temp field for every field in the new document type
                foreach (var f in type.AssignedFields)
                {

                    // Assigned fields come first and reuse any existing result with the same name,
                    // ignoring case. Missing ones get a new confirmed result with one empty
                    // alternative.
                    var result = doc.ExtractionResults.Results.FirstOrDefault(
                        p => p.ExtractionField.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (result != null)
                    {
                        AddTempField(tempFields, result);
                    }
                    else
                    {
                        AddTempField(tempFields, new ExtractionResult
                        {
                            IsValidationConfirmed = true,
                            ExtractionField = f,
                            Alternatives = [new Alternative()]
                        });
                    }
                }

                // Document-type fields are added after the assigned fields. For example, with old
                // results {Invoice No, Total} and a new type that assigns "invoice no" and has the
                // field "Date", Invoice No is reused, Date is created and Total is dropped.
                foreach (var f in type.DocumentTypeFields)
                {

                    //If we don't have a document field of this name create it.
                    if (tempFields.FirstOrDefault(p => p.ExtractionField.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)) is null)
                    {
                        var result = doc.ExtractionResults.Results.FirstOrDefault(
                            p => p.ExtractionField.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));

                        if (result != null)
                        {
                            AddTempField(tempFields, result);
                            // A reused existing result has its alternatives cleared, so extraction
                            // fills it from scratch.
                            result.Alternatives.Clear();
                        }
                        else
                        {
                            AddTempField(tempFields, new ExtractionResult
                            {
                                IsValidationConfirmed = true,
                                ExtractionField = new ExtractionField { Name = f.Name },
                                Alternatives = []
                            });
                        }
                    }
                    else
                    {
                        // A name already collected from the assigned fields loses its alternatives
                        // when it is also a document-type field.
                        tempFields.First(p => p.ExtractionField.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)).Alternatives.Clear();
                    }
                }
            }

            // Results whose names belong to no selected type are dropped here, because the list is
            // replaced wholesale.
            doc.ExtractionResults.Results = tempFields;

            var eSettings = new ExtractionSettings();
            // The extraction settings hold only the newly chosen type's field definitions, not
            // those of every selected type.
            eSettings.ExtractionFields.AddRange(docType.DocumentTypeFields.Select(p => p.ExtractionField));

            var progress = new Progress<ProgressMessage>();
            // Extraction runs with scripts ignored and cannot be cancelled.
            var extractor = new Extractor(progress, DocProcess.ProcessId, CancellationToken.None)
            {
                IgnoreScripts = true
            };
            extractor.ExtractFieldsDocument(_docProcess, doc, eSettings, new FieldPopulator());

            // Every current result is marked always valid and unmodified. The entries in
            // tempFields are then set back to not always valid, so for any entry in both lists the
            // later assignment wins.
            doc.ExtractionResults.Results.ForEach(p => p.IsValidationAlwaysValid = true);
            doc.ExtractionResults.Results.ForEach(p => p.IsValidationModified = false);
            tempFields.ForEach(p => p.IsValidationAlwaysValid = false);

            FieldsViewModel.GenerateFieldsCollection(CurrentDocument.Document.ExtractionResults);
            UpdateSelectedTreeDocTypes(doc);
            StateHasChanged(ViewRegions.Documents);
            StateHasChanged(ViewRegions.Fields);
        }

        /// <summary>
        /// Deduplicates by name, ignoring case, with the first entry winning; later results with
        /// the same name are ignored.
        /// </summary>
        private static void AddTempField(List<IExtractionResult> tempFields, IExtractionResult result)
        {
            if (!tempFields.Any(p => p.ExtractionField.Name.Equals(result.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                tempFields.Add(result);
            }
        }

        private DocumentReviewTypeSelection GetOrCreateTypeSelection(
            WorkflowDocument doc,
            DocReviewTypeGroup? group,
            DocumentType docType)
        {
            // With a null group there is nothing to match, so every such call adds a new selection
            // whose group and settings ids are Guid.Empty.
            var existing = group == null
                ? null
                : doc.DocumentReviewTypeSelections.FirstOrDefault(p => IsSelectionForGroup(p, group));
            if (existing != null)
                return existing;

            var selection = new DocumentReviewTypeSelection
            {
                GroupId = group?.Id ?? Guid.Empty,
                GroupName = group?.DisplayName,
                ClassificationSettingsId = group?.ClassificationSettingsId ?? Guid.Empty,
                DocumentTypeId = docType.Id,
                DocumentTypeName = docType.Name,
                DocumentTypeDisplayName = docType.DisplayName
            };

            doc.DocumentReviewTypeSelections.Add(selection);
            return selection;
        }

        private static bool IsDocumentTypeUsedByOtherSelection(
            WorkflowDocument doc,
            Guid documentTypeId,
            DocumentReviewTypeSelection? currentSelection)
        {
            // ReferenceEquals excludes the selection being changed, so its own old value does not
            // count as another use.
            return doc.DocumentReviewTypeSelections.Any(p =>
                !ReferenceEquals(p, currentSelection) && p.DocumentTypeId == documentTypeId);
        }

        private static void NormalizeDocumentTypes(WorkflowDocument doc)
        {
            // If any type other than the fixed 1111… Guid is present, every fixed-Guid entry and
            // every type named "Unclassified" (any case) is removed. For example, [Unclassified,
            // Invoice] becomes [Invoice]. A list holding only fixed-Guid entries is left as it is.
            if (doc.DocumentTypes.Any(p => p.Id != new Guid("11111111-1111-1111-1111-111111111111")))
            {
                doc.DocumentTypes.RemoveAll(p =>
                    p.Id == new Guid("11111111-1111-1111-1111-111111111111")
                    || p.Name.Equals("Unclassified", StringComparison.OrdinalIgnoreCase));
            }

            // Guarantees the list is never empty: [] becomes [Unclassified].
            if (!doc.DocumentTypes.Any())
            {
                doc.DocumentTypes.Add(new DocumentType("Unclassified"));
            }
        }

        /// <summary>
        /// This is a lazy iterator. When selections exist, only they count: each non-unclassified
        /// selection's type is looked up in its group's profile, then in the process's assignable
        /// types, then in the document's own types. Unresolved ones are skipped, and two selections
        /// with the same type yield it twice.
        /// </summary>
        private IEnumerable<DocumentType> GetSelectedDocumentTypes(WorkflowDocument doc)
        {
            if (doc.DocumentReviewTypeSelections.Any())
            {
                foreach (var selection in doc.DocumentReviewTypeSelections.Where(p => !p.IsUnclassified))
                {
                    var prof = ProfilesCollection.GetProfile(
                        ProfilesCollection.ClassificationSettingsProfiles,
                        DocProcess.ConfigId,
                        selection.ClassificationSettingsId) as ClassificationSettings;
                    var docType = prof?.DocumentTypesAll.FirstOrDefault(p => p.Id == selection.DocumentTypeId)
                        ?? DocProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Id == selection.DocumentTypeId)
                        ?? doc.DocumentTypes.FirstOrDefault(p => p.Id == selection.DocumentTypeId);

                    if (docType != null)
                        yield return docType;
                }

                yield break;
            }

            // Without selections, the document's own types are used, leaving out the fixed 1111…
            // Guid.
            foreach (var docType in doc.DocumentTypes.Where(p => p.Id != new Guid("11111111-1111-1111-1111-111111111111")))
            {
                yield return docType;
            }
        }

        private DocumentReviewTypeSelection? GetActiveTypeSelection(WorkflowDocument? doc)
        {
            // Returns null when there is no document or no group; otherwise it returns the first
            // selection matching the active group.
            if (doc == null || ActiveTypeGroup == null)
                return null;

            return doc.DocumentReviewTypeSelections.FirstOrDefault(p => IsSelectionForGroup(p, ActiveTypeGroup.Group));
        }

        /// <summary>
        /// For every group, the highlight becomes the tree types whose Id equals that group's
        /// selected type. A group with no selection for this document is cleared to an empty list.
        /// </summary>
        private void UpdateSelectedTreeDocTypes(WorkflowDocument? doc)
        {
            if (doc == null)
                return;

            foreach (var group in TypeGroups)
            {
                var selection = doc.DocumentReviewTypeSelections.FirstOrDefault(p => IsSelectionForGroup(p, group.Group));
                group.SelectedTreeDocTypes = selection == null
                    ? []
                    : group.TreeDocTypes.Where(p => p.Id == selection.DocumentTypeId).Cast<object>().ToList();
            }
        }

        /// <summary>
        /// The document that the document viewer is currently using
        /// </summary>
        public override TreeDocumentViewModel? CurrentDocument
        {
            get => currentDocument;
            set
            {
                // Re-setting the same instance is a no-op: nothing is saved, reloaded or
                // refreshed.
                if (currentDocument == value)
                    return;

                LogDebug("Set currentDocument");

                // Clearing the document deactivates every item in the list.
                if (value == null)
                {
                    foreach (var p in Documents)
                    {
                        p.IsActive = false;
                    }
                }

                if (currentDocument != null)
                {
                    currentDocument.IsSelected = false;
                }

                // Receives both the old and the new document and must run before the field is
                // overwritten, or the old document would be lost.
                CheckSaveOcrResults(currentDocument, value);
                currentDocument = value;
                DocReviewSettings? profile = null;
                var doc = value?.Document;

                if (value != null)
                {
                    value.IsSelected = true;
                    // The DocReview profile is taken from the process's external activity settings
                    // id. When clearing, profile stays null and the pages and image viewer get
                    // null settings.
                    profile =
                        ProfilesCollection.GetProfile(ProfilesCollection.DocReviewSettingsProfiles, DocProcess.ConfigId,
                             DocProcess.ExternalActivitySettingsId) as
                            DocReviewSettings;
                }

                PagesViewModel.Settings = profile;
                ImageViewerViewModel.Settings = profile;
                FieldsViewModel.SelectedField = null;

                if (value != null)
                {
                    value.IsActive = true;
                    foreach (var p in Documents)
                    {
                        if (p != value)
                            p.IsActive = false;
                    }

                    // SelectedPageIndex is zero-based and DocumentIndexViewer is one-based: the
                    // third document gives 2 and 3.
                    SelectedPageIndex = Documents.IndexOf(value);

                    // OCR results are loaded before the document is handed to the fields, pages
                    // and image viewer models.
                    LoadOcrResults(doc);

                    FieldsViewModel.Document = doc;
                    PagesViewModel.Document = value;
                    ImageViewerViewModel.Document = doc;

                    currentDocument = value;

                    // The viewer always restarts at the document's first medium and page 0; a
                    // document with no media gets a null medium.
                    ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                    ImageViewerViewModel.PageIndex = 0;
                    DocumentIndexViewer = Documents.IndexOf(value) + 1;
                    UpdateSelectedTreeDocTypes(value.Document);
                }

                if (currentDocument != null && currentDocument.IsSearchMatchVisibility)
                {
                    // One-based position among the documents that match the search. With matches
                    // at list positions 1, 4 and 6 and position 4 current, the result is 2.
                    DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                }

                StateHasChanged?.Invoke(ViewRegions.Fields);
                StateHasChanged?.Invoke(ViewRegions.Documents);
                StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
                LogDebug("Document set");
            }
        }

        /// <summary>
        /// When the model review policy is on and it yields any messages, they are returned one per
        /// line. Otherwise the document's error is translated and formatted with its params, and
        /// the result is null when there is no error.
        /// </summary>
        public string? DocReviewErrDesc
        {
            get
            {
                if (Settings.UseModelReviewPolicy)
                {
                    var modelReviewMessages = Settings.GetReviewMessages(
                        CurrentDocument.Document,
                        GetTranslation);
                    if (modelReviewMessages.Count > 0)
                        return string.Join(Environment.NewLine, modelReviewMessages);
                }

                var errDesc = CurrentDocument.Document.DocReviewErrDesc;

                if (errDesc == null)
                    return null;
                if (errDesc.Params != null)
                    return string.Format(GetTranslation(errDesc.Message), errDesc.Params);
                return string.Format(GetTranslation(errDesc.Message));
            }
        }


        /// <summary>
        /// Empty unless the model review policy is on and a document is current. Decisions come
        /// from the type selections, or from the media's classifier results when no selection has
        /// one. Each becomes a line "label · confidence · min. threshold" with two-decimal
        /// percentages, and "—" stands for a missing label or threshold.
        /// </summary>
        public string ClassifierDecisionDescription
        {
            get
            {
                if (!Settings.UseModelReviewPolicy || CurrentDocument?.Document is null)
                    return "";

                var decisions = CurrentDocument.Document.DocumentReviewTypeSelections
                    .Select(selection => selection.ClassificationDecision)
                    .Where(decision => decision is not null)
                    .ToArray();

                if (decisions.Length == 0)
                {
                    decisions = CurrentDocument.Document.Media
                        .SelectMany(medium => medium.ClassifierResults ?? [])
                        .Select(result => result.Decision)
                        .Where(decision => decision is not null)
                        .ToArray();
                }

                return string.Join(Environment.NewLine, decisions.Select(decision =>
                    $"{decision!.SuggestedLabel ?? "—"} · {decision.Confidence:P2} · min. {decision.Threshold?.ToString("P2") ?? "—"}"));
            }
        }

        /// <summary>
        /// Same switch as CurrentDocument, but null throws and every item is deactivated first.
        /// Re-setting the same instance still refreshes the fields region. The search index is only
        /// updated while DocumentSearchVisibility is on.
        /// </summary>
        public override TreeDocumentViewModel? CurrentDocumentViewer
        {
            get => currentDocument;
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                if (currentDocument != value)
                {
                    foreach (var p in Documents)
                    {
                        p.IsActive = false;
                    }

                    if (currentDocument != null)
                    {
                        currentDocument.IsSelected = false;
                    }

                    CheckSaveOcrResults(currentDocument, value);
                    DocReviewSettings? profile = null;
                    var doc = value.Document;

                    if (value != null)
                    {
                        value.IsSelected = true;
                        value.IsActive = true;
                        profile =
                            ProfilesCollection.GetProfile(ProfilesCollection.DocReviewSettingsProfiles, DocProcess.ConfigId,
                                 DocProcess.ExternalActivitySettingsId) as
                                DocReviewSettings;
                        SelectedPageIndex = Documents.IndexOf(value);
                    }

                    PagesViewModel.Settings = profile;
                    ImageViewerViewModel.Settings = profile;
                    FieldsViewModel.SelectedField = null;

                    LoadOcrResults(doc);

                    FieldsViewModel.Document = doc;
                    PagesViewModel.Document = value;
                    ImageViewerViewModel.Document = doc;

                    ImageViewerViewModel.CurrentMedium = doc.Media.FirstOrDefault();
                    ImageViewerViewModel.PageIndex = 0;
                    DocumentIndexViewer = Documents.IndexOf(value) + 1;

                    currentDocument = value;

                    if (currentDocument != null)
                    {
                        if (DocumentSearchVisibility)
                        {
                            DocumentSearchIndexViewer = Documents.Where(p => p.IsSearchMatchVisibility).ToList().IndexOf(currentDocument) + 1;
                        }
                    }

                    UpdateSelectedTreeDocTypes(value.Document);
                    LogDebug($"CurrentDocumentViewer set");
                }
                StateHasChanged?.Invoke(ViewRegions.Fields);
            }
        }

        #region Dialogs

        /// <summary>
        /// Null until ShowBatchCloseOptionsDialog creates it, and reset to null after the chosen
        /// option is handled.
        /// </summary>
        public BatchCloseOptionsDialogViewModelD BatchCloseOptionsDialogVm { get; set; }

        public DocumentPropsDialogViewModelD DocumentPropsDialogVm { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Event invoked when the user presses the enter key
        /// </summary>
        internal override async Task<bool> MoveToNextDocument()
        {
            // An invalid current document returns true without moving. A valid one raises the
            // script event (an exception returns false), then searches forward and wraps around
            // for the first invalid document. For example, with 5 documents and index 2 current,
            // an invalid document 4 is selected; if only document 1 is invalid, the search wraps
            // to it.
            var validationResult = Settings.ValidateDoc(CurrentDocument.Document);

            if (validationResult)
            {
                // Need to notify all scripts that the document is validated (and call other scripts etc.)
                try
                {
                    ScriptEventHelper.ProcessDocumentValidated(CurrentDocument.Document, Settings.Name);
                }
                catch (Exception)
                {
                    return false;
                }


                try
                {

                    var currentDocIndex = -1;

                    if (CurrentDocument != null)
                    {
                        currentDocIndex = Documents.IndexOf(CurrentDocument);
                    }

                    var validated = true;

                    for (var i = currentDocIndex + 1; i < Documents.Count; i++)
                    {
                        if (!Settings.ValidateDoc(Documents[i].Document))
                        {
                            validated = false;
                            CurrentDocument = Documents[i];
                            break;
                        }
                    }

                    if (validated)
                    {
                        // The wrap-around loop includes the current index. If the current document
                        // itself is invalid, CurrentDocument would be a no-op for the same
                        // instance, so the page index is reset here instead.
                        for (var i = 0; i <= currentDocIndex; i++)
                        {
                            if (!Settings.ValidateDoc(Documents[i].Document))
                            {
                                validated = false;
                                if (CurrentDocument == Documents[i])
                                {
                                    ImageViewerViewModel.PageIndex = 0;
                                }

                                CurrentDocument = Documents[i];
                                break;
                            }
                        }
                    }

                    if (validated)
                    {
                        // Any document without media stops the batch from closing, with no
                        // message.
                        var testForEmpty = Documents.Any(p => p.Document.Media.Count == 0);

                        // The batch can be closed
                        if (!testForEmpty)
                        {
                            // NoDialog closes the batch at once unless AlwaysShowBatches is set.
                            // Otherwise the user confirms, and FocusYes decides whether the Yes
                            // button gets focus.
                            if (Settings.CloseBatchDialogLogic == CloseBatchDialogLogic.NoDialog &&
                                !Settings.AlwaysShowBatches)
                            {
                                // User has requested no prompting, so close the batch
                                await BatchClose();
                            }
                            else
                            {
                                ModalService.ShowPopupConfirm(GetTranslation("Message_CloseBatch_Title"),
                                    GetTranslation("Message_CloseBatch_Confirm"), async () =>
                                {

                                    // Close the batch
                                    await BatchClose();
                                }, Settings.CloseBatchDialogLogic == CloseBatchDialogLogic.FocusYes);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error moving to the next document");
                    // Errors are logged and reported, but the method still returns true.
                    SendError("Message_Error_MoveToDocument", new[] { "Move_Next" }, "");
                }

                LogDebug("End MoveToNextDocument");
            }

            return true;
        }


        /// <summary>
        /// Marks the active group's selection and the document as confirmed, and records feedback
        /// when training data is collected. The feedback source stays IndependentLabelReview if a
        /// reclassification set it; otherwise it is CorrectedClassification. It then moves to the
        /// next field and refreshes the whole view. It always returns true.
        /// </summary>
        public async Task<bool> EnterKeyPressed()
        {
            if (PagesViewModel != null && DocProcess != null)
            {
                // Mark all open document review field changes as confirmed, including changes made via right-click.
                var selection = GetActiveTypeSelection(ImageViewerViewModel.Document);
                if (selection != null)
                    selection.IsDocReviewConfirmed = true;
                ImageViewerViewModel.Document.IsDocReviewConfirmed = true;

                if (Settings.CollectReviewedTrainingData)
                {
                    DocReviewFeedback.Confirm(
                        ImageViewerViewModel.Document,
                        Settings,
                        selection,
                        selection?.FeedbackSource == ClassificationFeedbackSource.IndependentLabelReview
                            ? ClassificationFeedbackSource.IndependentLabelReview
                            : ClassificationFeedbackSource.CorrectedClassification);
                }

                await (FieldsViewModel?.MoveToNextField() ?? Task.CompletedTask);
                StateHasChanged(ViewRegions.All);
            }

            return true;
        }

        /// <summary>
        /// Dialog showing the close batch options.
        /// </summary>
        internal void ShowBatchCloseOptionsDialog()
        {
            LogDebug("Start ShowDialogs");
            try
            {
                if (DocProcess != null)
                {
                    // There must be at least one valid doc.
                    var testForInvalidDocs = Documents.All(p => p.Document.IsExternalProcessValid);

                    var testForEmpty = Documents.Any(p => p.Document.Media.Count == 0);
                    // Empty documents are reported, but the dialog is still shown.
                    if (testForEmpty)
                    {
                        SendError("Message_Error_EmptyDocuments");
                    }

                    // The dialog model is reused when it already exists; only CanClose is
                    // refreshed, and the stored note is kept.
                    if (BatchCloseOptionsDialogVm == null)
                        BatchCloseOptionsDialogVm = new BatchCloseOptionsDialogViewModelD(testForInvalidDocs, LastProcessNote);
                    else
                        BatchCloseOptionsDialogVm.CanClose = testForInvalidDocs;
                    BatchCloseOptionsDialogVm.IsVisible = true;
                }
            }
            catch (Exception e)
            {
                LogError(e, "Error showing BatchcloseOptionsDialog");
                SendError("Message_Error_Generic", new[] { e.Message });
            }

            LogDebug("End ShowDialogs");
        }

        /// <summary>
        /// Processes the option selected by the user from the close batch dialog.
        /// </summary>
        /// <returns></returns>
        internal async Task<bool> HandleBatchCloseOptions()
        {
            // Each option maps to suspend with or without changes, close, or reject, and all of
            // them pass the dialog's note. Any other option does nothing.
            switch (BatchCloseOptionsDialogVm.Option)
            {

                case BatchCloseOptions.SuspendWithChanges:
                    await this.BatchSuspend(true, BatchCloseOptionsDialogVm.Note);
                    break;
                case BatchCloseOptions.SuspendWithoutChanges:
                    await this.BatchSuspend(false, BatchCloseOptionsDialogVm.Note);
                    break;
                case BatchCloseOptions.Close:
                    await this.BatchClose(false, BatchCloseOptionsDialogVm.Note);
                    break;
                case BatchCloseOptions.Reject:
                    await this.BatchReject(BatchCloseOptionsDialogVm.Note);
                    break;
            }


            // Close the dialog
            BatchCloseOptionsDialogVm = null;

            return true;
        }


        /// <summary>
        /// Saves the batch state as the module's SaveBatchState does; completeBatch saves the batch's
        /// changes with it. The auto-save copy is removed either way.
        /// </summary>
        private Task<bool> SaveBatchState(string objectPath, ActivityStates state, string? note, bool completeBatch = true)
            => SaveBatchState(objectPath, state, note, completeBatch, true);

        /// <summary>
        /// Same as the path overload but takes the folder itself, uses its full path, and requires
        /// completeBatch to be given.
        /// </summary>
        private Task<bool> SaveBatchState(DirectoryInfo batchFolder, ActivityStates state, string? note, bool completeBatch)
            => SaveBatchState(batchFolder.FullName, state, note, completeBatch, true);

        /// <summary>
        /// Performs the processing to move the batch to the next stage i.e. Data Validation
        /// </summary>
        internal async Task<bool> BatchClose(bool ignoreScriptError = false, string? note = null)
        {

            try
            {

                // Does nothing without a process. Any exception is logged and reported, and the
                // method still returns true.
                if (DocProcess != null)
                {
                    LogInformation($"Start BatchClose {ignoreScriptError} {note}");

                    if (Documents.Any(p =>
                    {
                        // Only TreeDocumentViewModelD items are checked for missing media. One
                        // without media offers to suspend the batch and returns false.
                        var vm = p as TreeDocumentViewModelD;
                        return vm != null && !vm.Document.Media.Any();
                    }))
                    {
                        ModalService.ShowPopupConfirm(
                            Localize["Confirm_BatchCloseFailed_Title"],
                            Localize["Confirm_BatchCloseFailed_Empty"],
                            async () =>
                            {
                                await BatchSuspend(true);
                            }, true);
                        return false;
                    }

                    // An externally invalid document offers to suspend instead of closing; nothing
                    // is saved unless the user confirms.
                    if (Documents.Any(p => !p.Document.IsExternalProcessValid))
                    {
                        ModalService.ShowPopupConfirm(
                            Localize["Confirm_BatchCloseFailed_Title"],
                            Localize["Confirm_BatchCloseFailed_Invalid"],
                            async () =>
                            {
                                await BatchSuspend(true);
                            }, true);
                    }
                    else
                    {
                        // Need to notify any registered scripts of the batch being closed.
                        GenerateMissingAlternatives();
                        // Missing alternatives are generated before the close script event. The
                        // batch is saved only if the scripts report success.
                        var closeResult = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Completed);

                        if (closeResult)
                        {
                            // Review feedback is confirmed for all documents before the Completed
                            // state is saved.
                            DocReviewFeedback.ConfirmBatch(Documents.Select(item => item.Document), Settings);
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Completed, note, completeBatch: true);
                        }
                    }

                    LogDebug("End BatchClose");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error in BatchClose");
                SendError("Message_Error_BatchClosing");
            }


            return true;
        }

        /// <summary>
        /// Performs the processing to reject the batch
        /// </summary>
        internal async Task<bool> BatchReject(string? note)
        {
            try
            {
                if (DocProcess != null)
                {
                    LogInformation($"Start BatchReject {note}");

                    // Need to notify any registered scripts of the batch being closed.
                    var scriptResult = ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Rejected);

                    // A failed script event asks the user whether to continue. Only a confirmation
                    // saves the Rejected state; success saves it directly. Both paths pass
                    // completeBatch false.
                    if (!scriptResult)
                    {
                        ModalService.ShowPopupConfirm("Script error", scriptResult + "Continue rejecting batch?", async () =>
                        {
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false);
                        }, true);
                    }
                    else
                    {
                        await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Rejected, note, false);
                    }

                    LogDebug("End BatchReject");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchRejecting");
                SendError("Message_Error_BatchRejecting");
            }

            // Make sure any state is updated.
            StateHasChanged(ViewRegions.All);

            return true;
        }

        /// <summary>
        /// Performs the processing to delete the batch
        /// </summary>
        internal async Task<bool> BatchDelete(string? note, bool moveToErrorFolder, bool moveToProcessedFolder, bool ignoreScriptError = false)
        {
            try
            {
                if (DocProcess != null)
                {
                    // Need to notify any registered scripts of the batch being deleted.
                    if (ScriptEventHelper.ProcessBatchClosed(_docProcess, Settings.Name, ActivityStates.Delete) || ignoreScriptError)
                    {
                        // With moveToProcessedFolder and an existing object folder, the Delete
                        // state is saved with completeBatch false. Otherwise the default
                        // completeBatch true applies.
                        if (moveToProcessedFolder && Directory.Exists(CurrentExternalObjectPath))
                        {
                            var currentDir = new DirectoryInfo(CurrentExternalObjectPath);



                            // Just set the state of the batch...
                            await SaveBatchState(currentDir, ActivityStates.Delete, note, false);
                        }
                        else
                        {
                            // Just set the state of the batch...
                            await SaveBatchState(CurrentExternalObjectPath, ActivityStates.Delete, note);
                        }
                    }
                    StateHasChanged(ViewRegions.All);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error on BatchDeleting");
                SendError("Message_Error_BatchDeleting");
            }

            return true;
        }

        /// <summary>
        /// Save current document
        /// </summary>
        public async Task<bool> BatchSave()
        {
            try
            {
                // Saves the batch's changes and returns true, or logs and reports the error and
                // returns false.
                await BatchSaveAsync(true);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error in BatchSave");
                SendError("Message_Error_Generic", new[] { ex.Message });
                return false;
            }

            return true;
        }
        #endregion

    }
}

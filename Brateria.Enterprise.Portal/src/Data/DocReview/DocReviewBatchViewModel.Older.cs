/*
 * Drives the document-review view of a batch. The constructor builds the field panel, the script
 * helper and a toolbar of image, document and batch commands. After that, toolbar actions,
 * document loading, type resets, approve and reject run through the shared DocReviewProcess.
 * Fields live in a FieldsViewModelD that PrepareBatchFields rebuilds and LoadDocument fills, and
 * its events push barcodes, script helper and settings changes back here. Type resets run either
 * directly or after a message dialog, and both paths end in ResetDocumentTypesConfirmed. The
 * link-field popup keeps the stored zone, the selected field's ImageZone and the highlight's
 * CurrentZone in step.
 */
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.DocReview.Dialogs;
using Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Shared;
using Brateria.Enterprise.Portal.Data.Shared.Dialogs;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Reporting;
using static Brateria.Enterprise.Portal.Data.Helpers.ConversionHelpers;

namespace Brateria.Enterprise.Portal.Data.DocReview
{
    public class DocReviewBatchViewModel : BaseDocViewerViewModel
    {
        #region Constructors

        /// <summary>
        /// The parameterless constructor sets up no fields, script helper or commands; only the
        /// constructor below does that work.
        /// </summary>
        public DocReviewBatchViewModel() { }

        public DocReviewBatchViewModel(DocReviewProcess docProcess, System.Diagnostics.TraceSource trace, IStorageService storageService) : base(docProcess, trace, storageService)
        {
            // The script helper exists before the field model is built, and the field model can
            // replace it later through its ScriptHelperChanged event.
            ScriptHelper = new ScriptEventHelperD(this);
            // Besides building the field model from the loaded fields, this call loads the
            // transaction's default profile into Settings.
            PrepareBatchFields(FieldsAggregate.LoadedFields);

            // Possible weird use of this property...formerly ScanComplete and formerly Settings.AllowLoadMultipleBatches
            CanCreateNewBatch = docProcess.IsImport;

            // Confirm re-enters ActivitySelectedProfile with skipCheck set, and cancel clears the
            // dialog. ActivitySelectedProfile only opens a new dialog while this is null.
            ConfirmationDialog = null;

            // Initialize image commands
            ImageCommandGroups.Clear();
            // Both collections are emptied first, so any groups or commands already present are
            // discarded before the fixed set below is added.
            ImageCommands.Clear();

            // Groups are added under literal keys but looked up with
            // nameof(Localization.Localized.X), so each literal must stay identical to its nameof
            // name or the indexer lookups below fail.
            ImageCommandGroups.Add("ImageCmd_General", []);
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups["ImageCmd_General"], ImageCommandMethod.ChangeHighlight, "Image_Cmd_HighlightFields", ToolbarPrimaryImageIconId.SelectorFigma, 5, true));

            ImageCommandGroups.Add("ImageCmd_Images", []);
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.ZoomOut, "ZoomOut", ToolbarPrimaryImageIconId.ImageZoomOut, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.ZoomIn, "ZoomIn", ToolbarPrimaryImageIconId.ImagePlus, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.ZoomToFit, "Image_Cmd_ZoomToFit", ToolbarPrimaryImageIconId.Ruler2, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.ZoomToWidth, "Image_Cmd_ZoomToWidth", ToolbarPrimaryImageIconId.Ruler2V, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.ZoomToHeight, "Image_Cmd_ZoomToHeight", ToolbarPrimaryImageIconId.Ruler2H, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.OriginalSize, "Image_Cmd_RestoreSize", ToolbarPrimaryImageIconId.SelectorSquareMin, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Images)], ImageCommandMethod.Rotate90CW, "Image_Cmd_Rotate", ToolbarPrimaryImageIconId.Rotate90, 5, true));

            ImageCommandGroups.Add("ImageCmd_TwainImages", []);
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_TwainImages)], ImageCommandMethod.TwainScanAppend, "Image_Cmd_LoadImages", ToolbarPrimaryImageIconId.ScanTwainNew, 5, true));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_TwainImages)], ImageCommandMethod.TwainScanActivityResults, "Image_Cmd_ReloadActivity", ToolbarPrimaryImageIconId.ScanTwainEdit, 5, false));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_TwainImages)], ImageCommandMethod.ScannerOptions, "Image_Cmd_ScannerOptions", ToolbarPrimaryImageIconId.ScanTwainSettings, 5, true));

            // Initialize document commands

            ImageCommandGroups.Add("DocCmd_Doc", []);
            // The document and batch commands take one more argument: the negation of
            // ApproveCloseButtonsVisible. It is passed as a bool value read once here, so later
            // changes to that flag do not reach these commands.
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.DocCmd_Doc)], ImageCommandMethod.FlagDocument, "Image_Cmd_FlagDocument", ToolbarPrimaryImageIconId.FlagChecker, 10, true, !FieldsAggregate.ApproveCloseButtonsVisible));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.DocCmd_Doc)], ImageCommandMethod.DeleteDocument, "Image_Cmd_DeleteDocument", ToolbarPrimaryImageIconId.Delete, 10, true, !FieldsAggregate.ApproveCloseButtonsVisible));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.DocCmd_Doc)], ImageCommandMethod.SplitDocument, "Image_Cmd_SplitDocument", ToolbarPrimaryImageIconId.Scissors, 10, true, !FieldsAggregate.ApproveCloseButtonsVisible));

            // Initialize batch commands
            ImageCommandGroups.Add("ImageCmd_Batch", []);
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Batch)], ImageCommandMethod.ApproveBatch, "Image_Cmd_ApproveClose", ToolbarPrimaryImageIconId.Check, 15, true, !FieldsAggregate.ApproveCloseButtonsVisible));
            ImageCommands.AddRange(ImageCommand.CreateCommand(ImageCommandGroups[nameof(Localization.Localized.ImageCmd_Batch)], ImageCommandMethod.RejectBatch, "Image_Cmd_ResetClose", ToolbarPrimaryImageIconId.Reset, 15, true, !FieldsAggregate.ApproveCloseButtonsVisible));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Narrows the base property to FieldsViewModelD. The getter casts, so if the base holds
        /// another field model type, reading this property throws InvalidCastException.
        /// </summary>
        public new FieldsViewModelD FieldsViewModel
        {
            get
            {
                return (FieldsViewModelD)base.FieldsViewModel;
            }
            set
            {
                base.FieldsViewModel = (FieldsViewModelD) value;
            }
        }
        #endregion

        /// <summary>
        /// Looks the field up in the current tree document through the field model and casts the
        /// result. A null result passes through as null.
        /// </summary>
        public override IEditorFieldViewModel GetField(string verificationFieldName, Guid? sectionId, string groupName)
        {
            return (IEditorFieldViewModel)FieldsViewModel.GetField(CurrentTreeDocument, verificationFieldName, sectionId, groupName);
        }
        public override void PrepareBatchFields(List<IBatchField> fields)
        {
            // Each call creates a new field model bound to the selected document and attaches
            // fresh handlers. Handlers on any earlier instance are not carried over.
            FieldsViewModel = new FieldsViewModelD(fields, (TreeDocumentViewModelD)SelectedDocument, (DocReviewBatchViewModel)this);
            FieldsViewModel.BarcodesFoundEvent += (o, e) => { BarcodesFoundEvent?.Invoke(this, new BarcodesFoundEventArgs(e.Barcodes)); };
            FieldsViewModel.ScriptHelperChanged += (o, e) => { ScriptHelper = e; };
            // Settings is reassigned only when the field model reports a different profile, which
            // avoids a redundant set.
            FieldsViewModel.SettingsChanged += (o, e) => { if (Settings != e) Settings = e; };

            // The default profile is loaded last, after the field model and its event handlers are
            // in place.
            Settings = _activityService.GetDefaultProfile(DocProcess.TransactionId);
        }

        /// <summary>
        /// The Document_Loaded script runs before the fields are built, so values it writes into
        /// the document are picked up by BuildFieldsFromWorkflowDocument. The helper rethrows
        /// script errors, so no fields are built when the script fails. ProfileSettings must be
        /// DocReviewSettings for the script name lookup.
        /// </summary>
        public override async Task LoadDocument(WorkflowDocument doc)
        {
            if (ScriptHelper != null)
            {
                ScriptHelper.ProcessDocumentLoaded(doc, ((DocReviewSettings)ProfileSettings).Jscript_FileName);
            }
            await FieldsViewModel.BuildFieldsFromWorkflowDocument(doc, (DocReviewBatchViewModel)this, _activityService);
        }
        #region Overrides
        /// <summary>
        /// Makes every tree node a TreeDocumentViewModelD, which the casts of SelectedDocument
        /// elsewhere in this class depend on.
        /// </summary>
        protected override TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent)
        {
            return new TreeDocumentViewModelD(doc, parent, DocProcess, Settings);
        }
        internal override void ResetDocumentTypes()
        {
            // The dialog opens only when more than one document exists and no message dialog is
            // open. Bulk mode also needs ModifiedDocumentTypes to hold as many entries as there
            // are import documents. Example: bulk mode, three import documents, two entries gives
            // a direct reset without asking.
            if ((!DocProcess.BulkMode || DocProcess.ModifiedDocumentTypes.Count == DocProcess.CurrentImportDocuments.Count) && Documents.Count > 1 && MessageDialogVm == null)
            {
                string txt = GetTranslation(nameof(Localization.Localized.Message_Info_ResetDocumentTypes));
                // The note about original types is added only if some document has an OriginalType
                // and the tree shows exactly as many documents as the process has import
                // documents.
                if (Documents.Any(p => p.Document.OriginalType != null) && Documents.Count == ((DocReviewProcess)DocProcess).CurrentImportDocuments.Count)
                    txt += "\r\n" + GetTranslation(nameof(Localization.Localized.Message_Info_ResetOriginalDocumentTypes));

                // Yes passes the two checkbox values in order: check-all becomes setAll and
                // revert-original becomes resetOriginalTypes. Closing the dialog only clears
                // MessageDialogVm.
                MessageDialogVm = new MessageDialogViewModel(null, GetTranslation(nameof(Localization.Localized.Message_Info_Title)), txt, MessageDialogType.Info, MessageDialogButtons.Checkbox | MessageDialogButtons.Yes | MessageDialogButtons.No, [GetTranslation(nameof(Localization.Localized.MessageDialog_CheckboxCheckAll)), GetTranslation(nameof(Localization.Localized.MessageDialog_CheckboxRevertOriginal))],
                    [new(CommonButtons.Yes, (o) => ResetDocumentTypesConfirmed(o.CheckboxValues![0], o.CheckboxValues![1]))],
                    (o) => MessageDialogVm = null);
            }
            else
            {
                // When no dialog is shown, only the selected document is reset.
                ResetDocumentTypesConfirmed(false, false);
            }
        }
        #endregion
        /// <summary>
        /// Builds a comma list from the selected document's types, then resets the types of every
        /// document or of the selected one, and records which document indices differ in
        /// ModifiedDocumentTypes. Any exception is logged and reported instead of propagating.
        /// </summary>
        protected void ResetDocumentTypesConfirmed(bool setAll, bool resetOriginalTypes)
        {
            try
            {
                // combine all selected types into one string separated by comma
                var txt = "";
                // The list comes from the IDs of the current types, else from OriginalType, else
                // from "0". For example, IDs 4 and 7 give "4,7," and the trim below leaves "4,7".
                if (SelectedDocument.Document.CurrentDocumentTypes != null)
                    foreach (var type in SelectedDocument.Document.CurrentDocumentTypes)
                        txt += type.ID + ",";
                else if (SelectedDocument?.Document.OriginalType != null)
                    txt = SelectedDocument.Document.OriginalType + ",";
                else
                    txt = "0,";
                // Removes the trailing comma that each branch above leaves.
                txt = txt[..^1];

                // The all-documents path needs both the checkbox and more than one document; with
                // a single document the per-document branch runs.
                if (setAll && Documents.Count > 1)
                {
                    if (resetOriginalTypes)
                    {
                        foreach (DocReviewDocument doc in Documents)
                        {
                            // When reverting, each document takes back its OriginalTypes and that
                            // field is then cleared.
                            doc.Document.CurrentDocumentTypes = doc.Document.OriginalTypes;
                            doc.Document.OriginalTypes = null;
                        }
                    }
                    else
                    {
                        // Otherwise every document is given the selected document's current type
                        // list.
                        foreach (DocReviewDocument doc in Documents)
                            doc.Document.CurrentDocumentTypes = SelectedDocument.Document.CurrentDocumentTypes;
                    }

                    ((DocReviewProcess)DocProcess).ModifiedDocumentTypes.Clear();
                    ((DocReviewProcess)DocProcess).ModifiedDocumentTypes[0] = txt;
                    // After the clear, key 0 holds txt and key i + 1 stands for Documents[i].
                    // Documents with the same OriginalType as the selected one get no entry.
                    // Example: with three documents where only the second differs, the keys are 0
                    // and 2.
                    for (var i = 0; i < Documents.Count; i++)
                    {
                        if (((DocReviewDocument)Documents[i]).Document.OriginalType == SelectedDocument.Document.OriginalType) continue;
                        ((DocReviewProcess)DocProcess).ModifiedDocumentTypes[i + 1] = txt;
                    }
                }
                else
                {
                    // The matching import document is found by the selected document's index in
                    // Documents, so Documents and CurrentImportDocuments must share the same
                    // order.
                    SelectedDocument.Document.CurrentDocumentTypes = DocProcess.CurrentImportDocuments[Documents.IndexOf(SelectedDocument)].CurrentDocumentTypes;
                    // The document is marked modified only when its OriginalType differs from the
                    // import document's. Otherwise any earlier entry for it is removed.
                    if (DocProcess.CurrentImportDocuments[Documents.IndexOf(SelectedDocument)].OriginalType != SelectedDocument.Document.OriginalType)
                        ((DocReviewProcess)DocProcess).ModifiedDocumentTypes[Documents.IndexOf(SelectedDocument) + 1] = txt;
                    else if (((DocReviewProcess)DocProcess).ModifiedDocumentTypes.ContainsKey(Documents.IndexOf(SelectedDocument) + 1))
                        ((DocReviewProcess)DocProcess).ModifiedDocumentTypes.Remove(Documents.IndexOf(SelectedDocument) + 1);
                }

                LogDebug(nameof(ResetDocumentTypesConfirmed) + " '{@ModifiedDocumentTypes}'", ((DocReviewProcess)DocProcess).ModifiedDocumentTypes);

                // Fields are refreshed against the new types before the change is queued for
                // saving.
                FieldsViewModel.RefreshAllFields();

                QueueChangeSave();

                // The dialog is cleared before the Dialogs region is signalled, so the redraw no
                // longer shows it.
                MessageDialogVm = null;
                StateHasChanged?.Invoke(ViewRegions.Dialogs);
                LogDebug(nameof(ResetDocumentTypesConfirmed) + " end");
            }
            catch (Exception ex)
            {
                LogError(ex, GetTranslation(nameof(Localization.Localized.Message_Error_ResetDocumentTypes)));
                // The send task is discarded, so the method returns without waiting for the error
                // to be shown.
                _ = SendError(nameof(Localization.Localized.Message_Error_ResetDocumentTypes));
            }
        }

        /// <summary>
        /// A null list is stored as empty, so readers of ImageZoneResults always get a list.
        /// </summary>
        public override void SetValidationResults(List<ImageZoneResults> resultsList)
        {
            ((DocReviewProcess)DocProcess).ImageZoneResults = resultsList ?? [];
        }



        /// <summary>
        /// First the save of verified extraction results is started, without awaiting it. If the
        /// process breaks a minimum-assignment rule, the message is sent as an error and nothing is
        /// rejected. Without reasonCheck, the method logs the share of pages rejected and hands
        /// over to the base reject. With reasonCheck, imports commit a Reject command and other
        /// batches set the entry state to Rejected.
        /// </summary>
        public override async Task RejectBatch(bool reasonCheck = false)
        {
            _ = ValidationService.SaveVerifiedExtractionResults(DocProcess, (Settings)ProfileSettings, SettingsAggregate.FieldSettings);
            var errorMessage = DocProcess.ProcessViolatesMinAssignments(out _);
            if (errorMessage != null)
            {
                _ = SendError(errorMessage);
            }
            else
            {
                if (!reasonCheck)
                {
                    // A null TotalPages skips only the percentage log; the reject still goes
                    // ahead.
                    if (DocProcess.TotalPages == null)
                    {
                        Log.Warning("TotalPages is null, proceeding with reject.");
                    }
                    else
                    {
                        // Calculate the percentage using a safe cast
                        var rejectedDocumentTotalPages = DocProcess.ImportDocuments.Sum(p => p.Media[0].ValidationPages.Count);
                        // The first media's validation pages of all import documents are summed
                        // and divided by the batch total. For example, 30 of 120 pages gives 25,
                        // which is logged truncated to an int.
                        var rejectPercentage = (double)rejectedDocumentTotalPages / ((double)DocProcess.TotalPages) * 100;
                        Log.Information($"User rejected {(int)rejectPercentage} percent of {DocProcess.TotalPages} pages in a batch.");
                    }
                    await base.RejectBatch();
                }
                else
                {
                    if (DocProcess.IsImport)
                        await Commit(ActivityCommands.Reject);
                    else
                    {
                        await SetEntryState(ActivityStates.Rejected);
                    }
                }
            }
        }

        public override async Task ApproveBatch(bool viewExceptions = false)
        {
            // ConfirmExport runs with the DocReview activity settings before the base approve is
            // awaited.
            ValidationService.ConfirmExport(DocProcess, GetActivitySettings<DocReviewSettings>(ActivityTypes.DocReview));
            await base.ApproveBatch();
        }

        #region Public Methods

        /// <summary>
        /// On the first pass (skipCheck false), refresh-media and previous-profile are handled here
        /// and every other command goes to ProcessLocal. On the second pass, an Approve can be held
        /// back by a confirmation dialog; otherwise the command goes to the toolbar.
        /// </summary>
        public override async Task ActivitySelectedProfile(ActivityCommands command, string profileName, bool skipCheck = false)
        {
            // Every request is written to the process log before any branching.
            ProcessLog.Send(BaseTransactionId, ProcessSteps.Activity_DocReview_Action_Request, profileName, docID, GetTranslation(command.ToString()));

            if (!skipCheck)
            {
                if (command == ActivityCommands.RefreshMedia)
                    await RefreshMedia();
                else if (command == ActivityCommands.PreviousProfile)
                    await NotifyToolbarCommand((int)command);
                else
                    ProcessLocal(command);
            }
            else
            {
                // The dialog appears only when the profile asks for confirmation, some validation
                // result has AuthorizationState 2 and no dialog is open. When confirm re-enters
                // with skipCheck true, the dialog is still set, so this check fails and the
                // approve goes through to the toolbar.
                if (command == ActivityCommands.Approve && Settings.ConfirmBeforeApproving == true && DocProcess.ValidationResults.Any(p => p.AuthorizationState == 2) && ConfirmationDialog == null)
                    ConfirmationDialog = new ConfirmationDialogViewModelD(GetTranslation(nameof(Localization.Localized.ConfirmDialog_Approve_Title)), GetTranslation(nameof(Localization.Localized.ConfirmDialog_Approve_Text)),
                                                                  new Action(() => ActivitySelectedProfile(ActivityCommands.Approve, null, true)),
                                                                  new Action(() => ConfirmationDialog = null));
                else
                    await NotifyToolbarCommand((int)command);
            }
        }

        /// <summary>
        /// Returns at once if nothing is selected. Otherwise the type lookup, SetDocumentType,
        /// reload and field refresh run on a thread-pool task that is not awaited, so exceptions
        /// raised there never reach the caller.
        /// </summary>
        public async Task DocumentTypeSelected(DocReviewDocTypeR docType)
        {
            if (SelectedDocument == null) return;

            _ = Task.Run(async () =>
                {
                    // The new type is applied before LoadDocument, so the load script and the
                    // field build both see it.
                    DocProcess.SetDocumentType(await _documentTypeService.GetDocumentType(AppTransactionId, docType), SelectedDocument.Document);
                    await LoadDocument(SelectedDocument.Document);

                    FieldsViewModel.RefreshAllFields();
                });
        }

        #endregion

        #region Image Viewer Commands

        #region Link Field Popup

        /// <summary>
        /// Whether the link-zone popup is currently active.
        /// </summary>
        bool _isLinkedImageZone;
        /// <summary>
        /// Working copy of the selected field's zone while linking; it is null when not linking.
        /// </summary>
        AbstractVerificationData? _linkedImageZone;

        /// <summary>
        /// Setting the current value returns early without a redraw. Turning linking on clones the
        /// field's zone and lets the reset ensure that a rectangle exists. It then points the
        /// highlight at the field's zone and takes a fresh clone. Turning linking off clears the
        /// zone from the field.
        /// </summary>
        public bool IsLinkedImageZone
        {
            get
            {
                return _isLinkedImageZone;
            }
            set
            {
                if (_isLinkedImageZone == value) return;
                _isLinkedImageZone = value;

                // The clone is taken before the reset, so an existing rectangle zone is kept
                // instead of being replaced by the default one.
                if (_isLinkedImageZone == true)
                    _linkedImageZone = ((AbstractVerificationData)(((VerifierField)FieldsViewModel.SelectedField).ImageZone))?.Clone();

                ResetLinkedImageZonePopup();

                if (_isLinkedImageZone == true)
                {
                    ((TreeDocumentViewModelD)SelectedDocument).fieldPop.HighlightField = true;
                    // After the reset, the field's ImageZone is the rectangle set there, so the
                    // highlight and the second clone are both based on it.
                    imgHighlight.CurrentZone = (AbstractVerificationData)(((VerifierField)FieldsViewModel.SelectedField).ImageZone);
                    _linkedImageZone = imgHighlight.CurrentZone.Clone();
                    ((TreeDocumentViewModelD)SelectedDocument).fieldPop.CloseField = true;
                }
                StateHasChanged?.Invoke(ViewRegions.FieldProps);
            }
        }

        /// <summary>
        /// The setter writes the new zone to the highlight, to the popup's selected field and to
        /// the panel's selected field. It then re-runs the reset and the field's format test,
        /// because the zone has moved.
        /// </summary>
        public AbstractVerificationData LinkedImageZone
        {
            get
            {
                return _linkedImageZone;
            }
            set
            {
                imgHighlight.CurrentZone = null;

                _linkedImageZone = value;
                imgHighlight.CurrentZone = _linkedImageZone;

                // If no zones in list ImageZone = null
                ((VerifierField)((TreeDocumentViewModelD)SelectedDocument).fieldPop.SelectedField).ImageZone = _linkedImageZone;
                ((VerifierField)FieldsViewModel.SelectedField).ImageZone = _linkedImageZone;

                RaiseSelectedZoneChanged();

                // While linking is on, a null or point zone set here is replaced in the reset by a
                // default rectangle at 0,0 with size 1,1.
                ResetLinkedImageZonePopup();

                // We moved the zone, need to retest for errors
                FieldsViewModel.SelectedField.FormatTest_Completed(null, null);

                StateHasChanged?.Invoke(ViewRegions.FieldProps);
            }
        }

        /// <summary>
        /// Brings the popup highlight, the selected field's ImageZone and the image highlight in
        /// line with IsLinkedImageZone. It ends by redrawing the highlighting and refreshing the
        /// image interface.
        /// </summary>
        private void ResetLinkedImageZonePopup()
        {
            if (_isLinkedImageZone)
            {
                ((TreeDocumentViewModelD)SelectedDocument).fieldPop.HighlightField = true;

                // A missing or point zone becomes a rectangle at 0,0 with size 1,1, owned by the
                // selected field.
                if (_linkedImageZone == null || _linkedImageZone is VerificationPoint)
                    _linkedImageZone = new VerificationRect(0, 0, 1, 1, (VerifierField)FieldsViewModel.SelectedField);

                ((VerifierField)FieldsViewModel.SelectedField).ImageZone = _linkedImageZone;
                imgHighlight.CurrentZone = _linkedImageZone;
            }
            else
            {
                ((TreeDocumentViewModelD)SelectedDocument).fieldPop.HighlightField = false;

                // When not linking, imgHighlight.CurrentZone is left as it is; only the stored
                // zone and the field's ImageZone are cleared.
                _linkedImageZone = null;
                ((VerifierField)FieldsViewModel.SelectedField).ImageZone = null;
            }


            RefreshImageViewerHighlighting();

            // The refresh is skipped when no image interface is attached.
            if (ImageInterface1 != null)
                ImageInterface1.Refresh();
        }
        #endregion

        #endregion
    }
}

/*
 * Runs the bulk actions of a zone-selection batch on its documents: excluding, tagging, noting,
 * reordering and confirming zone selection. The class holds no state except the shared batch view
 * model, and every check, collection and dialog it touches lives there. Most entry points follow
 * the same order. They return early in overview cut mode or without the needed claim, then require
 * some document marked for bulk. Next they open a popup or dialog whose callback (doRemove,
 * doMapTags, the note or confirm lambdas) does the real work later. Tag edits go into the view
 * model's pending change and removal lists rather than into the dossier tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Bulk
{
    /// <summary>
    /// Is bound to one batch view model for its whole life, because the only field is set once in
    /// the constructor.
    /// </summary>
    internal sealed class BulkDocumentOperations
    {
        private readonly ZoneSelectionBatchViewModel _vm;

        internal BulkDocumentOperations(ZoneSelectionBatchViewModel vm) => _vm = vm;

        /// <summary>
        /// With useSelection false the missing-selection error is skipped, but the removal callback
        /// still acts on the documents marked for bulk.
        /// </summary>
        internal void ConfirmBulkDelete(bool useSelection)
        {
            if (_vm.IsOverviewCutMode || !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing)) return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
            if (!useSelection) hasBulk = false;

            if (useSelection && !hasBulk)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }

            // For the dossier-manager origin, a selected document that is a dossier parent blocks
            // the whole removal.
            if (_vm.IsOriginDossierManager &&
                _vm.Documents.Any(document => document.IsSelectedForBulkOperation && document.Document.DossierDocumentIsParent))
            {
                _vm.SendError("Message_Error_RemoveParentDocument");
                return;
            }

            // At least one document must remain that is neither selected nor already excluded. For
            // example, with three documents where one is excluded and the other two are selected,
            // this finds none and the delete is refused, so the batch keeps an active document.
            var hasProcessed = _vm.Documents.Any(p =>
                !p.IsSelectedForBulkOperation && p.Document.DocumentState.State != DocumentState.DocumentStates.Excluded);

            if (!hasProcessed)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_DeleteLastDoc"));
                return;
            }

            // The dossier-manager path uses the removal dialog, which supplies refusal grounds, a
            // comment and the detach-children choice to doRemove. The other path is a plain
            // confirm popup that removes without grounds and without detaching children.
            if (_vm.IsOriginDossierManager)
            {
                _vm.TryShowDocumentRemovalDialog(_vm.GetTranslation("Message_RemoveDocuments_Title"),
                    string.Empty, false, (refusalGrounds, comment, detachChildren) =>
                    {
                        doRemove(detachChildren, refusalGrounds, comment);
                    });
                return;
            }

            _vm.ModalService.ShowPopupConfirm(_vm.GetTranslation("Message_RemoveDocuments_Title"),
                _vm.GetTranslation("Message_RemoveDocuments_Confirm"), () =>
                {
                    doRemove(false);
                });
        }

        /// <summary>
        /// Needs both the batch-editing and document-editing claims, unlike the removal and move
        /// actions, which need only batch editing.
        /// </summary>
        internal void ConfirmBulkTags()
        {
            if (_vm.IsOverviewCutMode ||
                !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing) ||
                !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsDocEditing)) return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
            if (!hasBulk)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }

            try
            {
                // Builds the custom tag list from dossier tags first, then pending additions,
                // deduplicated case-insensitively and skipping pending removals. For example,
                // dossier {"A","b"}, pending {"B","C"} and removals {"c"} give {"A","b"}.
                var customTags = new List<string>();

                foreach (var tag in _vm.DossierCustomTags)
                    if (!customTags.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
                        !_vm.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        customTags.Add(tag);
                foreach (var tag in _vm.TempCustomTagChanges)
                    if (!customTags.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
                        !_vm.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        customTags.Add(tag);

                var predefinedTags = new List<string>();
                // Predefined tags are the keys of the tag dictionary. If the first load yields a
                // null or empty list, the dictionary is unloaded and loaded once more.
                if (_vm.Settings.DocumentTagValueDictionary != null)
                {
                    try
                    {
                        _vm.Settings.DocumentTagValueDictionary.LoadDataList();

                        if (_vm.Settings.DocumentTagValueDictionary.DictionaryDataList == null ||
                            !_vm.Settings.DocumentTagValueDictionary.DictionaryDataList.Any())
                        {
                            _vm.Settings.DocumentTagValueDictionary.UnloadDatabase();
                            _vm.Settings.DocumentTagValueDictionary.LoadDataList();
                        }

                        if (_vm.Settings.DocumentTagValueDictionary.DictionaryDataList != null)
                            foreach (var item in _vm.Settings.DocumentTagValueDictionary.DictionaryDataList)
                                predefinedTags.Add(item.Key);
                    }
                    catch (System.Exception ex)
                    {
                        _vm.LogError(ex, "Failed to load document tag dictionary");
                    }
                }

                if (!predefinedTags.Any())
                    _vm.LogError(null, "No predefined tags found");

                // The dialog receives doMapTags as its confirm action and RemoveCustomTag as its
                // per-tag removal callback. The second list starts empty.
                _vm.DocumentTagDialogVm = new DocumentTagDialogViewModel(predefinedTags, new List<string>(), customTags,
                    _vm.Localize, doMapTags, (tagToRemove) =>
                    {
                        RemoveCustomTag(tagToRemove);
                    });
            }
            catch (System.Exception ex)
            {
                _vm.LogError(ex, "ConfirmBulkNotes error");
                _vm.SendError("Message_Error_ShowDocumentNote");
            }

            // Redraws the dialog region even after a caught error, so the view reflects whichever
            // outcome occurred.
            _vm.StateHasChanged(ViewRegions.Dialogs);
        }



        /// <summary>
        /// Blank or whitespace tags are ignored. Any other tag is removed only after the user
        /// confirms the popup.
        /// </summary>
        internal void RemoveCustomTag(string tagToRemove)
        {
            if (_vm.IsOverviewCutMode || !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing)) return;
            if (string.IsNullOrWhiteSpace(tagToRemove)) return;

            try
            {
                _vm.ModalService.ShowPopupConfirm(_vm.GetTranslation("Message_RemoveTag_Title"),
                    _vm.GetTranslation("Message_RemoveTag_Confirm"), () =>
                    {
                        PerformTagRemoval(tagToRemove);
                    });
            }
            catch (System.Exception exception)
            {
                _vm.LogError(exception, "RemoveCustomTag error");
                _vm.SendError("Message_Error_RemoveTag");
            }
        }

        /// <summary>
        /// The tag stays in DossierCustomTags; listing it in TempCustomTagRemovals is what keeps it
        /// out of the custom list the next time ConfirmBulkTags builds it.
        /// </summary>
        private void PerformTagRemoval(string tagToRemove)
        {
            try
            {
                _vm.LogInformation("RemoveCustomTag '{@tag}'", tagToRemove);

                // The case-insensitive check keeps each removal listed once, even when the same
                // tag is removed in a different casing.
                if (!_vm.TempCustomTagRemovals.Contains(tagToRemove, StringComparer.OrdinalIgnoreCase))
                    _vm.TempCustomTagRemovals.Add(tagToRemove);

                // Only the first pending addition that matches case-insensitively is dropped;
                // ConfirmBulkTags and doMapTags add a tag there only when no such match exists.
                var changeToRemove = _vm.TempCustomTagChanges.FirstOrDefault(t =>
                    string.Equals(t, tagToRemove, StringComparison.OrdinalIgnoreCase));
                if (changeToRemove != null)
                    _vm.TempCustomTagChanges.Remove(changeToRemove);

                _vm.StateHasChanged(ViewRegions.Documents);
                _vm.StateHasChanged(ViewRegions.Dialogs);
            }
            catch (System.Exception exception)
            {
                _vm.LogError(exception, "PerformTagRemoval error");
                _vm.SendError("Message_Error_RemoveTag");
            }
        }

        /// <summary>
        /// Checks only overview cut mode, not claims, before opening the note dialog.
        /// </summary>
        internal void ConfirmBulkNotes()
        {
            if (_vm.IsOverviewCutMode) return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
            if (!hasBulk)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }

            try
            {
                //NOTE: entering multiple notes
                var notes = "";

                // The dialog starts with an empty note. On confirm, its note overwrites the note
                // of every selected document; the old and new values are logged first. hasBulk is
                // captured as true here, so only selected documents change.
                _vm.DocumentNoteDialogVm = new DocumentNoteDialogViewModel(notes, () =>
                {
                    foreach (var document in _vm.Documents)
                        if (!hasBulk || document.IsSelectedForBulkOperation)
                        {
                            _vm.LogInformation("ConfirmBulkNotes '{@oldnote}' to '{@newnote}'", document.Note,
                                _vm.DocumentNoteDialogVm.Note);
                            document.Note = _vm.DocumentNoteDialogVm.Note;
                        }

                    _vm.DocumentNoteDialogVm = null;
                    _vm.StateHasChanged(ViewRegions.Dialogs);
                });

                _vm.LogDebug("End ConfirmBulkNotes");
            }
            catch (System.Exception ex)
            {
                _vm.LogError(ex, "ConfirmBulkNotes error");
                _vm.SendError("Message_Error_ShowDocumentNote");
            }

            _vm.StateHasChanged(ViewRegions.Dialogs);
        }

        /// <summary>
        /// Disabled while a document search is active, since the reorder works on positions in the
        /// full Documents collection.
        /// </summary>
        internal void ConfirmBulkMoveToTop()
        {
            if (_vm.IsOverviewCutMode || _vm.IsDocumentSearchActive || !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing)) return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
            if (!hasBulk)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }

            // bulk is the next target index, so selected documents land at 0, 1, 2 in their
            // current relative order. For example, [A,B,C,D] with B and D selected becomes
            // [B,A,C,D] and then [B,D,A,C].
            var bulk = 0;
            // The selection is copied to a list first because Documents is reordered inside the
            // loop.
            var documentsBulk = _vm.Documents.Where(p => p.IsSelectedForBulkOperation).ToList();
            foreach (var documentBulk in documentsBulk)
            {
                _vm.UpdateParentDocIds(documentBulk); // parentdocids will not be overwritten by processing engine, because stored in document parent

                // Reads Media[0], so each moved document must have at least one media entry.
                _vm.LogInformation("Moving document '" + documentBulk.Document.Media[0].FileName + "' to top");
                var newindex = _vm.Documents.IndexOf(documentBulk);
                // A document already at index 0 is not moved, but bulk still advances past it.
                if (newindex > 0)
                    _vm.Documents.Move(newindex, bulk);
                // Detaches the document from any parent, between two UpdateParentDocIds calls made
                // on either side of the change.
                documentBulk.Document.ParentDocumentId = null;
                _vm.UpdateParentDocIds(documentBulk); // parentdocids will not be overwritten by processing engine, because stored in document parent

                bulk++;
            }

            _vm.SynchAttachmentsCollection(); // synchronise documents with attachments collection
            _vm.StateHasChanged(ViewRegions.All);
        }

        internal void ConfirmBulkMoveToBottom()
        {
            if (_vm.IsOverviewCutMode || _vm.IsDocumentSearchActive || !_vm.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing)) return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);
            if (!hasBulk)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }

            // Each selected document is removed and appended in turn, so they end at the bottom in
            // their original relative order. For example, [A,B,C,D] with A and C selected becomes
            // [B,C,D,A] and then [B,D,A,C].
            var documentsBulk = _vm.Documents.Where(p => p.IsSelectedForBulkOperation).ToList();
            foreach (var documentBulk in documentsBulk)
            {
                _vm.UpdateParentDocIds(documentBulk); // parentdocids will not be overwritten by processing engine, because stored in document parent

                _vm.LogInformation("Moving document '" + documentBulk.Document.Media[0].FileName + "' to bottom");
                _vm.Documents.Remove(documentBulk);
                _vm.Documents.Add(documentBulk);
                documentBulk.Document.ParentDocumentId = null;
                _vm.UpdateParentDocIds(documentBulk); // parentdocids will not be overwritten by processing engine, because stored in document parent
            }

            _vm.SynchAttachmentsCollection(); // synchronise documents with attachments collection
            _vm.StateHasChanged(ViewRegions.All);
        }

        /// <summary>
        /// Lacking the document-editing claim gives an explicit error, whereas cut mode returns
        /// silently.
        /// </summary>
        internal void ConfirmDoc(bool useSelection, bool onlyCurrent = false)
        {
            if (!_vm.HasGeneralClaim(ClaimTypesGeneral.ZsDocEditing))
            {
                _vm.SendError("Message_Error_NoPermission");
                return;
            }

            if (_vm.IsOverviewCutMode)
                return;

            var hasBulk = _vm.Documents.Any(d => d.IsSelectedForBulkOperation);

            // onlyCurrent bypasses the missing-selection error, since it never uses the selection.
            if (useSelection && !hasBulk && !onlyCurrent)
            {
                _vm.SendError(_vm.GetTranslation("Message_Error_NoDocumentsBulkSelected"));
                return;
            }


            // After these two steps hasBulk is true only for a selection-based run without
            // onlyCurrent. Otherwise the callback treats every document, or only the current one,
            // as the target.
            if (!useSelection)
                hasBulk = false;

            if (onlyCurrent)
                hasBulk = false;

            var texts = "";

            // The popup text names the scope that the callback will actually use: all pages of the
            // current document, the selection, or all documents.
            if (onlyCurrent)
                texts = _vm.GetTranslation("Message_ConfirmAllPages");
            else if (hasBulk)
                texts = _vm.GetTranslation("Message_Bulk_Selection");
            else
                texts = _vm.GetTranslation("Message_Bulk_AllDocuments");

            _vm.ModalService.ShowPopupConfirm(_vm.GetTranslation("Message_Confirm_Document_Title"), texts, async () =>
            {
                // With onlyCurrent the viewer is left unchanged, and the break after the first
                // pass checks only the current document. Otherwise each target becomes
                // CurrentDocumentViewer before being read through CurrentDocument.
                foreach (var document in _vm.Documents)
                {
                    if (!onlyCurrent)
                    {
                        if (hasBulk)
                        {
                            if (!document.IsSelectedForBulkOperation)
                                continue;

                            _vm.CurrentDocumentViewer = document;
                        }
                        else
                            _vm.CurrentDocumentViewer = document;
                    }

                    _vm.LogDebug("Start Confirmdoc checkOverlappingzones");
                    var alternativesDocument = new List<IAlternative>();
                    // Validation fields are copied once per document and reused for every page.
                    var valFields = _vm.Settings.DocumentValFields.ToList();
                    var hasInvalidZones = false;
                    // The page count comes from the image viewer, and the result is written to
                    // ValidationPages of the first media at the same index.
                    for (var i = 0; i < _vm.ImageViewerViewModel.PageCount; i++)
                    {
                        hasInvalidZones = false;
                        alternativesDocument.Clear();
                        foreach (var valField in valFields)
                        {
                            var extractionResult =
                                _vm.CurrentDocument.Document.ExtractionResults.Results.FirstOrDefault(p =>
                                    p.ExtractionField.Name.Equals(valField.Name, StringComparison.OrdinalIgnoreCase));
                            // The restriction level decides which alternatives on page i take
                            // part. High keeps those at or above the field's upper
                            // confidence, Medium those at or above the lower confidence, and
                            // Low keeps all. Alternatives without a Line are never
                            // checked.
                            if (extractionResult != null)
                                foreach (var alternativePage in extractionResult.Alternatives.Where(p =>
                                             p.Line != null && p.Line.PageIndex == i))
                                    switch (_vm.Settings.ZoneOverlapRestrictionLevel)
                                    {
                                        case ZoneOverlapRestrictionLevels.High:
                                        {
                                            if (alternativePage.Confidence >= valField.ValidConfidenceUpper)
                                                alternativesDocument.Add(alternativePage);
                                            break;
                                        }
                                        case ZoneOverlapRestrictionLevels.Medium:
                                        {
                                            if (alternativePage.Confidence >= valField.ValidConfidenceLower)
                                                alternativesDocument.Add(alternativePage);
                                            break;
                                        }
                                        case ZoneOverlapRestrictionLevels.Low:
                                        {
                                            alternativesDocument.Add(alternativePage);
                                            break;
                                        }
                                    }
                        }

                        if (alternativesDocument.Any())
                        {
                            // Alternatives are compared only within the same MediaIndex and
                            // PageIndex, so zones on different media or pages never conflict.
                            var maxMedia = alternativesDocument.Max(p => p.MediaIndex);
                            for (var iMedia = 0; iMedia <= maxMedia; iMedia++)
                            {
                                // DefaultIfEmpty(-1) makes a media index with no alternatives skip
                                // its page loop instead of throwing on Max.
                                var maxPage = alternativesDocument.Where(p => p.MediaIndex == iMedia)
                                    .Select(p => p.PageIndex).DefaultIfEmpty(-1).Max();
                                for (var iPage = 0; iPage <= maxPage; iPage++)
                                {
                                    var alternativePages = alternativesDocument
                                        .Where(p => (p.MediaIndex == iMedia) & (p.PageIndex == iPage))
                                        .OrderBy(p => p.Line.Top).ToList();
                                    // Flags are cleared for the group first, so only overlaps
                                    // found in this pass stay marked.
                                    alternativePages.ForEach(p => p.IsValidationZoneInvalid = false);
                                    // Each pair is tested once. Rectangles overlap when they
                                    // intersect on both axes, with shared edges counted. For
                                    // example, left 0, right 10, top 0, bottom 5 against left 10,
                                    // right 20, top 3, bottom 8 passes all four tests because 10
                                    // >= 10, so both are marked.
                                    for (var i1 = 0; i1 < alternativePages.Count - 1; i1++)
                                    for (var i2 = i1 + 1; i2 < alternativePages.Count; i2++)
                                        if (alternativePages[i1].Line!.Left <= alternativePages[i2].Line.Right &&
                                            alternativePages[i1].Line.Right >= alternativePages[i2].Line.Left &&
                                            alternativePages[i1].Line.Top <= alternativePages[i2].Line.Bottom &&
                                            alternativePages[i1].Line.Bottom >= alternativePages[i2].Line.Top)
                                        {
                                            alternativePages[i1].IsValidationZoneInvalid = true;
                                            alternativePages[i2].IsValidationZoneInvalid = true;
                                            hasInvalidZones = true;
                                        }
                                }
                            }
                        }

                        // hasInvalidZones and the collected alternatives are reset for each page,
                        // so only an overlap on this page leaves it unconfirmed.
                        _vm.CurrentDocument.Document.Media[0].ValidationPages[i].IsZoneSelectionConfirmed =
                            !hasInvalidZones;
                    }

                    _vm.LogDebug("End Confirmdoc CheckOverlappingZones");
                    if (onlyCurrent) break;
                }

                // After all targets are checked, focus moves to the next field and the whole view
                // is redrawn.
                await _vm.FieldsViewModel?.MoveToNextField()!;
                _vm.StateHasChanged(ViewRegions.All);
            });
        }

        /// <summary>
        /// Only selected parent documents detach their children, and only when detachChildren is
        /// true. Grounds and comment are null when called from the plain confirm popup.
        /// </summary>
        void doRemove(bool detachChildren, string? refusalGroundsFromRemoving = null, string? commentFromRemoving = null)
        {
            foreach (var document in _vm.Documents.Where(p => p.IsSelectedForBulkOperation))
                document.ExcludeDocument(document.Document.DossierDocumentIsParent & detachChildren,
                    refusalGroundsFromRemoving, commentFromRemoving);
            _vm.StateHasChanged(ViewRegions.All);
        }

        void doMapTags()
        {
            // Collects the tags of all selected documents before any are changed, so tags merged
            // in below do not count as existing ones.
            var allDocumentCustomTags = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var document in _vm.Documents.Where(p => p.IsSelectedForBulkOperation))
            {
                foreach (var tag in document.DocumentTags)
                {
                    allDocumentCustomTags.Add(tag);
                }
            }

            foreach (var document in _vm.Documents.Where(p => p.IsSelectedForBulkOperation))
            {
                _vm.LogInformation("ShowDocumentTag '{@oldtag}' to '{@newtag}'", document.DocumentTags,
                    _vm.DocumentTagDialogVm.Tags);
                // The confirmation time is cleared on every selected document that has no tag
                // starting with "goedgekeurd door". It is set again when the dialog supplies one.
                // A document that already carries such a tag keeps its timestamp.
                if (!document.DocumentTags.Any(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
                    document.Document.DocumentTagConfirmed = null;
                if (!document.DocumentTags.Any(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
                    if (_vm.DocumentTagDialogVm.Tags.Any(p =>
                            p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
                    {
                        var tag = _vm.DocumentTagDialogVm.Tags.First(p =>
                            p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase));
                        document.Document.DocumentTagConfirmed = DateTime.Now;
                        _vm.LogInformation($"Document '{document.Document.UserFileName}' approved: '{tag}'", tag);
                    }

                // This merge must follow the approval checks. Merging first would make a newly
                // chosen approval tag look already present, so its timestamp would not be set.
                // Tags are only added here; none are removed from documents.
                foreach (var tag in _vm.DocumentTagDialogVm.Tags)
                    if (!document.DocumentTags.Any(p => p.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                        document.DocumentTags.Add(tag);

                // A dialog tag becomes a pending custom addition only if it is unknown to the
                // dictionary, the dossier, both pending lists and the earlier document tags.
                // Because this runs per document, the first document adds it and later documents
                // find it in TempCustomTagChanges. A tag pending removal is not re-added.
                foreach (var tag in _vm.DocumentTagDialogVm.Tags)
                {
                    var isKnownCustomTag =
                        (_vm.Settings.DocumentTagValueDictionary?.DictionaryDataList?.Any(d =>
                            string.Equals(d.Key, tag, StringComparison.OrdinalIgnoreCase)) ?? false) ||
                        _vm.DossierCustomTags.Contains(tag, StringComparer.OrdinalIgnoreCase) ||
                        _vm.TempCustomTagChanges.Contains(tag, StringComparer.OrdinalIgnoreCase) ||
                        _vm.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase) ||
                        allDocumentCustomTags.Contains(tag);
                    if (!isKnownCustomTag)
                    {
                        _vm.TempCustomTagChanges.Add(tag);
                    }
                }
            }

            // Closes the dialog by clearing its view model, then redraws the documents and the
            // dialogs.
            _vm.DocumentTagDialogVm = null;
            _vm.StateHasChanged(ViewRegions.Documents);
            _vm.StateHasChanged(ViewRegions.Dialogs);
        }
    }
}

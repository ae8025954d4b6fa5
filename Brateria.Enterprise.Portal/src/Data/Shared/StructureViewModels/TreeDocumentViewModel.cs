/*
 * Each tree node wraps one WorkflowDocument in a batch view model's document list and carries out
 * the node's commands: exclude or restore, merge into the previous document, duplicate, and
 * remove. The batch view model (BaseParent) holds the shared state: its Documents list,
 * CurrentDocument, translations, modals, spinner and logging. Most edits act on the first medium
 * (Media[0]) of the documents involved. Exclusion only changes the document's state, while removal
 * and merging take the node out of BaseParent.Documents. Subclasses supply the captions, the
 * properties view and the factory that duplication uses to build a node of the same kind.
 */
using Microsoft.AspNetCore.Http;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Portal.Dto;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Portal.Data.Shared.StructureViewModels
{
    public abstract class TreeDocumentViewModel : IDisposable
    {
        /// <summary>
        /// The three Init values are taken here, once. Note and DocumentTags later write straight
        /// to Document, so InitDocumentNote and InitDocumentUserFileName keep the construction-time
        /// values. InitDocumentTags holds the same list reference, so in-place list edits show in
        /// both; only assigning a new list through DocumentTags separates them.
        /// </summary>
        public TreeDocumentViewModel(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
        {
            DocProcess = docProcess;
            BaseSettings = settings;
            Document = doc;
            BaseParent = parent;

            // A null note is stored as an empty string, which matches what the Note getter
            // returns.
            InitDocumentNote = Document.Note ?? "";
            InitDocumentTags = Document.DocumentTags;
            InitDocumentUserFileName = Document.UserFileName;

            fieldPop = new FieldPopulator();
        }

        public string Name { get => Id; }

        protected BaseDocumentProcess DocProcess { get; set; }
        internal BaseBatchViewModel BaseParent { get; set; }
        internal SettingsProfile BaseSettings { get; set; }

        public WorkflowDocument Document { get; set; }
        internal ProcessProperties ProcessProperties { get; set; }

        /// <summary>
        /// Read from BaseParent on each access, so it follows the batch's current mode.
        /// </summary>
        public bool IsDossierManager => BaseParent.IsOriginDossierManager;
        public int OrgProcessId { get; set; }
        public int OldDocumentState { get; set; }
        public string OrgObjectPath { get; set; }
        public string InitDocumentNote { get; private set; }
        public List<string> InitDocumentTags { get; private set; }
        public string InitDocumentUserFileName { get; private set; }

        /// <summary>
        /// True only when the batch's documents menu is expanded and this node is selected.
        /// </summary>
        public bool IsSelectedVisibility => BaseParent.IsDocumentsMenuExpanded && IsSelected;

        private bool _isSearchMatchVisibility;
        /// <summary>
        /// SelectedClass is rebuilt from both flags. For example, active plus a search match gives
        /// "treeview-doc-active bgorange", and a match alone gives " bgorange" with a leading
        /// space.
        /// </summary>
        public bool IsSearchMatchVisibility
        {
            get => _isSearchMatchVisibility;
            set
            {
                _isSearchMatchVisibility = value;
                SelectedClass = _isActive ? "treeview-doc-active" : "";
                SelectedClass += _isSearchMatchVisibility ? " bgorange" : "";
            }
        }

        public bool IsSelectedForBulkOperation
        {
            get { return Document.IsSelectedForBulkOperation; }
            set { Document.IsSelectedForBulkOperation = value; }
        }
        public bool IsSelected { get; set; }

        protected FieldPopulator fieldPop;        

        private bool _isActive;
        /// <summary>
        /// IsActive builds SelectedClass the same way as IsSearchMatchVisibility, so the result
        /// does not depend on which flag is set last.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                SelectedClass = _isActive ? "treeview-doc-active" : "";
                SelectedClass += IsSearchMatchVisibility ? " bgorange" : "";
            }
        }

        public string SelectedClass { get; set; }

        public string Note { get => Document.Note ?? ""; set => Document.Note = value; }
        public List<string> DocumentTags { get => Document.DocumentTags; set => Document.DocumentTags = value; }

        public bool IsExcluded => Document.DocumentState.State == DocumentState.DocumentStates.Excluded;
        /// <summary>
        /// Set to true only by ExcludeDocument, and only for a dossier parent excluded with
        /// detachChildren. RestoreExcludedDocument resets it to false.
        /// </summary>
        public bool DetachChildrenOnExclude { get; private set; }

        public abstract string DocumentCaption1 { get; }
        public abstract string DocumentCaption2 { get; }
        public abstract string DocumentCaption3 { get; }

        /// <summary>
        /// The index of Document in DocProcess.CurrentExportDocuments, as text. The third export
        /// document gives "2", and a document not in that list gives "-1". Name returns this same
        /// value.
        /// </summary>
        public virtual string Id
        {
            get
            {
                return DocProcess.CurrentExportDocuments.IndexOf(Document).ToString();
            }
        }

        public bool IsChild => IsChildDocument(Document, IsDossierManager);

        /// <summary>
        /// The mode decides which parent id counts: DossierDocumentParentId in dossier-manager
        /// mode, otherwise ParentDocumentId. An embedded file is never a child, even when it has a
        /// parent id.
        /// </summary>
        internal static bool IsChildDocument(WorkflowDocument document, bool isDossierManager)
        {
            bool hasParent = (isDossierManager && document.DossierDocumentParentId.HasValue) || (!isDossierManager && document.ParentDocumentId.HasValue);
            return hasParent && document.OriginType != OriginTypes.EmbeddedFile;
        }

        protected abstract TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings);

        protected internal abstract void ShowDocumentProps();

        internal virtual void RenameDocument()
        {
        }

        internal virtual void ShowDocumentNote()
        {
        }

        internal virtual void ShowDocumentTag()
        {
        }

        /// <summary>
        /// Unboxes value to bool, so passing anything other than a boxed bool throws
        /// InvalidCastException.
        /// </summary>
        internal void SetBulkOperation(object value)
        {
            bool val = (bool)value;
            IsSelectedForBulkOperation = val;
        }

        /// <summary>
        /// Without the delete claim, the call returns silently. An excluded document is restored at
        /// once, with no confirm and no count check. Otherwise the document is excluded only if it
        /// is not a blocked dossier parent and would not leave the batch with no active document.
        /// </summary>
        internal void ToggleExcludeDocument(bool showConfirm)
        {
            try
            {
                if (!BaseParent.HasGeneralClaim(ClaimTypesGeneral.ValProcessDelete))
                {
                    return;
                }

                BaseParent.LogDebug("Start ToggleExcludeDocument");
                if (Document.DocumentState.State != DocumentState.DocumentStates.Excluded)
                {
                    if (TryBlockDossierManagerParentRemoval())
                    {
                        return;
                    }

                    var parent = BaseParent;
                    // The count includes this document. With two documents in state None, the
                    // exclusion goes ahead and leaves one; with one, the error is sent instead.
                    if (parent.Documents.Count(document => document.Document.DocumentState.State == DocumentState.DocumentStates.None) > 1)
                    {
                        if (showConfirm)
                        {
                            ShowExcludeDocumentConfirm(parent);
                        }
                        else
                        {
                            ExcludeDocument(false);
                        }
                    }
                    else
                    {
                        BaseParent.SendError(parent.GetTranslation("Message_Error_DeleteLastDoc"));
                    }
                    BaseParent.LogDebug("End ToggleExcludeDocument");
                }
                else
                {
                    RestoreExcludedDocument();
                }
            }
            catch (Exception exc)
            {
                BaseParent.LogError(exc, "Error ToggleExcludeDocument");
                BaseParent.SendError("Message_Error_RemovingDocument");
            }
        }

        /// <summary>
        /// The dossier-parent check is repeated here because the confirm and removal-dialog
        /// callbacks call this method directly. The detach flag only sticks for a dossier parent,
        /// and null refusal grounds or a null comment are stored as empty strings.
        /// </summary>
        internal void ExcludeDocument(bool detachChildren, string refusalGroundsFromRemoving = null, string commentFromRemoving = null)
        {
            if (TryBlockDossierManagerParentRemoval())
            {
                return;
            }

            // Assumes the document has at least one medium.
            BaseParent.LogInformation("Remove document '{@filename}'", Document.Media[0].FileName);
            Document.DocumentState.State = DocumentState.DocumentStates.Excluded;
            DetachChildrenOnExclude = Document.DossierDocumentIsParent && detachChildren;
            Document.DossierDocumentDetachChildrenOnRemove = DetachChildrenOnExclude;
            Document.DossierDocumentRefusalGroundsFromRemoving = refusalGroundsFromRemoving ?? string.Empty;
            Document.DossierDocumentCommentFromRemoving = commentFromRemoving ?? string.Empty;
            // Every page of the first medium is marked zone-confirmed on exclusion.
            // RestoreExcludedDocument clears these flags again.
            Document.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = true);
            BaseParent.StateHasChanged(ViewRegions.All);
        }

        /// <summary>
        /// When it returns true, the error has already been sent and the caller stops.
        /// </summary>
        private bool TryBlockDossierManagerParentRemoval()
        {
            if (IsDossierManager && Document.DossierDocumentIsParent)
            {
                BaseParent.SendError("Message_Error_RemoveParentDocument");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoes every field ExcludeDocument sets. Page confirmations are set to false whatever
        /// they were before the exclusion.
        /// </summary>
        private void RestoreExcludedDocument()
        {
            Document.DocumentState.State = DocumentState.DocumentStates.None;
            DetachChildrenOnExclude = false;
            Document.DossierDocumentDetachChildrenOnRemove = false;
            Document.DossierDocumentRefusalGroundsFromRemoving = string.Empty;
            Document.DossierDocumentCommentFromRemoving = string.Empty;
            Document.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = false);
            BaseParent.StateHasChanged(ViewRegions.All);
        }

        /// <summary>
        /// In dossier-manager mode the batch may show its own removal dialog, which collects
        /// refusal grounds, a comment and the detach choice. If that dialog is shown, the plain
        /// confirm is skipped. Otherwise the plain confirm excludes the document without detaching
        /// children.
        /// </summary>
        private void ShowExcludeDocumentConfirm(BaseBatchViewModel parent)
        {
            string title = parent.GetTranslation("Message_RemoveDocument_Title");
            string message = parent.GetTranslation("Message_RemoveDocument_Confirm");
            if (IsDossierManager)
            {
                bool hasChildren = Document.DossierDocumentIsParent;
                if (parent.TryShowDocumentRemovalDialog(title, hasChildren ? "Dit document heeft gekoppelde bijlagen." : string.Empty, hasChildren, (refusalGrounds, comment, detachChildren) => ExcludeDocument(detachChildren, refusalGrounds, comment)))
                {
                    return;
                }
            }
            parent.ModalService.ShowPopupConfirm(title, message, () => ExcludeDocument(false));
        }

        /// <summary>
        /// After confirmation, this document's pages and OCR results are appended to the previous
        /// document's first medium. This node is then taken out of the list, and the previous node
        /// becomes current.
        /// </summary>
        protected internal virtual void MergeToPrevious()
        {
            BaseParent.ModalService.ShowPopupConfirm(BaseParent.GetTranslation("Confirm_MergeDocument_Title"), BaseParent.GetTranslation("Confirm_MergeDocument_Message"), () =>
            {
                try
                {
                    BaseParent.SpinnerService.Show(BaseParent.GetTranslation("Message_Spinner_MergingDoc"));
                    var parent = BaseParent;
                    int docIndex = parent.Documents.IndexOf(this);

                    // The first document has no predecessor, so nothing changes; the finally block
                    // still hides the spinner.
                    if (docIndex == 0) return;

                    TreeDocumentViewModel prevDoc = parent.Documents[docIndex - 1];
                    Medium medium = prevDoc.Document.Media[0];

                    // The PDF merge runs only when the executing assembly is not Portal. The steps
                    // that follow run in every case.
                    if (Global.ExecutingAssembly != ExecutingAssembly.Portal)
                    {
                        Validator validator = new Validator(null, 0, CancellationToken.None);
                        validator.MergeDocumentPdf(medium, Document.Media[0]);
                    }

                    medium.IsZonesUpdated = true;

                    // This document's OCR results are captured before LoadOcrResults runs for the
                    // previous document. They are loaded first if they are null.
                    var currentOcrResults = Document.Media[0].OcrResults?.ToList();
                    if (currentOcrResults == null)
                    {
                        parent.LoadOcrResults(Document);
                        currentOcrResults = Document.Media[0].OcrResults.ToList();
                    }

                    // Taken before any pages are appended, so it is the offset for the incoming
                    // pages. If the previous document has 3 pages, incoming pages with indices 0
                    // and 1 become 3 and 4.
                    int originalPageCount = medium.PageCount;
                    parent.LoadOcrResults(prevDoc.Document);

                    foreach (var res in medium.OcrResults)
                    {
                        // OCR results are matched by ProfileId. A profile that the current
                        // document lacks leaves the previous document's result unchanged.
                        var orgRes = currentOcrResults.FirstOrDefault(p => p.ProfileId == res.ProfileId);
                        if (orgRes == null)
                        {
                            continue;
                        }

                        // The larger of the page count and the highest PageIndex is passed to
                        // UpdatePageIndices on the incoming result before its pages are appended.
                        int maxPageIndex = Math.Max(res.Pages.Count, res.Pages.Max(p => p.PageIndex));
                        orgRes.UpdatePageIndices(maxPageIndex);
                        res.Pages.AddRange(orgRes.Pages);
                    }

                    // The suffix is added only when missing: "x.ocr" becomes "x.ocr.tmp", while
                    // "x.tmp" stays the same.
                    string exportFile =
                        medium.OcrResultsExportFile + (medium.OcrResultsExportFile.EndsWith(".tmp") ? "" : ".tmp");
                    
                    parent.SerializeOcrResultsWithRetry(exportFile, medium.OcrResults, parent.DocProcess.ProcessId);

                    foreach (ValidationPage vp in Document.Media[0].ValidationPages) vp.Index += originalPageCount;

                    medium.ValidationPages.AddRange(Document.Media[0].ValidationPages);
                    // PageCount is recomputed from the merged page list rather than by adding the
                    // two counts.
                    medium.PageCount = medium.ValidationPages.Count;

                    // The list changes only after every earlier step succeeds. An exception skips
                    // this and leaves this node in place.
                    parent.Documents.Remove(this);
                    parent.CurrentDocument = prevDoc;
                }
                catch (Exception exc)
                {
                    BaseParent.LogError(exc, $"Error merging document {BaseParent.DocumentIndexViewer - 1} with the previous document");
                    BaseParent.SendError($"Message_Error_MergeDocument");
                }
                finally
                {
                    BaseParent.SpinnerService?.Hide();
                }
            });
        }

        /// <summary>
        /// The document is cloned with a new DocumentId, and a node of the subclass's own type is
        /// built for the clone. Outside Portal, the clone gets its own copies of the files. The new
        /// node is inserted just before the original.
        /// </summary>
        protected internal void DuplicateDocument()
        {
            try
            {
                BaseParent.SpinnerService.Show(BaseParent.GetTranslation("Message_Spinner_Duplicating"));
                WorkflowDocument doc = ObjectCopier.Clone(Document);
                doc.DocumentId = Guid.NewGuid();

                TreeDocumentViewModel tree_doc = CreateTreeDocument(doc, BaseParent, DocProcess, BaseSettings);

                if (Global.ExecutingAssembly != ExecutingAssembly.Portal)
                {
                    foreach (Medium medium in tree_doc.Document.Media)
                    {
                        if (!string.IsNullOrWhiteSpace(medium.OcrResultsExportFile))
                        {
                            // The OCR export file is copied to a GUID-named file, with no
                            // extension, in the same folder.
                            string path = Path.Combine(Path.GetDirectoryName(medium.OcrResultsExportFile), Guid.NewGuid().ToString());
                            File.Copy(medium.OcrResultsExportFile, path);
                            medium.OcrResultsExportFile = path;
                        }

                        // Tries numbered names until one is free: "scan.pdf" becomes
                        // "scan_dup0.pdf", or "scan_dup1.pdf" if that exists, and so on. The
                        // post-increment moves count on after each candidate is built.
                        int count = 0;
                        string imagePath = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_dup" + count++ + Path.GetExtension(medium.FileName));
                        while (File.Exists(imagePath))
                        {
                            imagePath = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_dup" + count++ + Path.GetExtension(medium.FileName));
                        }
                        File.Copy(medium.FileName, imagePath);
                        medium.FileName = imagePath;
                    }
                }

                // Inserting at the original's index puts the duplicate in front of it, and the
                // original moves down one place.
                BaseParent.Documents.Insert(BaseParent.Documents.IndexOf(this), tree_doc);
            }
            catch (Exception exc)
            {
                BaseParent.LogError(exc, $"Error duplicating document {BaseParent.DocumentIndexViewer - 1}");
                BaseParent.SendError($"Message_Error_DuplicateDocument");
            }
            finally
            {
                BaseParent.SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Unlike exclusion, this takes the node out of BaseParent.Documents after confirmation and
        /// refuses when only one node is left. If the removed node is current, the previous node
        /// becomes current; at index 0 the next one does.
        /// </summary>
        protected internal void RemoveDocument()
        {
            try
            {
                var parent = BaseParent;
                parent.ModalService.ShowPopupConfirm(parent.GetTranslation("Message_RemoveDocument_Title"), parent.GetTranslation("Message_RemoveDocument_Confirm"), () =>
                {
                    if (parent.Documents.Count > 1)
                    {
                        if (parent.CurrentDocument == this)
                        {
                            int currentIndex = parent.Documents.IndexOf(parent.CurrentDocument);
                            if (currentIndex > 0)
                            {
                                parent.CurrentDocument = parent.Documents[currentIndex - 1];
                            }
                            else
                            {
                                parent.CurrentDocument = parent.Documents[currentIndex + 1];
                            }
                        }

                        parent.Documents.Remove(this);
                    }
                    else
                    {
                        BaseParent.SendError("Message_Error_RemoveLastDocument");
                    }
                });
            }
            catch (Exception exc)
            {
                BaseParent.LogError(exc, "Error removing document");
                BaseParent.SendError("Message_Error_RemovingDocument");
            }
        }

        #region IDisposable

        /// <summary>
        /// Indicates of this object has been disposed.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Disposes this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes this object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_isDisposed) return;

            if (disposing)
            {
                // Drops the references to the process, document, batch and populator so this node
                // no longer holds them.
                DocProcess = null;
                Document = null;
                BaseParent = null;
                fieldPop = null;
            }

            _isDisposed = true;
        }

        #endregion IDisposable
    }
}

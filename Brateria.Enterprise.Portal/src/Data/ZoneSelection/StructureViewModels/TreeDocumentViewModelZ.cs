/*
 * Wraps one workflow document as a node in the zone-selection document tree, turning its fields
 * into display captions and opening the rename, tag and note dialogs. Each dialog method only
 * stores a dialog view model on the parent batch view model and triggers a refresh; the changes
 * themselves are applied later, in the callback passed to that dialog. Captions temporarily set
 * the document process's SelectedDocument to this document and then reset it to null. Tag editing
 * shares the parent's dossier custom tag lists, pending additions and pending removals with every
 * other document in the batch.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Microsoft.Win32.SafeHandles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.StructureViewModels
{
    /// <summary>
    /// ViewModel for zone selection
    /// </summary>
    public class TreeDocumentViewModelZ : TreeDocumentViewModel
    {
        /// <summary>
        /// The parent's settings are passed to the base with a null check, so a null parent reaches
        /// the base as null settings instead of throwing here.
        /// </summary>
        public TreeDocumentViewModelZ(WorkflowDocument doc, ZoneSelectionBatchViewModel parent, BaseDocumentProcess docProcess) : base(doc, parent, docProcess, parent?.Settings) { }

        public override string ToString() => DocumentCaption1;

        /// <summary>
        /// The base type calls this factory to create child nodes. The `as` cast turns a parent of
        /// any other batch type into a null parent.
        /// </summary>
        protected override TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
        {
            return new TreeDocumentViewModelZ(doc, parent as ZoneSelectionBatchViewModel, docProcess);
        }

        /// <summary>
        /// Zone selection has no document properties dialog (rename, tag and note have dialogs of their own).
        /// </summary>
        protected internal override void ShowDocumentProps()
        {
        }

        /// <summary>
        /// Null when the base parent is not a zone-selection batch, in which case every member that
        /// reads Parent throws.
        /// </summary>
        ZoneSelectionBatchViewModel Parent => BaseParent as ZoneSelectionBatchViewModel;
        internal Activities.ZoneSelection.Settings.ZoneSelectionSettings? Settings => Parent.Settings;

        public bool ShowAllTags { get; set; }

        /// <summary>
        /// One-based position of this document in the parent's document list, for example "3" for
        /// the third document. A document missing from the list gives IndexOf -1 and therefore "0".
        /// </summary>
        public override string Id => (Parent.Documents.Select(p => p.Document).ToList().IndexOf(Document) + 1).ToString();

        public override string DocumentCaption1
        {
            get
            {
                // The finally block clears SelectedDocument on every exit, including the early
                // returns in each branch.
                try
                {
                    DocProcess.SelectedDocument = Document;

                    // Dossier managers see the external document id as the prefix, while everyone
                    // else sees the document's position in the batch.
                    if (IsDossierManager)
                    {
                        // The extension comes from the original file name, so UserFileName
                        // "invoice" with OriginalFileName "scan.pdf" gives "3 - invoice.pdf".
                        // Without an original name, only the user name is shown.
                        if (string.IsNullOrWhiteSpace(Document.OriginalFileName))
                            return Document.DocumentIdExternalInt + " - " + Document.UserFileName;
                        else
                            return Document.DocumentIdExternalInt + " - " + Document.UserFileName + Path.GetExtension(Document.OriginalFileName);
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(Document.OriginalFileName))
                            return (Parent.Documents.Select(p => p.Document).ToList().IndexOf(Document) + 1) + " - " + Document.UserFileName;
                        else
                            return (Parent.Documents.Select(p => p.Document).ToList().IndexOf(Document) + 1) + " - " + Document.UserFileName + Path.GetExtension(Document.OriginalFileName);
                    }
                }
                finally
                {
                    DocProcess.SelectedDocument = null;
                }
            }
        }

        public override string DocumentCaption2
        {
            get
            {
                // The second caption line uses the first configured caption template, so each
                // configured template appears one line lower than its own number.
                if (Settings != null && !string.IsNullOrWhiteSpace(Settings.DocumentCaption1))
                {
                    DocProcess.SelectedDocument = Document;
                    // The template is expanded against DocProcess, which has just been pointed at
                    // this document, so its fields resolve to this document's values.
                    string text = fieldPop.ConvertText(Settings.DocumentCaption1, DocProcess);
                    DocProcess.SelectedDocument = null;

                    return text;
                }
                else
                {
                    if(Document.PropDateCreated != null)
                    {
                        // Without a template, the creation timestamp is shown as day-month-year
                        // with a 24-hour clock, for example "05-03-2024 14:07:09".
                        return Document.PropDateCreated.Value.ToString("dd-MM-yyyy HH:mm:ss");
                    }
                    // This is reached only when there is no creation date. It fills the translated
                    // page-count text with the validation page count of the first media item,
                    // which throws if the document has no media.
                    return string.Format(Parent.GetTranslation("Document_CaptionPages"), Document.Media[0].ValidationPages.Count);
                }
            }
        }

        public override string DocumentCaption3
        {
            get
            {
                // Mirrors DocumentCaption2 but reads the second template, and falls back only to
                // the page count.
                if (Settings != null && !string.IsNullOrWhiteSpace(Settings.DocumentCaption2))
                {
                    DocProcess.SelectedDocument = Document;
                    string text = fieldPop.ConvertText(Settings.DocumentCaption2, DocProcess);
                    DocProcess.SelectedDocument = null;

                    return text;
                }
                else
                {
                    return string.Format(Parent.GetTranslation("Document_CaptionPages"), Document.Media[0].ValidationPages.Count);
                }
            }
        }

        public string DocumentCaptionNoIndex
        {
            get
            {
                try
                {
                    DocProcess.SelectedDocument = Document;

                    // Same name and extension rule as DocumentCaption1, without the index or id
                    // prefix.
                    if (string.IsNullOrWhiteSpace(Document.OriginalFileName))
                        return Document.UserFileName;
                    else
                        return Document.UserFileName + Path.GetExtension(Document.OriginalFileName);
                }
                finally
                {
                    DocProcess.SelectedDocument = null;
                }
            }
        }

        /// <summary>
        /// Counts only the first media item's validation pages.
        /// </summary>
        public int PageCount => Document.Media[0].ValidationPages.Count;

        internal override void RenameDocument()
        {
            try
            {
                // Without the zone-selection editing claim, an error is sent and no dialog is
                // created. The finally block still refreshes the dialog region.
                if (!Parent.HasGeneralClaim(ClaimTypesGeneral.ZsDocEditing))
                {
                    Parent.SendError("Message_Error_NoPermission");
                    return;
                }

                //create rename dialog
                Parent.DocumentRenameDialogVm = new DocumentRenameDialogViewModel(Document.UserFileName, delegate
                {
                    //fill username with whatever was typed in the dialog
                    Document.UserFileName = removeInvalidPathChars(Parent.DocumentRenameDialogVm.UserFileName);
                    Parent.DocumentRenameDialogVm = null;

                    //refresh the screen
                    Parent.StateHasChanged.Invoke(ViewRegions.Documents);
                    Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
                });

                //log
                BaseParent.LogInformation("Renamedocument '{@oldname}' to '{@newname}'", new { oldValue = Document.UserFileName, newValue = removeInvalidPathChars(Parent.DocumentRenameDialogVm.UserFileName) });
                BaseParent.LogDebug("End Renamedocument");
            }
            catch (Exception ex)
            {
                BaseParent.LogError(ex, "Error renaming document");
                Parent.SendError("Message_Error_RenamingDocument");
            }
            finally
            {
                // Refreshing the dialog region here makes a newly created dialog appear, and it
                // also runs after an error or a permission failure.
                Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
            }
        }

        /// <summary>
        /// Keeps each character that is not in Path.GetInvalidFileNameChars, so "a/b" becomes "ab".
        /// The set of invalid characters depends on the platform.
        /// </summary>
        protected string removeInvalidPathChars(string s)
        {
            string chars = "";
            var invalids = Path.GetInvalidFileNameChars();

            foreach (char c in s)
                if (!invalids.Contains(c))
                    chars += c;

            return chars;
        }

        internal override void ShowDocumentTag()
        {
            try
            {
                List<string> customTags = new();

                // Dossier tags come first and then pending additions. Both are de-duplicated
                // without regard to case, and anything pending removal is skipped. For example,
                // dossier {"Urgent"}, additions {"urgent","Review"} and removals {"review"} give
                // ["Urgent"].
                foreach (string tag in Parent.DossierCustomTags)
                    if (!customTags.Contains(tag, StringComparer.OrdinalIgnoreCase) && !Parent.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        customTags.Add(tag);
                foreach (string tag in Parent.TempCustomTagChanges)
                    if (!customTags.Contains(tag, StringComparer.OrdinalIgnoreCase) && !Parent.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        customTags.Add(tag);

                //get datasource with tags
                List<string> availableTags = new();
                // A null Settings throws here and is handled by the outer catch as a show-tags
                // error.
                if (Settings.DocumentTagValueDictionary != null)
                {
                    try
                    {
                        Settings.DocumentTagValueDictionary.LoadDataList();

                        // An empty or missing list after loading triggers one unload and a second
                        // load before giving up.
                        if (Settings.DocumentTagValueDictionary.DictionaryDataList == null || !Settings.DocumentTagValueDictionary.DictionaryDataList.Any())
                        {
                            Settings.DocumentTagValueDictionary.UnloadDatabase();
                            Settings.DocumentTagValueDictionary.LoadDataList();
                        }

                        // Only the dictionary keys become the predefined tags offered in the
                        // dialog.
                        if (Settings.DocumentTagValueDictionary.DictionaryDataList != null)
                            foreach (var item in Settings.DocumentTagValueDictionary.DictionaryDataList)
                                availableTags.Add(item.Key);
                    }
                    catch (Exception ex)
                    {
                        // A dictionary failure is only logged, so the dialog still opens with the
                        // custom tags and an empty predefined list.
                        Parent.LogError(ex, "Failed to load document tag dictionary");
                    }
                }

                if (!availableTags.Any())
                {
                    Parent.LogError(null, "No predefined tags found");
                }

                // tagChanged is called when the dialog confirms, and removing a custom tag is
                // delegated to the parent batch.
                Parent.DocumentTagDialogVm = new DocumentTagDialogViewModel(availableTags, Document.DocumentTags, customTags, Parent.Localize, tagChanged, (string tagToRemove) => Parent.RemoveCustomTag(tagToRemove));
                BaseParent.LogDebug("End ShowDocumentTag");
            }
            catch (Exception ex)
            {
                BaseParent.LogError(ex, "ShowDocumentTag error");
                Parent.SendError("Message_Error_ShowDocumentTags");
            }
            finally
            {
                Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
            }
        }

        internal override void ShowDocumentNote()
        {
            try
            {
                // Works like the rename dialog, except that the note is copied as typed and no
                // editing claim is checked here.
                Parent.DocumentNoteDialogVm = new DocumentNoteDialogViewModel(Document.Note, delegate
                {
                    //fill note with whatever was typed in the dialog
                    Document.Note = Parent.DocumentNoteDialogVm.Note;
                    Parent.DocumentNoteDialogVm = null;

                    //refresh the screen
                    Parent.StateHasChanged.Invoke(ViewRegions.Documents);
                    Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
                });

                //log
                BaseParent.LogInformation("ShowDocumentNote '{@oldnote}' to '{@newnote}'", new { oldValue = Document.Note, newValue = Parent.DocumentNoteDialogVm.Note });
                BaseParent.LogDebug("End ShowDocumentNote");
            }
            catch (Exception ex)
            {
                BaseParent.LogError(ex, "ShowDocumentNote error");
                Parent.SendError("Message_Error_ShowDocumentNote");
            }
            finally
            {
                Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
            }
        }

        /// <summary>
        /// Applies the tag dialog's result to the document. It checks the editing claim again at
        /// save time and returns before clearing the dialog view model when the claim is missing.
        /// </summary>
        private void tagChanged()
        {
            //check rights
            if (!Parent.HasGeneralClaim(ClaimTypesGeneral.ZsDocEditing))
            {
                Parent.SendError("Message_Error_NoPermission");
                return;
            }

            BaseParent.LogInformation("ShowDocumentTag '{@oldtag}' to '{@newtag}'", new { oldTags = Document.DocumentTags, newTags = Parent.DocumentTagDialogVm.Tags });
            // Snapshot taken before DocumentTags is replaced below, so the custom-tag check can
            // still see which tags the document already had. The comparison ignores case.
            var originalTags = new HashSet<string>(Document.DocumentTags, StringComparer.OrdinalIgnoreCase);

            //Check if approved
            if (!Parent.DocumentTagDialogVm.Tags.Any(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
                Document.DocumentTagConfirmed = null;
            // The timestamp is set only when an approval tag is newly added. A document that keeps
            // an existing approval tag keeps its original timestamp.
            if (!Document.DocumentTags.Any(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
            {
                if (Parent.DocumentTagDialogVm.Tags.Any(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase)))
                {
                    var approvalTag = Parent.DocumentTagDialogVm.Tags.First(p => p.StartsWith("goedgekeurd door", StringComparison.OrdinalIgnoreCase));
                    Document.DocumentTagConfirmed = DateTime.Now;
                    BaseParent.LogInformation($"Document '{Document.UserFileName}' approved: '{approvalTag}'", new { approvalTag });
                }
            }

            //Save tags
            Document.DocumentTags = Parent.DocumentTagDialogVm.Tags.OrderBy(p => p).ToList();

            //mark custom tags
            foreach (var tag in Parent.DocumentTagDialogVm.Tags)
            {
                // A tag counts as predefined when it matches a dictionary key, ignoring case.
                bool predefined = Settings.DocumentTagValueDictionary?.DictionaryDataList != null && Settings.DocumentTagValueDictionary.DictionaryDataList.Any(d => string.Equals(d.Key, tag, StringComparison.OrdinalIgnoreCase));
                // A tag becomes a pending custom addition only if it is not predefined, not
                // already a dossier tag, not already pending addition or removal, and was not on
                // this document before. Re-saving existing tags therefore adds nothing.
                bool isCustom = !predefined &&
                                !Parent.DossierCustomTags.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
                                !Parent.TempCustomTagChanges.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
                                !Parent.TempCustomTagRemovals.Contains(tag, StringComparer.OrdinalIgnoreCase) &&
                                !originalTags.Contains(tag);
                if (isCustom)
                {
                    Parent.TempCustomTagChanges.Add(tag);
                }
            }


            // Clearing the view model closes the dialog, and the full-view refresh then shows the
            // new tags and captions.
            Parent.DocumentTagDialogVm = null;

            //refresh screen
            Parent.StateHasChanged.Invoke(ViewRegions.All);
        }
    }
}

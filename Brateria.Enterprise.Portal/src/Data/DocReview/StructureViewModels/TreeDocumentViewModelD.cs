/*
 * Document-review node in the batch tree. It builds three captions for a document, either from
 * caption templates in DocReviewSettings or from fallbacks, and opens the document-properties
 * dialog. Templates go through fieldPop.ConvertText while DocProcess.SelectedDocument is pointed
 * at this document, and it is reset to null afterwards. The dialog's submit callback copies the
 * dialog's Note into the document and closes the dialog; the merge callback merges into the
 * previous document and refreshes the parent's fields.
 */
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.DocReview.Dialogs;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels
{
    public class TreeDocumentViewModelD : TreeDocumentViewModel
    {
        public TreeDocumentViewModelD(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings) : base(doc, parent, docProcess, settings) { }

        /// <summary>
        /// Child nodes that the base creates are also this DocReview subtype.
        /// </summary>
        protected override TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
        {
            return new TreeDocumentViewModelD(doc, parent, docProcess, settings);
        }

        /// <summary>
        /// These use as-casts, so they return null when the base parent or settings are of another
        /// type.
        /// </summary>
        internal new DocReviewBatchViewModel Parent { get { return BaseParent as DocReviewBatchViewModel; } }
        internal new DocReviewSettings Settings { get { return BaseSettings as DocReviewSettings; } }

        public bool IsDocReviewValid
        {
            get
            {
                // A null IsDocReviewConfirmed counts as confirmed; only an explicit false makes
                // the document invalid.
                return Document.IsDocReviewValid && Document.IsDocReviewConfirmed != false;
            }
        }

        public override string DocumentCaption1
        {
            get
            {
                // Without DocReview settings, a translated format is filled with the 1-based
                // position in CurrentExportDocuments and the type names. A document missing from
                // that list shows position 0.
                if (Settings == null) return string.Format(Parent.GetTranslation(nameof(Resources.Pages.ZoneSelectionStrings.Document_CaptionNumberType)), (DocProcess.CurrentExportDocuments.IndexOf(Document) + 1),
                                           string.Join(", ", Document.DocumentTypes.Select(p => p.DisplayName)));

                // ConvertText gets DocProcess with SelectedDocument pointing at this document.
                // Afterwards it is set to null, not restored to any earlier value.
                DocProcess.SelectedDocument = Document;
                // A blank or whitespace template falls back to the user file name.
                var temp = !string.IsNullOrWhiteSpace(Settings.DocumentCaption1) ? fieldPop.ConvertText(Settings.DocumentCaption1, DocProcess) : Document.UserFileName;
                DocProcess.SelectedDocument = null;
                return temp;
            }
        }

        public override string DocumentCaption2
        {
            get
            {
                if (Settings == null) return null;

                DocProcess.SelectedDocument = Document;
                // Without a template, the caption is the display names of the types joined with ";
                // ".
                var temp = !string.IsNullOrWhiteSpace(Settings.DocumentCaption2) ? fieldPop.ConvertText(Settings.DocumentCaption2, DocProcess) :
                           string.Join("; ", Document.DocumentTypes.Select(p => p.DisplayName));
                DocProcess.SelectedDocument = null;
                return temp;
            }
        }

        public override string DocumentCaption3
        {
            get
            {
                if (Settings == null) return null;

                DocProcess.SelectedDocument = Document;
                // Without a template, a translated format is filled with the page count of the
                // first media.
                var temp = !string.IsNullOrWhiteSpace(Settings.DocumentCaption3) ? fieldPop.ConvertText(Settings.DocumentCaption3, DocProcess) :
                           string.Format(Parent.GetTranslation(nameof(Resources.Pages.ZoneSelectionStrings.Document_CaptionPages)), Document.Media[0].ValidationPages.Count);
                DocProcess.SelectedDocument = null;
                return temp;
            }
        }

        protected internal override void ShowDocumentProps()
        {
            try
            {
                var docTypes = new List<string>();

                foreach (var item in DocProcess.CurrentAssignedDocumentTypes)
                    docTypes.Add(item.Name);
                docTypes.Sort();

                // The dialog starts with the current note. Submit copies the dialog's Note back,
                // clears the dialog and redraws the document list.
                Parent.DocumentPropsDialogVm = new DocumentPropsDialogViewModelD(Document.Note,
                     () => {
                         Document.Note = Parent.DocumentPropsDialogVm.Note;
                         Parent.DocumentPropsDialogVm = null;
                         Parent.StateHasChanged(ViewRegions.Documents);
                     },
                             () =>
                             {
                                 MergeToPrevious();
                                 Parent.FieldsViewModel.RefreshAllFields();
                             });
                // This is logged right after the dialog opens, so both values are still the same
                // note here.
                BaseParent.LogInformation("ShowDocumentProps '{@oldnote}' to '{@newnote}'", new { oldnote = Document.Note, newnote = Parent.DocumentPropsDialogVm.Note });
                Parent.StateHasChanged.Invoke(ViewRegions.Dialogs);
                BaseParent.LogDebug("End " + nameof(ShowDocumentProps));
            }
            catch (Exception ex)
            {
                BaseParent.LogError(ex, nameof(ShowDocumentProps) + " error");
                // Errors are logged and reported to the user, not rethrown.
                Parent.SendError(nameof(Resources.Pages.ZoneSelectionStrings.Message_Error_ShowDocumentNote));
            }
        }

    }


}

using Brateria.Enterprise.Portal.Data.Validation.Dialogs;

namespace Brateria.Enterprise.Portal.Data.DocReview.Dialogs
{
    /// <summary>
    /// State behind the document review batch-close dialog, as BatchCloseOptionsDialogViewModelZ of zone selection.
    /// </summary>
    public class BatchCloseOptionsDialogViewModelD
    {
        public BatchCloseOptionsDialogViewModelD(bool canClose, string lastNote)
        {
            CanClose = canClose;
            Note = lastNote;
        }

        public string Note { get; set; }

        public BatchCloseOptions Option { get; set; }

        public bool CanClose { get; set; }

        public bool IsVisible { get; set; }
    }
}

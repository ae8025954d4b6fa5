/*
 * Holds the state of a batch close options dialog. The constructor sets which close actions are
 * enabled or visible and pre-fills Note with the last note. Option and IsVisible are not set here:
 * they start at the enum's default value and false, and the caller sets them.
 */
namespace Brateria.Enterprise.Portal.Data.Validation.Dialogs
{
    public class BatchCloseOptionsDialogViewModel
    {
        public BatchCloseOptionsDialogViewModel(bool canClose, bool canClosePartial, bool isPartialVisible, string lastNote, bool isDeleteVisible, bool isMoveToVisible, bool isRejectVisible)
        {
            CanClose = canClose;
            CanClosePartial = canClosePartial;
            IsPartialVisible = isPartialVisible;
            // Note starts from the previous note, and its public setter lets the dialog write back
            // the edited text.
            Note = lastNote;
            IsDeleteVisible = isDeleteVisible;
            IsMoveToVisible = isMoveToVisible;
            IsRejectVisible = isRejectVisible;
        }

        public string Note { get; set; }
        public BatchCloseOptions Option { get; set; }
        public bool CanClose { get; set; }
        public bool CanClosePartial { get; set; }
        public bool IsPartialVisible { get; set; }
        public bool IsDeleteVisible { get; set; }
        public bool IsMoveToVisible { get; set; }
        public bool IsRejectVisible { get; set; }
        public bool IsVisible { get; set; }
    }
}

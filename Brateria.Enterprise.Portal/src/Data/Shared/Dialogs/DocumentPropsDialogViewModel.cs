using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Shared.Dialogs
{
    /// <summary>
    /// State of a document properties dialog: the note, the lines shown and the cancel and merge commands
    /// (written from DocumentPropsDialogViewModelD, its only caller).
    /// </summary>
    public abstract class DocumentPropsDialogViewModel
    {
        public string Note { get; set; }

        public List<DocumentPropsDialogLine> Lines { get; set; }

        public DocumentPropsDialogCommand CancelCommand { get; set; }

        public DocumentPropsDialogCommand MergeCommand { get; set; }
    }

    /// <summary>
    /// One line of the dialog: how its value is written and read, its number and value type, whether it is read-only,
    /// and the further options its callers pass (false, false, false, null, null everywhere).
    /// </summary>
    public record DocumentPropsDialogLine(Action<string> SetValue, Func<string> GetValue, int Number, Type ValueType, bool IsReadOnly,
        bool Option1, bool Option2, bool Option3, object Tag1, object Tag2);

    /// <summary>
    /// A dialog button: runs its action for the dialog it belongs to.
    /// </summary>
    public class DocumentPropsDialogCommand
    {
        public DocumentPropsDialogCommand(DocumentPropsDialogViewModel dialog, Action execute)
        {
            Dialog = dialog;
            Execute = execute;
        }

        public DocumentPropsDialogViewModel Dialog { get; }

        public Action Execute { get; }
    }
}

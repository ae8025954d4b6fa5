/*
 * Holds the state of a document-properties dialog. It keeps the incoming note and builds one
 * editable line that reads and writes Note, followed by read-only lines whose getters return an
 * empty string. It also wires the cancel and merge commands to the callbacks the caller passes in.
 * TreeDocumentViewModelD.ShowDocumentProps creates it and reads Note back inside its submit
 * callback.
 */
using Brateria.Enterprise.Portal.Data.Shared.Dialogs;
using System;

namespace Brateria.Enterprise.Portal.Data.DocReview.Dialogs
{
    public class DocumentPropsDialogViewModelD : DocumentPropsDialogViewModel

    {
        public DocumentPropsDialogViewModelD(string note, Action submit, Action mergePrevious)
        {
            // Note starts as the document's current note, and the first line's setter and getter
            // work on this same property, so edits made in the dialog accumulate here until a
            // command runs.
            Note = note;
            Action CancelMethod = () => { Note = null; submit(); };
            // The merge command only forwards to mergePrevious and leaves Note untouched.
            Action MergeMethod = () => mergePrevious();

            // Only the first line has a setter and is editable, with number 1. Every other line
            // passes null for SetValue, true for IsReadOnly and 1999 as its number, and its getter
            // always returns an empty string.
            Lines =
                [
                new(new Action<string>(v => Note = v), () => Note, 1, typeof(string), false, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string),   true,false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                new(null, () => "", 1999, typeof(string), true, false, false, false, null, null),
                ];
            // The commands are built after Lines is assigned, and each one keeps a reference to
            // this dialog alongside its action.
            CancelCommand = new DocumentPropsDialogCommand(this, CancelMethod);
            MergeCommand = new DocumentPropsDialogCommand(this, MergeMethod);
        }
    }

}

/*
 * Carries the editable note and document type for a document properties dialog, the list of types
 * to choose from, and two callbacks: one closes the dialog and one merges the document with the
 * previous one. The callbacks are internal, so only this assembly can call them.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Validation.Dialogs
{
    public class DocumentPropsDialogViewModelV
    {
        public DocumentPropsDialogViewModelV(string note, string documentType, List<string> documentTypes, Action closeAction, Action mergeWithPreviousAction)
        {
            Note = note;
            DocumentType = documentType;
            DocumentTypes = documentTypes;
            CloseAction = closeAction;
            MergeWithPreviousAction = mergeWithPreviousAction;
        }

        public string Note { get; set; }
        public string DocumentType { get; set; }
        public List<string> DocumentTypes { get; set; }
        internal Action CloseAction { get; set; }
        internal Action MergeWithPreviousAction { get; set; }
    }
}

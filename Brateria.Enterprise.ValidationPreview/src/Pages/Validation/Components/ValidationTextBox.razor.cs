/*
 * Backs a text box bound to one field view model. It picks the box style from the field's state
 * and marks the field as selected on focus. On key release, Enter confirms the document review and
 * validates the selected field, while Escape hides the lookup dialog. Each handler ignores
 * read-only fields and asks the shared parent view model to redraw only the affected view regions.
 */
using MatBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationTextBox : ComponentBase
    {
        private string Id => Field.Name;

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Parameter]
        public FieldTextboxViewModel Field { get; set; }

        [Parameter]
        public BaseFieldsViewModel FieldsVm { get; set; }

        [Parameter]
        public string Label { get; set; }

        [Parameter]
        public string TextAlignment { get; set; }

        [Parameter]
        public string Class { get; set; }

        [Parameter]
        public bool AddMargins { get; set; }

        public string Style 
        {
            // Cases are checked in order, so read-only beats selection and selection beats the red
            // border for modified or invalid fields; only an unmodified valid field gets green.
            get
            {
                if (Field.IsReadOnly)
                {
                    return $"text-align: {TextAlignment};";
                }
                else if (Field.IsSelection)
                {
                    return $"text-align: {TextAlignment}; border: 1px solid #5A8DEE; margin-right: 8px;";
                }
                else if (Field.IsModified || !Field.IsValid)
                {
                    return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Red;";
                }
                else
                {
                    return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Green;";                    
                }
            }
        } 

        private void FocusIn(FocusEventArgs args)
        {
            if(!Field.IsReadOnly)
            {
                // The selection is stored on the field's parent, and only the fields region is
                // then redrawn so the blue selection border moves.
                Field.Parent.SelectedField = Field;

                Field.Parent.BaseParent.StateHasChanged(ViewRegions.Fields);
            }
        }

        private void KeyUp(KeyboardEventArgs args)
        {
            if (!Field.IsReadOnly)
            {
                if (args.Key == "Enter")
                {
                    if (FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed == false)
                        FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed = true;

                    // Enter acts on the parent's selected field, not necessarily this box's field:
                    // it is marked modified and revalidated, then the documents and actions
                    // regions redraw; with no selection, focus moves to the next field instead.
                    if (FieldsVm.SelectedField != null)
                    {
                        FieldsVm.SelectedField.IsModified = true;
                        FieldsVm.SelectedField?.ValidateField(FieldsVm.DocProcess, true);                        

                        FieldsVm.BaseParent.StateHasChanged(ViewRegions.Documents);
                        FieldsVm.BaseParent.StateHasChanged(ViewRegions.Actions);
                    }
                    else
                        FieldsVm?.MoveToNextField();
                }
                else if (args.Key == "Escape")
                {
                    FieldsVm.BaseParent.IsLookupVisible = false;
                    FieldsVm.BaseParent.StateHasChanged(ViewRegions.LookupDialog);
                }
            }
        }
    }
}

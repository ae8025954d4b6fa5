/*
 * Checkbox field component that styles its border from the field's state and marks itself as the
 * selected field on focus. On Enter it confirms the document review, then marks and validates the
 * selected field and redraws the Documents and Actions regions, and it moves to the next field
 * only when nothing is selected. On Escape it hides the lookup dialog. Focus and key handling do
 * nothing for read-only fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationCheckBox
    {
        private string Id { get { return Field.Name; } }
        [Parameter] public FieldCheckboxViewModel Field { get; set; } = default!;
        [Parameter] public BaseFieldsViewModel FieldsVm { get; set; } = default!;
        [Parameter] public string? Label { get; set; }
        [Parameter] public string? TextAlignment { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public bool AddMargins { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Checks run in order: read-only gets only alignment, selection gets a blue border, and
        /// otherwise the border is red if the field is modified or invalid and green if not. For
        /// example, a valid field that was just edited still shows red, because IsModified alone
        /// triggers it.
        /// </summary>
        public string Style
        {
            get
            {
                if (Field.IsReadOnly)
                {
                    return "text-align: " + TextAlignment + ";";
                }
                else if (Field.IsSelection)
                {
                    return "text-align: " + TextAlignment + "; border: 1px solid #5A8DEE; margin-right: 8px;";
                }

                return (Field.IsModified || !Field.IsValid) ?
                    "text-align: " + TextAlignment + "; margin-right: 8px; border: 1px solid Red;" :
                    "text-align: " + TextAlignment + "; margin-right: 8px; border: 1px solid Green;";
            }
        }

        private void FocusIn(FocusEventArgs args)
        {
            if (!Field.IsReadOnly)
            {
                Field.Parent.SelectedField = Field;
                // Redraws the Fields region so the new selection shows.
                Field.Parent.BaseParent.StateHasChanged.Invoke(ViewRegions.Fields);
            }
        }

        private void KeyUp(KeyboardEventArgs args)
        {
            if (!Field.IsReadOnly)
            {
                if (args.Key == "Enter")
                {
                    // Only switches false to true; a review that is already confirmed stays as it
                    // is.
                    if (FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed == false)
                    {
                        FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed = true;
                    }

                    // With a selected field, Enter validates it and returns early, so
                    // MoveToNextField runs only when SelectedField is null.
                    if (FieldsVm.SelectedField != null)
                    {
                        FieldsVm.SelectedField.IsModified = true;
                        FieldsVm.SelectedField?.ValidateField(FieldsVm.DocProcess, true);
                        FieldsVm.BaseParent.StateHasChanged.Invoke(ViewRegions.Documents);
                        FieldsVm.BaseParent.StateHasChanged.Invoke(ViewRegions.Actions);
                        return;
                    }

                    FieldsVm?.MoveToNextField();
                }
                else if (args.Key == "Escape")
                {
                    // Escape closes the lookup dialog and redraws only that region.
                    FieldsVm.BaseParent.IsLookupVisible = false;
                    FieldsVm.BaseParent.StateHasChanged.Invoke(ViewRegions.LookupDialog);
                }
            }
        }
    }
}

/*
 * Text area component for a combobox field view model; pressing Enter validates the field against
 * its parent's DocProcess.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationTextArea
    {
        [Parameter] public FieldComboboxViewModel Field { get; set; } = default!;
        [Parameter] public string TextAlignment { get; set; } = default!;
        [Parameter] public string? Label { get; set; }

        private void KeyWasPressed(KeyboardEventArgs args)
        {
            if (args.Key == "Enter")
            {
                // Unlike the checkbox and combobox handlers, this neither checks IsReadOnly nor
                // sets IsModified before validating.
                Field.ValidateField(Field.Parent.DocProcess, true);
            }
        }

        private void OnChanged(ChangeEventArgs args)
        {
        }

        private void FocusIn(FocusEventArgs args)
        {
        }
    }
}

/*
 * Combobox field component that opens its Telerik dropdown on demand, marks itself as the selected
 * field on focus, and on Enter marks the selected field as modified and validates it. Read-only
 * fields never open, never become selected and are never validated from here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Telerik.Blazor.Components;
using static Telerik.Blazor.StringFilterOperator;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationCombobox
    {
        [Parameter] public FieldComboboxViewModel Field { get; set; } = default!;
        [Parameter] public BaseFieldsViewModel FieldsVm { get; set; } = default!;
        [Parameter] public string? TextAlignment { get; set; }
        [Parameter] public string? Label { get; set; }
        [Parameter] public string Class { get; set; } = null!;
        [Parameter] public bool AddMargins { get; set; }
        /// <summary>
        /// Set through the Razor reference when the component renders; the null-conditional call in
        /// OpenDropdown covers the time before that.
        /// </summary>
        private TelerikComboBox<ValidationListItem, string> ComboBoxRef { get; set; } = null!;

        private void OpenDropdown()
        {
            if (!Field.IsReadOnly)
                ComboBoxRef?.Open();
        }

        private void FocusIn(FocusEventArgs args)
        {
            if (!Field.IsReadOnly)
            {
                Field.Parent.SelectedField = Field; //Identifies the selected Field
                // Re-renders only this component, while the checkbox redraws the whole Fields
                // region.
                StateHasChanged();
            }
        }
        private void KeyDown(KeyboardEventArgs args)
        {
            if (!Field.IsReadOnly && args.Key == "Enter")
            {
                FieldsVm.SelectedField.IsModified = true;
                FieldsVm.SelectedField?.ValidateField(FieldsVm.DocProcess, true);
            }
        }
    }
}

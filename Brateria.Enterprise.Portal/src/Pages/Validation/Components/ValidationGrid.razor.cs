/*
 * Shows a table field as a Telerik grid of row view models and passes grid commands and focus and
 * keyboard events back to the field and its parent view model. The clear and create commands
 * change the field's rows and then re-render the grid. Style picks a border colour from the
 * field's state. FocusIn and KeyUp work together through Parent.SelectedField: focusing a cell
 * sets the selected field, and pressing Enter marks that field as modified and validates it. Both
 * events are ignored when the field is read-only.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Data;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    [Authorize]
    public partial class ValidationGrid : ComponentBase
    {
        [Inject]
        IStringLocalizer<ValidationBatch> L { get; set; }

        [Parameter]
        public ValidationFormTable Table { get; set; }

        [Parameter]
        public FieldTableViewModel Field { get; set; }

        [Parameter]
        public BaseFieldsViewModel Parent { get; set; }

        protected TelerikGrid<FieldTableRowViewModel> Grid { get; set; }
        protected FieldTableRowViewModel currentItem { get; set; }

        protected async Task CloseEditor() { }

        /// <summary>
        /// StateHasChanged is called after the table is cleared so that the grid re-renders with
        /// the emptied rows.
        /// </summary>
        protected void ClearHandler(GridCommandEventArgs args)
        {
            Field.ClearTable();
            StateHasChanged();
        }

        protected async Task UpdateHandler(GridCommandEventArgs args)
        {
        }

        protected async Task CreateHandler(GridCommandEventArgs args)
        {
            Field.AddRow();
            StateHasChanged();
        }

        protected async Task DeleteHandler(GridCommandEventArgs args)
        {
        }

        /// <summary>
        /// The checks run in priority order. Read-only comes before selection, and selection comes
        /// before the modified or invalid check, so a selected field that is also invalid gets the
        /// blue border, not red. Only a field that is editable, unselected, unmodified and valid
        /// gets the green border.
        /// </summary>
        public string Style
        {
            get
            {
                if (Field.IsReadOnly)
                {
                    return "text-align: left;";
                }
                else if (Field.IsSelection)
                {
                    return "text-align: left; border: 1px solid #5A8DEE; margin-right: 8px;";
                }
                else if (Field.IsModified || !Field.IsValid)
                {
                    return "text-align: left; margin-right: 8px; border: 1px solid Red;";
                }
                else
                {
                    return "text-align: left; margin-right: 8px; border: 1px solid Green;";
                }
            }
        }

        /// <summary>
        /// Stores the focused cell's field as the parent's selected field, which KeyUp then acts
        /// on.
        /// </summary>
        private async void FocusIn(FocusEventArgs args, FieldTableFieldViewModel altField)
        {
            if (!Field.IsReadOnly)
            {
                Parent.SelectedField = altField;
            }
        }

        private void KeyUp(KeyboardEventArgs args)
        {
            if (!Field.IsReadOnly)
            {
                // Enter marks the selected field as modified and validates it against
                // Parent.DocProcess, passing true as the second argument. Escape hides the lookup
                // and asks the parent to redraw only the lookup dialog region.
                if (args.Key.Equals("Enter"))
                {
                    Parent.SelectedField.IsModified = true;
                    Parent.SelectedField?.ValidateField(Parent.DocProcess, true);
                }
                else if (args.Key.Equals("Escape"))
                {
                    Parent.BaseParent.IsLookupVisible = false;
                    Parent.BaseParent.StateHasChanged.Invoke(ViewRegions.LookupDialog);
                }
            }
        }
    }
}

/*
 * Renders one import field as a Telerik combo box wrapped in EvviviaField, using the field view
 * model's Name as both the control id and the combo box id. The selected text is two-way bound to
 * SelectedDisplayValue on the field view model. The box is disabled when the field is read-only.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaField;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;

namespace Brateria.Enterprise.Portal.Pages.Import.Components
{
    /// <summary>
    /// Combo box editor for one import field. EvviviaField shows its label and its error text.
    /// </summary>
    [Authorize]
    public class ImportFieldCombobox : ComponentBase
    {

        [Parameter] public ImportFieldComboboxViewModel Field { get; set; }
        [Parameter] public ImportFieldsViewModel FieldsVm { get; set; }
        [Parameter] public string Label { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaField>(0);
            builder.AddComponentParameter(1, "Label", Field.Field.Name);
            builder.AddComponentParameter(2, "ControlId", Field.Name);
            builder.AddComponentParameter(3, "Error", Field.ErrDescription);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikComboBox<ValidationListItem, string>>(5);
                content.AddComponentParameter(6, "Id", Field.Name);
                content.AddComponentParameter(7, "Data", Field.Items);
                content.AddComponentParameter(8, "Width", "100%");
                // Text and value both come from DisplayValue, so the bound value is the shown text
                // rather than a separate key.
                content.AddComponentParameter(9, "TextField", "DisplayValue");
                content.AddComponentParameter(10, "ValueField", "DisplayValue");
                content.AddComponentParameter(11, "Enabled", !Field.IsReadOnly);
                // Custom text lets the user type a value that is not in Items; it is stored in
                // SelectedDisplayValue just like a picked item.
                content.AddComponentParameter(12, "AllowCustom", true);
                content.AddComponentParameter(13, "Value", Field.SelectedDisplayValue);
                // This component is the callback's receiver, so it re-renders after each change.
                // Only the field view model is updated; no validation runs here.
                content.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Field.SelectedDisplayValue = value; }));
                // Identifies the bound property for the combo box, as Blazor two-way binding
                // expects alongside Value and ValueChanged.
                content.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => Field.SelectedDisplayValue));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void FocusIn(FocusEventArgs args)
        {
        }
        private void KeyDown(KeyboardEventArgs args)
        {
        }
    }
}

/*
 * Renders the import field list by choosing an editor for each field view model by its runtime
 * type. Combo box fields go to ImportFieldCombobox, checkbox fields to a disabled EvviviaCheckbox,
 * and text fields to ImportFieldTextBox. Before rendering each field, it looks the field up again
 * by name in the same list and writes that field's DisplayName, so rendering also updates the view
 * model. Fields of any other type produce no output.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;
using Brateria.Enterprise.Portal.Pages.Import.Components;

namespace Brateria.Enterprise.Portal.Pages.Import.Components
{
    [Authorize]
    public class FieldsContainerI : ComponentBase
    {

        [Parameter] public ImportFieldsViewModel FieldsViewModel { get; set; }

        public void NotifyStateHasChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // FieldsViewModel must be set before rendering; the loop reads its Fields list on
            // every render.
            foreach (ImportFieldBaseViewModel field in FieldsViewModel.Fields)
            {
                if (field is ImportFieldComboboxViewModel combobox)
                {
                    // First throws if no field has a matching Field.Name. The as cast yields null
                    // when the match is of another type, and the next line then throws. With
                    // duplicate names, the first match is used for every one of them.
                    var comboboxField = FieldsViewModel.Fields.First(p => p.Field.Name.Equals(combobox.Name)) as ImportFieldComboboxViewModel;
                    comboboxField.DisplayName = field.Field.Name;
                    // Each editor kind uses its own fixed sequence numbers so the diff can tell
                    // the kinds apart. No key is set, so items are matched by their position in
                    // the loop.
                    builder.OpenComponent<ImportFieldCombobox>(0);
                    builder.AddComponentParameter(1, "Field", comboboxField);
                    builder.AddComponentParameter(2, "FieldsVm", FieldsViewModel);
                    // The combo box gets the field description as its label, while the text box
                    // below gets the field name.
                    builder.AddComponentParameter(3, "Label", combobox.Field.Description);
                    builder.CloseComponent();
                }
                else if (field is ImportFieldCheckboxViewModel checkbox)
                {
                    var checkboxField = FieldsViewModel.Fields.First(p => p.Field.Name.Equals(checkbox.Name)) as ImportFieldCheckboxViewModel;
                    checkboxField.DisplayName = checkbox.Field.Name;
                    builder.OpenComponent<EvviviaCheckbox>(4);
                    builder.AddComponentParameter(5, "Value", checkboxField.BoolValue);
                    // The checkbox is always disabled and gets no ValueChanged callback, so it
                    // only shows BoolValue and changes never flow back.
                    builder.AddComponentParameter(6, "Disabled", true);
                    builder.AddComponentParameter(7, "Id", checkbox.Name);
                    builder.CloseComponent();
                }
                else if (field is ImportFieldTextboxViewModel textbox)
                {
                    var textboxField = FieldsViewModel.Fields.First(p => p.Field.Name.Equals(textbox.Name)) as ImportFieldTextboxViewModel;
                    textboxField.DisplayName = textbox.Field.Name;
                    builder.OpenComponent<ImportFieldTextBox>(8);
                    builder.AddComponentParameter(9, "Field", textboxField);
                    builder.AddComponentParameter(10, "FieldsVm", FieldsViewModel);
                    builder.AddComponentParameter(11, "Label", textbox.Field.Name);
                    builder.AddComponentParameter(12, "AddMargins", true);
                    builder.CloseComponent();
                }
            }
        }

    }
}

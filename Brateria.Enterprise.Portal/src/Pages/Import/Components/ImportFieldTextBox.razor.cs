/*
 * Renders one import text field as an EvviviaTextInput inside EvviviaField, which carries the
 * field's name as label, its Name as control id, and its error text. Typed text is written
 * straight back into the field view model's Value, and the input is read-only when the field is. A
 * Style property builds an inline CSS string from the field's state and the given text alignment.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Import.Components
{
    [Authorize]
    public class ImportFieldTextBox : ComponentBase
    {
        /// <summary>
        /// The control id is the field name, the same id used for EvviviaField's ControlId.
        /// </summary>
        private string Id => Field.Name;
        [Parameter] public ImportFieldTextboxViewModel Field { get; set; }
        [Parameter] public ImportFieldsViewModel FieldsVm { get; set; }
        [Parameter] public string Label { get; set; }
        [Parameter] public string TextAlignment { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public bool AddMargins { get; set; } = false;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// The checks run in priority order: read-only wins over selection, and selection wins over
        /// validity. For example, a read-only field that is also invalid gets only the text-align
        /// rule, with no border or margin.
        /// </summary>
        public string Style
        {
            get
            {
                if (Field.IsReadOnly)
                    return $"text-align: {TextAlignment};";

                // Selected fields get a blue border regardless of IsValid.
                if (Field.IsSelection)
                    return $"text-align: {TextAlignment}; border: 1px solid #5A8DEE; margin-right: 8px;";


                // Invalid fields get a red border and valid ones a green border. A null
                // TextAlignment yields an empty text-align value.
                if (!Field.IsValid)
                    return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Red;";

                return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Green;";
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaField>(0);
            builder.AddComponentParameter(1, "Label", Field.Field.Name);
            builder.AddComponentParameter(2, "ControlId", Field.Name);
            builder.AddComponentParameter(3, "Error", Field.ErrDescription);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<EvviviaTextInput>(5);
                content.AddComponentParameter(6, "ReadOnly", Field.IsReadOnly);
                content.AddComponentParameter(7, "UpdateOn", EvviviaUpdateOn.Input);
                content.AddComponentParameter(8, "autocomplete", "off");
                content.AddComponentParameter(9, "spellcheck", "false");
                content.AddComponentParameter(10, "Value", Field.Value);
                // Writes the text as given and does not recompute IsValid or ErrDescription here.
                // This component re-renders because it is the callback's receiver.
                content.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Field.Value = value; }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private async void FocusIn(FocusEventArgs args)
        {
        }
        private void KeyUp(KeyboardEventArgs args)
        {
        }
    }
}

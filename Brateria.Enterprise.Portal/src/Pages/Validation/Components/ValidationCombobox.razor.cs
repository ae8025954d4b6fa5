using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    /// <summary>
    /// Represents the validation combobox component.
    /// </summary>
    [Authorize]
    public class ValidationCombobox : ComponentBase
    {
        /// <summary>
        /// Gets or sets the field to hold in the combobox.
        /// </summary>
        [Parameter]
        public FieldComboboxViewModel Field { get; set; } = null!;
        
        /// <summary>
        /// Gets or sets the parent view model.
        /// </summary>
        [Parameter]
        public BaseFieldsViewModel FieldsVm { get; set; } = null!;

        /// <summary>
        /// Gets or sets the alignment of the text to the left, right or center.
        /// </summary>
        [Parameter]
        public string TextAlignment { get; set; } = null!;

        [Parameter]
        public string? Label { get; set; }

        [Parameter]
        public string? Class { get; set; }

        [Parameter]
        public bool AddMargins { get; set; }

        /// <summary>
        /// Builds the markup of the combobox field.
        /// </summary>
        /// <param name="builder">the render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fieldcontainer " + (AddMargins ? "fieldcontainermargins" : ""));
            // The focus handler sits on the wrapper div, so focus anywhere inside the field
            // selects it.
            builder.AddAttribute(2, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, FocusIn));
            builder.OpenComponent<EvviviaField>(3);
            builder.AddComponentParameter(4, "Label", Label ?? Field.Name);
            builder.AddComponentParameter(5, "ControlId", Field.Name);
            builder.AddComponentParameter(6, "Error", Field.ErrDescription);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<EvviviaCombobox<string>>(8);
                // Both the option text and the value are the display text, so the selection is
                // stored as DisplayValue. Items with equal DisplayValue cannot be told apart.
                childBuilder.AddComponentParameter(9, "Options", PortalOptions.From<ValidationListItem, string>(
                    (IEnumerable<ValidationListItem>)Field.Items,
                    item => item.DisplayValue,
                    item => item.DisplayValue));
                childBuilder.AddComponentParameter(10, "Disabled", Field.IsReadOnly);
                // Enter is handled on key up.
                childBuilder.AddComponentParameter(11, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
                childBuilder.AddComponentParameter(12, "Value", Field.SelectedDisplayValue);
                childBuilder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    Field.SelectedDisplayValue = value;
                }));
                childBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        
        /// <summary>
        /// Executes when the textbox is focused in on.
        /// </summary>
        /// <param name="args"></param>
        private void FocusIn(FocusEventArgs args)
        {
            if (Field.IsReadOnly == false)
            {
                Field.Parent!.SelectedField = Field;
                // Only this component re-renders on selection. The rest of the fields region is
                // not refreshed here.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Executes when the keys value is changed.
        /// </summary>
        private void KeyDown(KeyboardEventArgs args)
        {
            if (Field.IsReadOnly == false)
            {
                if (args.Key == "Enter")
                {
                    // This validates the field last focused, which FocusIn sets to this one. The
                    // validation task is not awaited, and nothing is re-rendered afterwards.
                    FieldsVm.SelectedField!.IsModified = true;
                    FieldsVm.SelectedField?.ValidateField(FieldsVm.DocProcess, true);
                }
            }
        }
    }
}

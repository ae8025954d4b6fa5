/*
 * Renders a labelled checkbox inside an EvviviaField, bound two-way to a FieldCheckboxViewModel's
 * BoolValue, with the field's error description shown by the field wrapper. Focusing an editable
 * checkbox makes it the parent's SelectedField and refreshes the Fields region. Pressing Enter
 * confirms the document review, then validates the selected field and refreshes Documents and
 * Actions, or moves to the next field when nothing is selected. Escape hides the lookup dialog. A
 * read-only field renders disabled, and its focus and key handlers do nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    /// <summary>
    /// Represents the validation checkbox component.
    /// </summary>
    [Authorize]
    public class ValidationCheckBox : ComponentBase
    {
        private string Id => Field.Name;

        /// <summary>
        /// Gets or sets the field to hold in the checkbox.
        /// </summary>
        [Parameter]
        public FieldCheckboxViewModel Field { get; set; } = null!;

        /// <summary>
        /// Gets or sets the parent view model.
        /// </summary>
        [Parameter]
        public BaseFieldsViewModel FieldsVm { get; set; } = null!;

        /// <summary>
        /// Gets or sets the label of the field.
        /// </summary>
        [Parameter]
        public string? Label { get; set; }

        /// <summary>
        /// Gets or sets the alignment of the text to the left, right or center.
        /// </summary>
        [Parameter]
        public string TextAlignment { get; set; } = null!;
        
        [Parameter]
        public string? Class { get; set; }

        [Parameter]
        public bool AddMargins { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// Style picks a style by precedence: read-only gets only alignment, then selection gets a
        /// blue border, then modified or invalid gets red, and otherwise green. A selected field
        /// that is also invalid therefore stays blue.
        /// </summary>
        public string Style
        {
            get
            {
                if (Field.IsReadOnly)
                {
                    return $"text-align: {TextAlignment};";
                } 
                
                if (Field.IsSelection)
                {
                    return $"text-align: {TextAlignment}; border: 1px solid #5A8DEE; margin-right: 8px;";
                }

                if (Field.IsModified || !Field.IsValid)
                {
                    return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Red;";
                }

                return $"text-align: {TextAlignment}; margin-right: 8px; border: 1px solid Green;";
            }
        }

        /// <summary>
        /// Builds the markup of the checkbox field.
        /// </summary>
        /// <param name="builder">the render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fieldcontainer " + (AddMargins ? "fieldcontainermargins" : ""));
            builder.OpenComponent<EvviviaField>(2);
            builder.AddComponentParameter(3, "Class", "portal-inline-field");
            // When no Label is given, the field name is shown instead.
            builder.AddComponentParameter(4, "Label", Label ?? Field.Name);
            builder.AddComponentParameter(5, "ControlId", Field.Name);
            builder.AddComponentParameter(6, "Error", Field.ErrDescription);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<EvviviaCheckbox>(8);
                childBuilder.AddComponentParameter(9, "Disabled", Field.IsReadOnly);
                // Focus and key-up handlers are passed to EvviviaCheckbox as parameters rather
                // than as attributes on a wrapper element.
                childBuilder.AddComponentParameter(10, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, FocusIn));
                childBuilder.AddComponentParameter(11, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyUp));
                childBuilder.AddComponentParameter(12, "Value", Field.BoolValue);
                childBuilder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
                {
                    // Toggling writes straight into the view model, so BoolValue is current before
                    // any Enter validation reads it.
                    Field.BoolValue = value;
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
        private async void FocusIn(FocusEventArgs args)
        {
            if (Field.IsReadOnly == false)
            {
                // Field.Parent must be set; the SelectedField stored here is what KeyUp later
                // reads from FieldsVm.
                Field.Parent!.SelectedField = Field;
                Field.Parent.BaseParent.StateHasChanged(ViewRegions.Fields);
            }
        }

        /// <summary>
        /// Executes when the keys value is changed.
        /// </summary>
        /// <param name="args">Keyvalue of the key that was released.</param>
        private async void KeyUp(KeyboardEventArgs args)
        {
            if (Field.IsReadOnly == false)
            {
                if (args.Key == "Enter")
                {
                    // Any Enter on an editable checkbox marks the current document's review as
                    // confirmed, whether or not a field is selected.
                    if (FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed == false)
                    {
                        FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed = true;
                    }

                    if (FieldsVm.SelectedField != null)
                    {
                        // The field is flagged as modified before validation, and Style uses that
                        // flag for its red border.
                        FieldsVm.SelectedField.IsModified = true;
                        // Validation is awaited so the Documents and Actions regions re-render
                        // with its result.
                        await FieldsVm.SelectedField?.ValidateField(FieldsVm.DocProcess, true)!;
                        FieldsVm.BaseParent.StateHasChanged(ViewRegions.Documents);
                        FieldsVm.BaseParent.StateHasChanged(ViewRegions.Actions);
                    }
                    else
                    {
                        // With no selected field, Enter moves focus on to the next field instead
                        // of validating.
                        await FieldsVm?.MoveToNextField()!;
                    }
                }
                else if (args.Key == "Escape")
                {
                    // Escape hides the lookup through BaseParent and re-renders only the
                    // LookupDialog region.
                    FieldsVm.BaseParent.IsLookupVisible = false;
                    FieldsVm.BaseParent.StateHasChanged(ViewRegions.LookupDialog);
                }
            }
        }
    }
}

/*
 * Renders an editable text field inside a labeled field container, with an optional training
 * button, and turns focus and key presses into changes on the field's parent view models. Focusing
 * an editable field makes it the parent's selected field and refreshes the fields region. Enter
 * marks the current document's review as confirmed. It then validates the selected field and
 * refreshes the documents and actions regions, or moves to the next field when nothing is
 * selected. Escape hides the lookup dialog. Focus handling goes through Field.Parent, while key
 * handling goes through the FieldsVm parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using System;





namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class ValidationTextBox : ComponentBase
    {
        /// <summary>
        /// Required: Id, Style, rendering and both handlers dereference it, so a null Field throws
        /// on first use.
        /// </summary>
        [Parameter] public FieldTextboxViewModel Field { get; set; }
        /// <summary>
        /// Only KeyUp reads this; Enter dereferences BaseParent.CurrentDocument.Document, so that
        /// whole chain must be set.
        /// </summary>
        [Parameter] public BaseFieldsViewModel FieldsVm { get; set; }

        /// <summary>
        /// When null, the label falls back to Field.Name.
        /// </summary>
        [Parameter] public string Label { get; set; }
        /// <summary>
        /// Inserted as-is into every Style result; a null value yields "text-align: ;".
        /// </summary>
        [Parameter] public string TextAlignment { get; set; }
        [Parameter] public string Class { get; set; }

        /// <summary>
        /// When false, the class attribute is "fieldcontainer " with a trailing space.
        /// </summary>
        [Parameter] public bool AddMargins { get; set; }

        /// <summary>
        /// Gets the ID of the field
        /// </summary>
        private string Id
        {
            get { return Field.Name; }
        }

        /// <summary>
        /// Checks run in precedence order: read-only, then selection, then modified or invalid,
        /// then valid. For example, with TextAlignment "right", a read-only field that is also
        /// invalid gets only "text-align: right;" with no border.
        /// </summary>
        public string Style
        {
            get
            {
                if (this.Field.IsReadOnly)
                    return "text-align: " + TextAlignment + ";";

                if (this.Field.IsSelection)
                    return "text-align: " + TextAlignment + "; border: 1px solid #5A8DEE; margin-right: 8px;";

                // A modified field gets the red border even when valid; green needs both
                // unmodified and valid.
                if (this.Field.IsModified || !Field.IsValid)
                    return "text-align: " + TextAlignment + "; margin-right: 8px; border: 1px solid Red;";

                return "text-align: " + TextAlignment + "; margin-right: 8px; border: 1px solid Green;";
            }
        }

        /// <summary>
        /// Builds an outer div, then the field container with label, control id and error text,
        /// then an actions div holding the text input and the optional button. The fixed sequence
        /// numbers identify each frame when renders are compared.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "fieldcontainer " + (AddMargins ? "fieldcontainermargins" : ""));  __builder.OpenComponent<global::Brateria.Components.Components.EvviviaField.EvviviaField>(2);
    __builder.AddComponentParameter(3, "Label", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Label ?? Field.Name));
    __builder.AddComponentParameter(4, "ControlId", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Field.Name));
    __builder.AddComponentParameter(5, "Error", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Field.ErrDescription));
    __builder.AddComponentParameter(6, "ChildContent", (object)(global::Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) => {
                        __builder2.OpenElement(7, "div");
                        __builder2.AddAttribute(8, "class", "portal-field-actions");
                        __builder2.OpenComponent<global::Brateria.Components.Components.EvviviaTextInput.EvviviaTextInput>(9);
    __builder2.AddComponentParameter(10, "ReadOnly", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(Field.IsReadOnly));
    __builder2.AddComponentParameter(11, "UpdateOn", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brateria.Components.Styles.EvviviaUpdateOn>(global::Brateria.Components.Styles.EvviviaUpdateOn.Input));
    __builder2.AddComponentParameter(12, "autocomplete", (object)"off");
    __builder2.AddComponentParameter(13, "spellcheck", (object)"false");
    __builder2.AddComponentParameter(14, "onfocusin", (object)global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.FocusEventArgs>((object)this, FocusIn));
    __builder2.AddComponentParameter(15, "onkeyup", (object)global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>((object)this, KeyUp));
    __builder2.AddComponentParameter(16, "Value", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Field.Value));
    // Typed text is written straight into Field.Value; no validation happens here, only on Enter.
    __builder2.AddComponentParameter(17, "ValueChanged", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>((object)this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => Field.Value = __value, Field.Value))));
    __builder2.CloseComponent();
                        // The button appears only for trainable fields; clicking it calls
                        // UpdateTrainingIndicator, and its tooltip comes from the field.
                        if (Field.IsTrainable)
                        {
                            __builder2.OpenElement(18, "button");
                            __builder2.AddAttribute(19, "class", "iconbutton");
                            __builder2.AddAttribute(20, "title", Field.TrainingIndicatorToolTip);
                            __builder2.AddAttribute(21, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { Field.UpdateTrainingIndicator(); }));
                            __builder2.AddMarkupContent(22, "<svg class=\"icon\"><use xlink:href=\"#icon-train\"></use></svg>");
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }
                ));
    __builder.CloseComponent();
                    __builder.CloseElement();
        }

        /// <summary>
        /// Read-only fields are ignored, so they can never become the selected field.
        /// </summary>
        private async void FocusIn(FocusEventArgs args)
        {
            if (this.Field.IsReadOnly == false)
            {
                this.Field.Parent.SelectedField = this.Field; //Tell the parent modal component
                // Refreshes the fields region so each field's Style reflects the new selection.
                this.Field.Parent.BaseParent.StateHasChanged(ViewRegions.Fields);
            }
        }

        private async void KeyUp(KeyboardEventArgs args)
        {
            if (this.Field.IsReadOnly == false)
            {
                if (args.Key == "Enter")
                {
                    // Set on the first Enter and never cleared by this handler.
                    if(this.FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed == false)
                    {
                        this.FieldsVm.BaseParent.CurrentDocument.Document.IsDocReviewConfirmed = true;
                    }

                    // Acts on FieldsVm.SelectedField, which may be a different field from this
                    // one.
                    if (FieldsVm.SelectedField != null)
                    {
                        // Marked modified before validation, so the field keeps the red border
                        // until IsModified changes again.
                        this.FieldsVm.SelectedField.IsModified = true;
                        await this.FieldsVm.SelectedField?.ValidateField(this.FieldsVm.DocProcess, true);
                        this.FieldsVm.BaseParent.StateHasChanged(ViewRegions.Documents);
                        this.FieldsVm.BaseParent.StateHasChanged(ViewRegions.Actions);

                    }
                    else
                    {
                        // With no selected field, Enter advances to the next field instead of
                        // validating.
                        await this.FieldsVm?.MoveToNextField();
                    }


                }
                else if (args.Key == "Escape")
                {
                    // Hides the lookup whether or not it is showing, then refreshes only the
                    // lookup region.
                    this.FieldsVm.BaseParent.IsLookupVisible = false;
                    this.FieldsVm.BaseParent.StateHasChanged(ViewRegions.LookupDialog);
                }
            }
        }

        [Inject] IJSRuntime JSRuntime { get; set; }


    }
}

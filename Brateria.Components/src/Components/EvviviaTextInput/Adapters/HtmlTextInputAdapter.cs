using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaTextInput.Adapters;

/// <summary>
/// The reference input adapter: a plain <c>input</c>, or a <c>textarea</c>
/// when <see cref="EvviviaTextInputModel.Multiline"/> is set. Everything about
/// how the field commits its value (its commit event, whether a commit
/// attempt is suppressed) is read off the engine-owned
/// <see cref="EvviviaTextInputModel.UpdateOn"/> so this adapter can never
/// disagree with the model's commit rule.
/// </summary>
public class HtmlTextInputAdapter : ComponentBase, IEvviviaAdapter<EvviviaTextInputModel>
{
    /// <summary>
    /// This is captured only on the single-line input. The clear button exists only on that path,
    /// so the reference is set whenever HandleClearAsync runs.
    /// </summary>
    private ElementReference _inputElement;


    [Parameter]
    public EvviviaTextInputModel Model { get; set; } = null!;


    /// <summary>
    /// Null rather than "false", so a valid field renders no aria-invalid attribute at all.
    /// </summary>
    private string? AriaInvalid => Model.IsInvalid ? "true" : null;


    /// <summary>
    /// Each handler is tied to its own event kind and compared against Model.UpdateOn inside
    /// EvviviaUpdateOnHandlers.Live. Both the input and the textarea reuse these two, so they share
    /// one commit rule.
    /// </summary>
    private EventCallback<ChangeEventArgs> OnInputHandler =>
        EvviviaUpdateOnHandlers.Live(EvviviaUpdateOn.Input, Model.UpdateOn, this, CommitAsync);


    private EventCallback<ChangeEventArgs> OnChangeHandler =>
        EvviviaUpdateOnHandlers.Live(EvviviaUpdateOn.Change, Model.UpdateOn, this, CommitAsync);


    private bool IconAtStart => Model.IconPlace == IconPlace.Start;


    // Only the single-line text field ever shows the clear button: a textarea
    // is multi-line by nature, so Clearable is simply not offered there
    // rather than checked separately at every call site. The engine
    // (EvviviaTextInput) keeps this off for Multiline too, so this check is a
    // backstop for a caller building a model by hand.
    private bool ShowsClear => Model.Clearable && !Model.Multiline;


    // Only the button is left out while the field is empty; the wrapper and
    // the clearable padding stay, so the trailing inset space is reserved up
    // front and the text doesn't shift once the button appears.
    private bool ClearVisible => ShowsClear && !Model.Disabled && !Model.ReadOnly && !string.IsNullOrEmpty(Model.Value);


    private string WrapClass => Model.Disabled ? "evvivia-input-wrap evvivia-input-wrap--disabled" : "evvivia-input-wrap";


    private string IconClass => IconAtStart ? "evvivia-input-wrap__icon evvivia-input-wrap__icon--start" : "evvivia-input-wrap__icon evvivia-input-wrap__icon--end";


    // The input itself keeps EvviviaInputClass.Box (padding/fill), with its own
    // --icon-*/--clearable modifiers so the text clears a neighbouring inset
    // icon or clear button; without those, the box padding alone would let
    // the text run under both.
    private string BoxClass => EvviviaInputClass.Box(Model.Light, Model.ReadOnly);


    /// <summary>
    /// Null entries are dropped before joining. For example, an end icon on a clearable field gives
    /// "&lt;box classes&gt; evvivia-input--icon-end evvivia-input--clearable".
    /// </summary>
    private string InputClass => string.Join(" ",
        new[]
        {
            BoxClass,
            Model.Icon.HasValue ? (IconAtStart ? "evvivia-input--icon-start" : "evvivia-input--icon-end") : null,
            ShowsClear ? "evvivia-input--clearable" : null,
        }.Where(className => className is not null));


    /// <summary>
    /// This fragment is shared by the wrapped and unwrapped paths, so both render an identical
    /// input element.
    /// </summary>
    private RenderFragment Input => builder =>
    {
        builder.OpenElement(35, "input");
        // Captured attributes go first so the explicit attributes below win on a name clash,
        // because later attributes override earlier ones.
        builder.AddMultipleAttributes(36, Model.AdditionalAttributes);
        builder.AddAttribute(37, "id", Model.InputId);
        builder.AddAttribute(38, "class", InputClass);
        builder.AddAttribute(39, "type", Model.Type.GetValue());
        builder.AddAttribute(40, "placeholder", Model.Placeholder);
        builder.AddAttribute(41, "value", Model.Value);
        // A null MaxLength omits the attribute, and false disabled, readonly and required values
        // are left off too.
        builder.AddAttribute(42, "maxlength", Model.MaxLength);
        builder.AddAttribute(43, "disabled", Model.Disabled);
        builder.AddAttribute(44, "readonly", Model.ReadOnly);
        builder.AddAttribute(45, "required", Model.Required);
        builder.AddAttribute(46, "aria-label", Model.AriaLabel);
        builder.AddAttribute(47, "aria-describedby", Model.DescribedBy);
        builder.AddAttribute(48, "aria-invalid", AriaInvalid);
        builder.AddAttribute(49, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputHandler));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChangeHandler));
        builder.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Model.OnKeyDown));
        builder.AddElementReferenceCapture(52, element => _inputElement = element);
        builder.CloseElement();
    };


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A textarea gets no wrapper, icon or clear button, and uses the plain box class without
        // the icon or clearable modifiers.
        if (Model.Multiline)
        {
            builder.OpenElement(0, "textarea");
            builder.AddMultipleAttributes(1, Model.AdditionalAttributes);
            builder.AddAttribute(2, "id", Model.InputId);
            builder.AddAttribute(3, "class", BoxClass);
            builder.AddAttribute(4, "placeholder", Model.Placeholder);
            builder.AddAttribute(5, "value", Model.Value);
            builder.AddAttribute(6, "rows", Model.Rows);
            builder.AddAttribute(7, "maxlength", Model.MaxLength);
            builder.AddAttribute(8, "disabled", Model.Disabled);
            builder.AddAttribute(9, "readonly", Model.ReadOnly);
            builder.AddAttribute(10, "required", Model.Required);
            builder.AddAttribute(11, "aria-label", Model.AriaLabel);
            builder.AddAttribute(12, "aria-describedby", Model.DescribedBy);
            builder.AddAttribute(13, "aria-invalid", AriaInvalid);
            builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputHandler));
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChangeHandler));
            builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Model.OnKeyDown));
            builder.CloseElement();
            return;
        }

        // The test uses ShowsClear, not ClearVisible, so the wrapper and its padding stay in place
        // while the field is empty.
        if (Model.Icon.HasValue || ShowsClear)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", WrapClass);

            if (Model.Icon is { } icon)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", IconClass);
                builder.AddAttribute(21, "aria-hidden", "true");
                builder.OpenComponent<EvviviaIconView>(22);
                builder.AddComponentParameter(23, "Icon", icon);
                builder.AddComponentParameter(24, "Size", EvviviaIconSize.Medium);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // DOM order is always icon, input, clear button, whichever IconPlace is chosen. The
            // icon's side comes only from IconClass, and keyboard focus reaches the input before
            // the clear button.
            builder.AddContent(25, Input);

            if (ClearVisible)
            {
                builder.OpenElement(26, "button");
                // An explicit button type keeps the clear button from submitting an enclosing
                // form, since a button's default type is submit.
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "evvivia-input-wrap__clear");
                builder.AddAttribute(29, "aria-label", Model.ClearLabel);
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClearAsync));
                builder.OpenComponent<EvviviaIconView>(31);
                builder.AddComponentParameter(32, "Icon", EvviviaIcons.Close);
                builder.AddComponentParameter(33, "Size", EvviviaIconSize.Small);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.AddContent(34, Input);
        }
    }


    /// <summary>
    /// A null event value is committed as an empty string, never as null.
    /// </summary>
    private Task CommitAsync(ChangeEventArgs args) =>
        Model.ValueChanged.InvokeAsync(args.Value?.ToString() ?? string.Empty);


    /// <summary>
    /// Commit first, then focus. Once the parent feeds back an empty Value, ClearVisible turns
    /// false and the button is removed, so moving focus to the input keeps it from being lost with
    /// the button.
    /// </summary>
    private async Task HandleClearAsync()
    {
        await Model.ValueChanged.InvokeAsync(string.Empty);
        await _inputElement.FocusAsync();
    }
}

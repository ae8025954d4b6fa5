using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaSwitch;

/// <summary>
/// Toggle control for immediate on/off state, rendering an
/// <c>&lt;button role="switch"&gt;</c> with <c>aria-checked</c>.
/// </summary>
/// <remarks>
/// <para>
/// Native interactive element: focusable by default and toggled by a
/// button click, which the browser also raises for Space and Enter.
/// </para>
/// <para>
/// Generated-ID plus <c>aria-label</c>/<c>aria-describedby</c> attributes in
/// place of a plain <c>label for=</c> relationship: <c>aria-label</c> provides
/// the accessible name for assistive technology.
/// </para>
/// <para>
/// Inside an <c>EvviviaField</c> (a cascaded <c>EvviviaFieldContext</c>), the field
/// supplies the control's <c>id</c> (its <c>for=</c> target),
/// <c>aria-describedby</c> (hint/error text ids), <c>aria-invalid</c>/
/// <c>aria-required</c>, the disabled state and the accessible name (its
/// wired label) automatically.
/// </para>
/// </remarks>
public class EvviviaSwitch : ComponentBase
{
    /// <summary>Cascaded wiring from an enclosing <c>EvviviaField</c>, if any.</summary>
    [CascadingParameter]
    private EvviviaFieldContext? Field { get; set; }


    /// <summary>
    /// This id is created once per instance, so it stays the same across renders. The parent cannot
    /// set it; the id actually rendered is Wiring.ControlId.
    /// </summary>
    private readonly string _id = $"evvivia-switch-{Guid.NewGuid():N}";


    /// <summary>
    /// These are attribute names this component sets on the button itself. They are passed to
    /// EvviviaAttributes.Guard together with AdditionalAttributes.
    /// </summary>
    private static readonly string[] Reserved =
    {
        "id", "class", "type", "role", "disabled", "aria-checked",
        "aria-label", "aria-describedby",
    };


    [Parameter]
    public bool Value { get; set; }


    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }


    [Parameter]
    public bool Disabled { get; set; }


    [Parameter]
    public Size Size { get; set; } = Size.Medium;


    [Parameter]
    public string? Label { get; set; }


    [Parameter]
    public string? Class { get; set; }


    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }


    private IReadOnlyDictionary<string, object>? GuardedAttributes =>
        EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaSwitch), Reserved);


    /// <summary>
    /// Label is offered as the accessible name, and the enclosing field's wiring can replace it.
    /// </summary>
    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, _id, Label, Disabled);


    private bool IsDisabled => Wiring.IsDisabled;


    private string? AccessibleName => Wiring.AriaLabel;


    private string? AriaRequired => Wiring.AriaRequired;


    private string? AriaInvalid => Wiring.AriaInvalid;


    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-switch",
        $"evvivia-switch--{Size.GetValue()}",
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));


    /// <summary>
    /// This rechecks the disabled state on top of the native disabled attribute. It only requests
    /// the inverse of Value; aria-checked changes only once the parent passes the new Value back.
    /// </summary>
    private Task ToggleAsync() => IsDisabled ? Task.CompletedTask : ValueChanged.InvokeAsync(!Value);


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // Splatted first so the explicit attributes below override any clash.
        builder.AddMultipleAttributes(1, GuardedAttributes);
        // An explicit button type keeps a toggle from submitting an enclosing form.
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "role", "switch");
        builder.AddAttribute(4, "id", Wiring.ControlId);
        builder.AddAttribute(5, "class", CssClass);
        // Always written out as "true" or "false", never omitted, because a switch role requires
        // aria-checked.
        builder.AddAttribute(6, "aria-checked", Value ? "true" : "false");
        builder.AddAttribute(7, "aria-label", AccessibleName);
        builder.AddAttribute(8, "aria-describedby", Wiring.DescribedBy);
        builder.AddAttribute(9, "aria-invalid", AriaInvalid);
        builder.AddAttribute(10, "aria-required", AriaRequired);
        builder.AddAttribute(11, "disabled", IsDisabled);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        // The thumb is static markup; its on/off position comes from CSS keyed on aria-checked or
        // the button's state.
        builder.AddMarkupContent(13, "<span class=\"evvivia-switch__thumb\"></span>");
        builder.CloseElement();
    }
}

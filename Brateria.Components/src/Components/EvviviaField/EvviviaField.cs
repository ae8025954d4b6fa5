/*
 * Wraps a form control with a label, an optional help line and an optional error message, and
 * shares the control's accessibility wiring with its children through a cascading
 * EvviviaFieldContext. The label, help and error ids are all derived from ControlId, and
 * DescribedBy joins whichever of help and error are currently shown. After rendering, the
 * component passes DescribedBy, the error state and the required state to EvviviaFormsInterop
 * together with the captured container, skipping the call when nothing relevant changed.
 * EvviviaFieldWiring lets a control resolve its id, labelling and states from that context, or
 * from its own values when no field encloses it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Extensions;
using Brateria.Components.Interop;

namespace Brateria.Components.Components.EvviviaField;

public class EvviviaField : ComponentBase
{

    private ElementReference _container;
    /// <summary>
    /// This holds the last signature sent through the interop and stays null until the first render
    /// applies one.
    /// </summary>
    private string? _appliedSignature;

    [Inject] private EvviviaFormsInterop Interop { get; set; } = null!;

    [Parameter] public string? Help { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public bool Optional { get; set; }
    [Parameter] public bool Disabled { get; set; }

    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// The initializer runs per instance, so each field gets its own 32-hex-digit id unless the
    /// caller supplies one.
    /// </summary>
    [Parameter] public string ControlId { get; set; } = $"evvivia-field-{Guid.NewGuid():N}";

    [Parameter] public string? Class { get; set; }

    private bool HasError => !string.IsNullOrWhiteSpace(Error);

    private string HelpId => ControlId + "-help";

    private string ErrorId => ControlId + "-error";

    private string LabelId => ControlId + "-label";

    /// <summary>
    /// For example, ControlId "name" with Help set and an error gives "name-help name-error", and
    /// with neither the result is null rather than an empty string.
    /// </summary>
    private string? DescribedBy
    {
        get
        {
            var ids = new[]
            {
                string.IsNullOrWhiteSpace(Help) ? null : HelpId,
                HasError ? ErrorId : null
            }.Where(id => id is not null).ToList();

            return ids.Count == 0 ? null : string.Join(' ', ids);
        }
    }

    /// <summary>
    /// Each access builds a new context from the current parameters, so every render cascades fresh
    /// values.
    /// </summary>
    private EvviviaFieldContext Context => new()
    {
        ControlId = ControlId,
        LabelId = LabelId,
        DescribedBy = DescribedBy,
        IsInvalid = HasError,
        IsRequired = Required,
        IsDisabled = Disabled
    };

    // Focuses the wrapped control. Bound to the label's onclick.
    private Task FocusControlAsync() => Interop.FocusControlAsync(_container);

    /// <summary>
    /// For example, with Error set and Class "wide" this yields "evvivia-field evvivia-field--error
    /// wide".
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-field",
        HasError ? "evvivia-field--error" : null,
        Disabled ? "evvivia-field--disabled" : null,
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Apply aria-* to the control after every render, but only touch
        // the DOM when the wiring actually changed.
        var signature = $"{DescribedBy}|{HasError}|{Required}";
        if (!firstRender && signature == _appliedSignature)
        {
            return;
        }

        // The signature is stored before the await, so a render that arrives while the call is
        // pending and has the same values returns early.
        _appliedSignature = signature;

        await Interop.ApplyFieldAriaAsync(_container, DescribedBy, HasError, Required);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddElementReferenceCapture(2, element => _container = element);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "evvivia-field__label");
        builder.AddAttribute(5, "id", LabelId);
        builder.AddAttribute(6, "for", ControlId);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusControlAsync));
        builder.AddContent(8, Label);
        if (Optional)
        {
            builder.OpenElement(9, "em");
            builder.AddAttribute(10, "class", "evvivia-field__optional");
            builder.AddContent(11, "Optioneel");
            builder.CloseElement();
        }
        if (Required)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "evvivia-field__required");
            // The asterisk is visual only, and required state reaches assistive technology through
            // the interop call after render.
            builder.AddAttribute(14, "aria-hidden", "true");
            builder.AddContent(15, "*");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The inner fragment places ChildContent inside the CascadingValue, so the wrapped control
        // can read the context.
        builder.OpenComponent<CascadingValue<EvviviaFieldContext>>(16);
        builder.AddComponentParameter(17, "Value", Context);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(inner => inner.AddContent(19, ChildContent)));
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(Help))
        {
            builder.OpenElement(20, "small");
            builder.AddAttribute(21, "class", "evvivia-field__help");
            builder.AddAttribute(22, "id", HelpId);
            builder.AddContent(23, Help);
            builder.CloseElement();
        }

        if (HasError)
        {
            builder.OpenElement(24, "small");
            builder.AddAttribute(25, "class", "evvivia-field__error");
            builder.AddAttribute(26, "id", ErrorId);
            // The alert role makes the error text announce itself when it appears.
            builder.AddAttribute(27, "role", "alert");
            builder.AddContent(28, Error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

/// <summary>
/// Immutable snapshot of one field's wiring, and ControlId and LabelId must be set when it is
/// created because they are required.
/// </summary>
public sealed class EvviviaFieldContext
{
    public required string ControlId { get; init; }
    public required string LabelId { get; init; }
    public string? DescribedBy { get; init; }
    public bool IsInvalid { get; init; }
    public bool IsRequired { get; init; }
    public bool IsDisabled { get; init; }
}

/// <summary>
/// How a form control should be wired up, derived either from an enclosing
/// <see cref="EvviviaField"/> or from its own parameters.
/// </summary>
internal readonly record struct EvviviaFieldWiring(
    string ControlId,
    string? LabelledBy,
    string? AriaLabel,
    string? DescribedBy,
    bool IsInvalid,
    bool IsRequired,
    bool IsDisabled)
{
    /// <summary>
    /// With an enclosing field, its ids, description and states win, and ariaLabel is dropped
    /// because LabelledBy already names the control. Without a field, fallbackId and ariaLabel are
    /// used, LabelledBy and DescribedBy are null, and invalid and required are false. Disabled is
    /// true if either the argument or the field says so.
    /// </summary>
    public static EvviviaFieldWiring Resolve(
        EvviviaFieldContext? field,
        string fallbackId,
        string? ariaLabel = null,
        bool disabled = false) => new(
            field?.ControlId ?? fallbackId,
            field?.LabelId,
            field is null ? ariaLabel : null,
            field?.DescribedBy,
            field?.IsInvalid ?? false,
            field?.IsRequired ?? false,
            disabled || (field?.IsDisabled ?? false));
    

    // aria-* attributes are omitted (null) for the negative state rather than
    // set to "false", per the standard ARIA pattern.
    public string? AriaInvalid => IsInvalid ? "true" : null;
    public string? AriaRequired => IsRequired ? "true" : null;
}

using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaDatePicker;

/// <summary>
/// Picks a calendar date. The value, bounds and field wiring are resolved here, and drawing is left
/// to the provider's adapter.
/// </summary>
public class EvviviaDatePicker : ComponentBase
{
    /// <summary>
    /// The element <c>id</c>. Defaults to an <c>evvivia-datepicker-&lt;guid&gt;</c> minted per instance.
    /// </summary>
    [Parameter]
    public string InputId { get; set; } = $"evvivia-datepicker-{Guid.NewGuid():N}";

    [Inject]
    private IEvviviaUiProvider UiProvider { get; set; } = null!;

    [CascadingParameter] private EvviviaFieldContext? Field { get; set; }

    /// <summary>
    /// Mutes the picker and drops it from the tab order.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// The bound selected date.
    /// </summary>
    [Parameter]
    public DateOnly? BoundDate { get; set; }

    /// <summary>
    /// Raised with the picked date, or <c>null</c> when the user clears the value.
    /// </summary>
    [Parameter]
    public EventCallback<DateOnly?> BoundDateChanged { get; set; }

    /// <summary>
    /// The earliest selectable day. Defaults to ten years before today, resolved at
    /// render time rather than captured - a window built once at first render goes
    /// stale the moment the app stays open past midnight.
    /// </summary>
    [Parameter]
    public DateTime? Min { get; set; }

    /// <summary>
    /// The latest selectable day. Defaults to ten years after today, resolved at
    /// render time like <see cref="Min"/>.
    /// </summary>
    [Parameter]
    public DateTime? Max { get; set; }

    /// <summary>
    /// .NET date format the control displays. An HTML <c>input</c> itself is
    /// culture-agnostic, so the native adapter does not use it.
    /// </summary>
    [Parameter]
    public string Format { get; set; } = "dd-MM-yyyy";

    /// <summary>
    /// The control's own width, as a CSS length. <c>auto</c> leaves the control at its
    /// natural size.
    /// </summary>
    [Parameter]
    public string Width { get; set; } = "200px";

    /// <summary>
    /// Attributes captured at this level and forwarded through <see cref="BuildModel"/>'s
    /// <c>AdditionalAttributes</c>, guarded against <see cref="Reserved"/>.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The field wiring, resolved from the cascade and this picker's own parameters.
    /// </summary>
    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, InputId, null, Disabled);

    /// <summary>
    /// Every attribute the adapter writes after spreading <c>AdditionalAttributes</c> -
    /// i.e. every attribute a caller value for would be silently discarded.
    /// </summary>
    private static readonly string[] Reserved =
    [
        "id", "class", "style", "type", "value", "min", "max",
        "disabled", "required", "aria-describedby", "aria-invalid",
    ];

    /// <summary>
    /// The model is rebuilt on every render, so the default window is worked out afresh each time.
    /// It is ten years either side of DateTime.Today at that render.
    /// </summary>
    private EvviviaDatePickerModel BuildModel() => new()
    {
        Date = BoundDate,
        DateChanged = BoundDateChanged,
        InputId = Wiring.ControlId,
        Disabled = Wiring.IsDisabled,
        DescribedBy = Wiring.DescribedBy,
        IsInvalid = Wiring.IsInvalid,
        Required = Wiring.IsRequired,
        Min = Min ?? DateTime.Today.AddYears(-10),
        Max = Max ?? DateTime.Today.AddYears(10),
        Format = Format,
        Width = Width,
        AdditionalAttributes = EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaDatePicker), Reserved),
    };

    /// <summary>
    /// A new model object every render, so the adapter always receives the current wiring and
    /// bounds.
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
    {
        [nameof(IEvviviaAdapter<>.Model)] = BuildModel(),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DynamicComponent>(0);
        // Sequence numbers are constant because the tree shape never varies.
        builder.AddComponentParameter(1, nameof(DynamicComponent.Type), UiProvider.DatePickerAdapter);
        builder.AddComponentParameter(2, nameof(DynamicComponent.Parameters), AdapterParameters);
        builder.CloseComponent();
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaTemporal;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaTimePicker;

/// <summary>
/// A time picker whose widget is rendered by the time picker adapter of the
/// configured UI provider. Inside an
/// <see cref="Brateria.Components.Components.EvviviaField.EvviviaField"/> the
/// control is wired to the field's identity, description and validation state.
/// </summary>
public class EvviviaTimePicker : ComponentBase
{
    /// <summary>
    /// Every name here is set through the model from a parameter or the field wiring. Guard keeps
    /// caller attributes from contradicting those values.
    /// </summary>
    private static readonly string[] Reserved =
        ["id", "class", "style", "type", "value", "min", "max", "step",
         "disabled", "required", "aria-describedby", "aria-invalid"];

    [CascadingParameter] private EvviviaFieldContext? Field { get; set; }

    [Inject] private IEvviviaUiProvider UiProvider { get; set; } = default!;

    /// <summary>
    /// A fresh id is generated for each instance unless the caller supplies one. The field wiring
    /// decides the final control id.
    /// </summary>
    [Parameter] public string InputId { get; set; } = $"evvivia-timepicker-{Guid.NewGuid():N}";

    /// <summary>The CSS width of the widget.</summary>
    [Parameter] public string Width { get; set; } = "160px";

    /// <summary>The picked time.</summary>
    [Parameter] public TimeOnly? Value { get; set; }

    [Parameter] public EventCallback<TimeOnly?> ValueChanged { get; set; }

    /// <summary>The earliest time the widget offers.</summary>
    [Parameter] public TimeOnly? Min { get; set; }

    /// <summary>The latest time the widget offers.</summary>
    [Parameter] public TimeOnly? Max { get; set; }

    /// <summary>Offer second steps instead of the default minute steps.</summary>
    [Parameter] public bool Seconds { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Resolved again on every read, so each BuildModel call reflects the current field state and
    /// Disabled value.
    /// </summary>
    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, InputId, null, Disabled);

    private EvviviaTemporalInputModel BuildModel()
    {
        // Null bounds stay null in the model rather than being converted. Min, Max, Value and Step
        // all use the same Seconds setting, so their wire formats match.
        return new EvviviaTemporalInputModel
        {
            Type = "time",
            Value = TemporalWire.FromTime(Value, Seconds),
            ValueChanged = EventCallback.Factory.Create<string?>(this, CommitAsync),
            Min = Min is null ? null : TemporalWire.FromTime(Min, Seconds),
            Max = Max is null ? null : TemporalWire.FromTime(Max, Seconds),
            Step = TemporalWire.Step(Seconds),
            InputId = Wiring.ControlId,
            Width = Width,
            Disabled = Wiring.IsDisabled,
            DescribedBy = Wiring.DescribedBy,
            IsInvalid = Wiring.IsInvalid,
            Required = Wiring.IsRequired,
            AdditionalAttributes = EvviviaAttributes.Guard(
                AdditionalAttributes, nameof(EvviviaTimePicker), Reserved)
        };
    }

    /// <summary>
    /// The local Value is not updated here. The converted value goes to the parent, which must pass
    /// it back for the widget to show it.
    /// </summary>
    private Task CommitAsync(string? wire) => ValueChanged.InvokeAsync(TemporalWire.ToTime(wire));

    /// <summary>
    /// A new model is built on every render, so the adapter always receives current values. The
    /// adapter component must accept a parameter named "Model".
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object> { ["Model"] = BuildModel() };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The concrete widget type comes from the UI provider at render time. Swapping the
        // provider changes the rendered widget without touching this component.
        builder.OpenComponent<DynamicComponent>(0);
        builder.AddComponentParameter(1, "Type", UiProvider.TimePickerAdapter);
        builder.AddComponentParameter(2, "Parameters", AdapterParameters);
        builder.CloseComponent();
    }
}

using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaTemporal;
using Brateria.Components.Interop;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaDateTimePicker;

/// <summary>
/// Picks a date and time. A Utc value is shown on the reader's wall clock through an offset fetched
/// over interop and turned back into an instant on commit. An Unspecified value passes through
/// unshifted.
/// </summary>
public class EvviviaDateTimePicker : ComponentBase
{
    [Inject] private EvviviaFormsInterop Forms { get; set; } = null!;
    [Inject] private IEvviviaUiProvider UiProvider { get; set; } = null!;

    [CascadingParameter] private EvviviaFieldContext? Field { get; set; }

    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter, EditorRequired] public DateTimeKind Kind { get; set; }
    [Parameter] public DateTime? Min { get; set; }
    [Parameter] public DateTime? Max { get; set; }
    [Parameter] public bool Seconds { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string InputId { get; set; } = $"evvivia-datetimepicker-{Guid.NewGuid():N}";
    [Parameter] public string Width { get; set; } = "260px";
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void OnParametersSet()
    {
        // Runs on every parameter set, so switching Kind to Local after the first render throws as
        // well.
        if (Kind == DateTimeKind.Local)
        {
            throw new InvalidOperationException(
                "EvviviaDateTimePicker does not accept Kind=Local. On a server circuit \"local\" is the server's clock, " +
                "not the reader's, so the value would be right in development and wrong in production. Use Unspecified " +
                "for a wall clock, or Utc for a moment.");
        }
    }

    // ## The offset is a cache, not something we work out here.

    private int? _offsetMinutes;
    /// <summary>
    /// Wire form of the UTC instant that _offsetMinutes was fetched for. A matching key means the
    /// cached offset is reused and no interop call is made.
    /// </summary>
    private string? _offsetFor;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a Utc value needs an offset. With no value there is nothing to convert, and Busy
        // stays false.
        if (Kind != DateTimeKind.Utc || Value is null)
        {
            return;
        }

        string key = TemporalWire.FromDateTime(Value.Value, Seconds)!;

        if (key == _offsetFor)
        {
            return;
        }

        // The key is recorded before the await, so a render that lands while the call is pending
        // does not ask again for the same instant.
        _offsetFor = key;

        int? offset = await Forms.TimezoneOffsetMinutesAsync(key);

        // Render only if it changed.

        if (offset != _offsetMinutes)
        {
            _offsetMinutes = offset;
            // This render runs OnAfterRenderAsync again, but the key is unchanged, so it returns
            // early instead of looping.
            StateHasChanged();
        }
    }

    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, InputId, null, Disabled);

    /// <summary>
    /// True until the first offset arrives, and only for <see cref="DateTimeKind.Utc"/> - the one
    /// kind we cannot draw without it.
    /// </summary>
    private bool Busy => Kind == DateTimeKind.Utc && Value is not null && _offsetMinutes is null;

    /// <summary>
    /// What to hand the adapter: the value on the wall clock, in wire form.
    /// </summary>
    private string? WireValue => TemporalWire.FromDateTime(ToWallClock(Value), Seconds);

    /// <summary>
    /// Bounds are shifted by the same cached offset as the value, so the input compares all three
    /// on one wall clock.
    /// </summary>
    private string? WireMin => Bound(Min);
    private string? WireMax => Bound(Max);

    private string? Bound(DateTime? bound) =>
        bound is null ? null : TemporalWire.FromDateTime(ToWallClock(bound), Seconds);

    /// <summary>
    /// The moment on the wall clock <b>in this picker's zone</b>.
    /// For a <c>Utc</c> value with a known offset that is the instant less the offset; otherwise it is
    /// the value itself. Null in, null out.
    /// </summary>
    private DateTime? ToWallClock(DateTime? moment) =>
        moment is not null && Kind == DateTimeKind.Utc && _offsetMinutes is { } offset
            ? moment.Value.AddMinutes(-offset)
            : moment;

    /// <summary>
    /// The adapter's <c>AdditionalAttributes</c> - the captured set, guarded against <see cref="Reserved"/>,
    /// which the adapter writes itself.
    /// </summary>
    private IReadOnlyDictionary<string, object>? GuardedAttributes =>
        EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaDateTimePicker), Reserved);

    /// <summary>
    /// Like the date picker's set, plus step and aria-busy, which this adapter also writes.
    /// </summary>
    private static readonly string[] Reserved =
    [
        "id", "class", "style", "type", "value", "min", "max", "step",
        "disabled", "required", "aria-describedby", "aria-invalid", "aria-busy",
    ];

    /// <summary>
    /// Built fresh on every render, so Busy and the wall-clock values follow the latest offset.
    /// </summary>
    private EvviviaTemporalInputModel BuildModel() => new()
    {
        Type = "datetime-local",
        Value = WireValue,
        ValueChanged = EventCallback.Factory.Create<string?>(this, CommitAsync),
        Min = WireMin,
        Max = WireMax,
        Step = TemporalWire.Step(Seconds),
        InputId = Wiring.ControlId,
        Width = Width,
        Disabled = Wiring.IsDisabled,
        DescribedBy = Wiring.DescribedBy,
        IsInvalid = Wiring.IsInvalid,
        Required = Wiring.IsRequired,
        Busy = Busy,
        AdditionalAttributes = GuardedAttributes,
    };

    /// <summary>
    /// Turns the input's wall-clock text back into a value. With offset -60, a wall clock of 13:00
    /// goes up as 12:00 UTC, the inverse of ToWallClock's 12:00 UTC shown as 13:00.
    /// </summary>
    private async Task CommitAsync(string? wire)
    {
        // An unparseable value goes up as nothing rather than as a guess.

        if (TemporalWire.ToDateTime(wire) is not { } wallClock)
        {
            await ValueChanged.InvokeAsync(null);
            return;
        }

        // Without Utc no zone is involved: the wall clock goes up unchanged, with its kind forced
        // to Unspecified.
        if (Kind != DateTimeKind.Utc)
        {
            await ValueChanged.InvokeAsync(DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified));
            return;
        }

        // The offset is asked for the entered wall-clock time, not taken from the cache, because a
        // different date can carry a different offset.
        int? offset = await Forms.TimezoneOffsetMinutesAsync(wire!);

        // Nothing is raised here, so the caller keeps its previous value.
        if (offset is null)
        {
            // No offset, so no instant to send: drop the stale offset and
            // re-ask on the next render instead of leaving it in place.

            _offsetMinutes = null;
            // Clearing the key makes the next OnAfterRenderAsync ask again even though Value has
            // not changed.
            _offsetFor = null;
            return;
        }

        // Cache the offset for the instant about to go up, so the re-render that
        // `ValueChanged` triggers does not ask for it again.

        _offsetMinutes = offset;
        // The same key OnAfterRenderAsync derives from the new Value. The cache is hit only if the
        // caller passes that instant back unchanged.
        _offsetFor = TemporalWire.FromDateTime(wallClock.AddMinutes(offset.Value), Seconds);

        await ValueChanged.InvokeAsync(
            DateTime.SpecifyKind(wallClock.AddMinutes(offset.Value), DateTimeKind.Utc));
    }

    /// <summary>
    /// The key comes from IEvviviaAdapter, so DynamicComponent binds the model to the adapter's Model
    /// parameter.
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
    {
        [nameof(IEvviviaAdapter<>.Model)] = BuildModel(),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DynamicComponent>(0);
        // The provider chooses the adapter type, so swapping the provider changes the drawing
        // without touching this class.
        builder.AddComponentParameter(1, nameof(DynamicComponent.Type), UiProvider.DateTimePickerAdapter);
        builder.AddComponentParameter(2, nameof(DynamicComponent.Parameters), AdapterParameters);
        builder.CloseComponent();
    }
}

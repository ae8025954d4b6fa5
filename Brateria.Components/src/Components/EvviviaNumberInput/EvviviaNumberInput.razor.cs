using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Interop;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaNumberInput;

/// <summary>
/// An <c>&lt;input type="number"&gt;</c> bound to <see cref="Value"/>.
/// </summary>
/// <typeparam name="TValue">
/// <c>int</c>, <c>long</c>, <c>short</c>, <c>float</c>, <c>double</c> or <c>decimal</c>, or a
/// nullable of one — parsed culture-invariantly. Anything else throws at initialisation.
/// </typeparam>
/// <remarks>
/// <para>
/// <strong>Type mismatch is surfaced, not swallowed.</strong> Text that does not parse as
/// <typeparamref name="TValue"/> is not silently turned into <c>null</c>; it raises
/// <c>aria-invalid</c> and <see cref="InvalidChanged"/>, and leaves <see cref="Value"/> as it was.
/// </para>
/// <para>Native constraint validation is <em>not</em> used: <see cref="CommitAsync"/> reads
/// <c>ValidityState</c> to detect <c>badInput</c> only.</para>
/// </remarks>
public class EvviviaNumberInput<TValue> : ComponentBase
{
    /// <summary>
    /// Set by the capture at the end of BuildRenderTree. Read by CommitAsync, which runs only for
    /// events on the rendered element.
    /// </summary>
    private ElementReference _element;

    /// <summary>True while the last entry could not be read as a <typeparamref name="TValue"/>.</summary>
    private bool _invalid;

    /// <summary>Attributes the component owns; never forwarded.</summary>
    private static readonly string[] Reserved =
    [
        "id", "class", "type", "value",
        "placeholder", "inputmode", "min", "max", "step",
        "disabled", "readonly", "required",
        "aria-label", "aria-describedby", "aria-invalid",
    ];

    /// <summary>The element's id. Generated when not given.</summary>
    [Parameter]
    public string InputId { get; set; } = $"evvivia-number-input-{Guid.NewGuid():N}";

    /// <summary>JavaScript interop, supplying <c>ReadValidityAsync</c> for the <c>badInput</c> read.</summary>
    [Inject]
    private EvviviaFormsInterop Forms { get; set; } = null!;

    /// <summary>The enclosing field, when there is one.</summary>
    [CascadingParameter]
    private EvviviaFieldContext? Field { get; set; }

    /// <summary>
    /// The step between allowed values, rendered as <c>step</c>. When not given: <c>1</c> for the
    /// integral types, <c>any</c> for the others.
    /// </summary>
    [Parameter]
    public decimal? Step { get; set; }

    /// <summary>
    /// The accessible name, resolved together with the enclosing field.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Two-way bound value.</summary>
    [Parameter]
    public TValue? Value { get; set; }

    /// <summary>Invoked when <see cref="Value"/> changes.</summary>
    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>The smallest accepted value. Rendered as <c>min</c>; <c>null</c> omits it.</summary>
    [Parameter]
    public decimal? Min { get; set; }

    /// <summary>The largest accepted value. Rendered as <c>max</c>; <c>null</c> omits it.</summary>
    [Parameter]
    public decimal? Max { get; set; }

    /// <summary>Whether the input is disabled.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Whether the input is read-only.</summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>Renders the light variant of the input box.</summary>
    [Parameter]
    public bool Light { get; set; }

    /// <summary>Invoked on a key press in the input.</summary>
    [Parameter]
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }

    /// <summary>Invoked when the entry becomes readable or unreadable.</summary>
    [Parameter]
    public EventCallback<bool> InvalidChanged { get; set; }

    /// <summary>Further attributes forwarded to the element, except the <see cref="Reserved"/> ones.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>Hint shown when the input is empty. Empty by default.</summary>
    [Parameter]
    public string Placeholder { get; set; } = string.Empty;

    /// <summary>
    /// When the bound value is committed. Defaults to <c>Change</c>.
    /// </summary>
    /// <remarks>
    /// Does not change the underlying <c>Step</c>: it controls only <em>when</em> a keystroke or a
    /// spinner click reaches <c>Value</c>.
    /// </remarks>
    [Parameter]
    public EvviviaUpdateOn UpdateOn { get; set; } = EvviviaUpdateOn.Change;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Fails at first render, here, where the declaration is in hand — not deep inside a binding
        // expression much later.
        if (!NumberConversion.IsSupported<TValue>())
        {
            throw new InvalidOperationException(
                $"EvviviaNumberInput does not support the type '{typeof(TValue)}'. " +
                "Use int, long, short, float, double or decimal, or a nullable of one of those.");
        }
    }

    /// <summary>
    /// The control's wiring, resolved against the enclosing field.
    /// </summary>
    private EvviviaFieldWiring Wiring
        => EvviviaFieldWiring.Resolve(Field, InputId, AriaLabel, Disabled);

    /// <summary>The id rendered on the element.</summary>
    private string EffectiveId => Wiring.ControlId;

    /// <summary>
    /// Wiring is resolved afresh on every read, so these follow the enclosing field's current
    /// state.
    /// </summary>
    private bool IsDisabled => Wiring.IsDisabled;
    private bool IsRequired => Wiring.IsRequired;

    /// <summary>
    /// The accessible name rendered as <c>aria-label</c>.
    /// </summary>
    private string EffectiveAriaLabel => Wiring.AriaLabel;

    /// <summary>The input box's CSS classes.</summary>
    private string BoxClass => EvviviaInputClass.Box(Light, ReadOnly);

    /// <summary>The rendered text.</summary>
    private string Text => NumberConversion.Format(Value);

    /// <summary><see cref="Min"/> in the invariant culture — a culture comma would be an invalid attribute.</summary>
    private string? MinText => Format(Min);

    /// <summary><see cref="Max"/>, as <see cref="MinText"/>.</summary>
    private string? MaxText => Format(Max);

    /// <summary>
    /// The <c>step</c> attribute: <see cref="Step"/> when given, else <c>1</c> for the integral
    /// types and <c>any</c> otherwise.
    /// </summary>
    private string StepText
        => Format(Step) ?? (NumberConversion.IsIntegral<TValue>() ? "1" : "any");

    /// <summary><c>decimal</c> when a fractional value can be entered, <c>numeric</c> otherwise.</summary>
    private string InputMode => StepText == "any" || StepText.Contains('.', StringComparison.Ordinal)
        ? "decimal"
        : "numeric";

    /// <summary><c>aria-invalid</c> — the assistive-technology signal the native spinner never raises.</summary>
    private string? AriaInvalid => _invalid || OutOfRange || Wiring.IsInvalid ? "true" : null;

    /// <summary>
    /// True when <see cref="Value"/> lies outside <see cref="Min"/>/<see cref="Max"/>.
    /// </summary>
    private bool OutOfRange
    {
        get
        {
            // A null Value, or one that ToComparable does not map to a number, is never flagged as
            // out of range.
            if (NumberConversion.ToComparable(Value) is not { } number)
            {
                return false;
            }

            // The decimal bounds are compared as double. For example, Min 0 with Value -1 sets
            // aria-invalid and leaves Value untouched.
            return (Min is { } min && number < (double)min)
                || (Max is { } max && number > (double)max);
        }
    }

    /// <summary><see cref="AdditionalAttributes"/> without the <see cref="Reserved"/> names.</summary>
    private IReadOnlyDictionary<string, object>? GuardedAttributes
        => EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaNumberInput<>), Reserved);

    private EventCallback<ChangeEventArgs> OnInputHandler
        => EvviviaUpdateOnHandlers.Live(EvviviaUpdateOn.Input, UpdateOn, this, CommitAsync);

    private EventCallback<ChangeEventArgs> OnChangeHandler
        => EvviviaUpdateOnHandlers.Live(EvviviaUpdateOn.Change, UpdateOn, this, CommitAsync);

    /// <summary>
    /// A bound in the invariant culture, with a <c>.</c> decimal point, or null when not given.
    /// </summary>
    private static string? Format(decimal? bound)
        => bound.HasValue ? bound.Value.ToString("0.############################", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Reads the event's <em>raw</em> string, not the bound <see cref="Value"/>, then parses it
    /// culture-invariantly.
    /// </summary>
    private async Task CommitAsync(ChangeEventArgs args)
    {
        // A null event value is treated as empty text.
        var text = args.Value?.ToString() ?? string.Empty;

        // An entry the browser cannot read as a number arrives empty, with `badInput` set; without
        // this check an empty parse below would clear the binding.
        var badInput = false;

        // Only empty text needs the interop round trip. The browser reports an unparsable entry as
        // an empty value, and only ValidityState tells it apart from a cleared field.
        if (text.Length == 0)
        {
            var validity = await Forms.ReadValidityAsync(_element);

            // A null validity leaves text empty and badInput false, so the entry is then treated
            // as cleared.
            text = validity?.Value ?? text;
            badInput = validity?.BadInput == true;
        }

        // Value is left as it was, and only the invalid state is raised.
        if (badInput)
        {
            await SetInvalidAsync(true);

            return;
        }

        // A truly empty field commits default, which is null for a nullable TValue and zero for a
        // non-nullable one.
        if (text.Length == 0)
        {
            await SetInvalidAsync(false);
            await ValueChanged.InvokeAsync(default);

            return;
        }

        // Whitespace, a fraction for an integral type ("3.5" for an int) or a number outside the
        // type's range keeps Value and marks the entry invalid.
        if (!NumberConversion.TryParse<TValue>(text, out var parsed))
        {
            await SetInvalidAsync(true);

            return;
        }

        // When the state changes, InvalidChanged(false) is raised before ValueChanged.
        await SetInvalidAsync(false);
        await ValueChanged.InvokeAsync(parsed);
    }

    /// <summary>
    /// Records the invalid state and raises <see cref="InvalidChanged"/> — only when it changes.
    /// </summary>
    private Task SetInvalidAsync(bool invalid)
    {
        // Repeated unreadable entries raise InvalidChanged once, not on every keystroke or change.
        if (_invalid == invalid)
        {
            return Task.CompletedTask;
        }

        _invalid = invalid;

        return InvalidChanged.InvokeAsync(invalid);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        // Forwarded attributes come first. Guard drops the Reserved names, and any attribute of
        // the same name written after this overrides a forwarded one.
        builder.AddMultipleAttributes(1, GuardedAttributes);
        builder.AddAttribute(2, "id", EffectiveId);
        builder.AddAttribute(3, "class", BoxClass);
        builder.AddAttribute(4, "type", "number");
        // Step 0.5 renders "0.5" and gives the decimal keypad. An int with no Step renders "1" and
        // gives the numeric one.
        builder.AddAttribute(5, "inputmode", InputMode);
        builder.AddAttribute(6, "placeholder", Placeholder);
        builder.AddAttribute(7, "value", Text);
        // Min -1.5m renders "-1.5" in any culture. The format drops trailing zeros, so Step 1.50m
        // renders "1.5".
        builder.AddAttribute(8, "min", MinText);
        builder.AddAttribute(9, "max", MaxText);
        builder.AddAttribute(10, "step", StepText);
        // A false bool omits the attribute entirely.
        builder.AddAttribute(11, "disabled", IsDisabled);
        builder.AddAttribute(12, "readonly", ReadOnly);
        builder.AddAttribute(13, "required", IsRequired);
        builder.AddAttribute(14, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(15, "aria-describedby", Wiring.DescribedBy);
        builder.AddAttribute(16, "aria-invalid", AriaInvalid);
        builder.AddAttribute(17, "oninput", OnInputHandler);
        builder.AddAttribute(18, "onchange", OnChangeHandler);
        builder.AddAttribute(19, "onkeydown", OnKeyDown);
        builder.AddElementReferenceCapture(20, element => _element = element);
        builder.CloseElement();
    }
}

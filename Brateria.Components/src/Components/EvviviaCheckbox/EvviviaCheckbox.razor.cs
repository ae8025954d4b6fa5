using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Interop;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaCheckbox;

/// <summary>
/// A single checkbox.
/// </summary>
public class EvviviaCheckbox : ComponentBase
{
    /// <summary>
    /// Sets the indeterminate DOM property, which has no markup form.
    /// </summary>
    [Inject]
    private EvviviaFormsInterop Interop { get; set; } = null!;

    /// <summary>Supplies the checkbox adapter.</summary>
    [Inject]
    private IEvviviaUiProvider UiProvider { get; set; } = null!;

    /// <summary>
    /// The surrounding form field, when there is one; else <c>null</c>.
    /// </summary>
    [CascadingParameter]
    private EvviviaFieldContext? Field { get; set; }

    /// <summary>
    /// True when the box is checked. Ignored while <see cref="Indeterminate"/> is true.
    /// </summary>
    [Parameter]
    public bool Value { get; set; }

    /// <summary>
    /// Raised with the state the click should move to.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>
    /// True when children have conflicting values. A visual, browser-rendered state:
    /// it removes the checkmark until the user clicks, which makes it true.
    /// </summary>
    [Parameter]
    public bool Indeterminate { get; set; }

    /// <summary>
    /// The platform checkbox's physical size. The adapter maps it to the shared vocabulary.
    /// </summary>
    [Parameter]
    public Styles.Size Size { get; set; } = Styles.Size.Medium;

    /// <summary>
    /// Mutes the checkbox and stops interaction. Defaults to false.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// The visible row copy next to the checkbox. Defaults to <c>null</c> - without
    /// it, and without <see cref="AriaLabel"/>, the control has nothing to say for
    /// itself.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Accessible name for callers that have no visible row copy to speak of.
    /// Defaults to <c>null</c> - ignored when <see cref="Label"/> is also set,
    /// which is the visible name to announce instead.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// The preference's impact copy under the label - what checking it actually
    /// changes for the reader. Defaults to <c>null</c>.
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// The element <c>id</c> this marker resolves for itself, before the adapter does.
    /// Defaults to an <c>evvivia-checkbox-&lt;guid&gt;</c> minted per instance.
    /// </summary>
    [Parameter]
    public string Id { get; set; } = $"evvivia-checkbox-{Guid.NewGuid():N}";

    /// <summary>
    /// Attributes captured at this level and forwarded through
    /// <see cref="EvviviaCheckboxModel.AdditionalAttributes"/>. <c>id</c>, <c>checked</c>,
    /// <c>disabled</c>, <c>required</c>, <c>type</c> and <c>class</c> are written on
    /// the element <em>after</em> the spread by the adapter itself, so a spread
    /// value for any of them would be discarded there - silently - which
    /// <see cref="Reserved"/> names and guards rather than leaving implicit.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The one attribute set this component actually writes, resolved from the cascade
    /// when there is one and from its own parameters when there is not.
    /// </summary>
    /// <remarks>
    /// Every consumer below reads this rather than <c>Field</c> directly. The adapter is
    /// handed these resolved values and told nothing of which path produced them, so it
    /// renders the same whether a form field stands behind it or not.
    /// </remarks>
    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, Id, AriaLabel, Disabled);

    /// <summary>
    /// Every attribute the adapter writes after spreading <see cref="AdditionalAttributes"/>,
    /// so a caller value for any of them would be discarded.
    /// </summary>
    private static readonly string[] Reserved = ["id", "class", "type", "checked", "disabled", "required", "aria-checked", "aria-label", "aria-describedby"];

    /// <summary>
    /// The model handed to the adapter.
    /// </summary>
    private EvviviaCheckboxModel BuildModel() => new()
    {
        Value = Value,
        ValueChanged = ValueChanged,
        Disabled = Wiring.IsDisabled,
        Size = Size,
        Id = Wiring.ControlId,
        Label = Label,
        AriaLabel = string.IsNullOrWhiteSpace(Label) ? Wiring.AriaLabel : null,
        Description = Description,
        Indeterminate = Indeterminate,
        Required = Wiring.IsRequired,
        DescribedBy = Wiring.DescribedBy,
        AdditionalAttributes = EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaCheckbox), Reserved),
    };

    /// <summary>
    /// The adapter's parameters, built once per render rather than inline at the tag.
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
    {
        [nameof(IEvviviaAdapter<>.Model)] = BuildModel(),
    };

    /// <summary>
    /// Captures the wrapping span, not the input, since the input belongs to the swappable adapter.
    /// The interop call is handed the span.
    /// </summary>
    private ElementReference _host;

    /// <summary>
    /// Null until first applied, so the first render never matches and always pushes the state.
    /// </summary>
    private bool? _appliedIndeterminate;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The DOM property is pushed on the first render, including false, and afterwards only
        // when Indeterminate changes.
        if (!firstRender && _appliedIndeterminate == Indeterminate)
        {
            return;
        }

        // Recorded before the await, so a render that lands while the call is pending does not
        // push the same state again.
        _appliedIndeterminate = Indeterminate;
        await Interop.SetIndeterminateAsync(_host, Indeterminate);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The span exists only to give an element reference around whatever the adapter draws.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "evvivia-checkbox-host");
        builder.AddElementReferenceCapture(2, value => _host = value);
        builder.OpenComponent<DynamicComponent>(3);
        builder.AddComponentParameter(4, nameof(DynamicComponent.Type), UiProvider.CheckboxAdapter);
        builder.AddComponentParameter(5, nameof(DynamicComponent.Parameters), AdapterParameters);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

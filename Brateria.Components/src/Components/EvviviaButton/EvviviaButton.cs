/*
 * Gathers the button's parameters into a fresh EvviviaButtonModel on every render. It then hands
 * that model, through DynamicComponent, to whichever component type the injected
 * IEvviviaUiProvider names as its ButtonAdapter. Captured unmatched attributes pass through
 * EvviviaAttributes.Guard, checked against the model's reserved names, before they go into the
 * model.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaButton;

/// <summary>
/// A text button. Like <c>EvviviaIconButton</c> it only builds the model; the provider's
/// ButtonAdapter draws it.
/// </summary>
public class EvviviaButton : ComponentBase
{
    /// <summary>The visible text, which is also the accessible name.</summary>
    [Parameter]
    public string? ButtonText { get; set; }

    [Parameter]
    public EventCallback OnButtonClick { get; set; }

    [Parameter]
    public EvviviaVariant Variant { get; set; } = EvviviaVariant.Primary;

    [Parameter]
    public Size Size { get; set; } = Size.Medium;

    [Parameter]
    public Radius Radius { get; set; } = Radius.Medium;

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Shows a spinner and blocks clicks while the action runs.</summary>
    [Parameter]
    public bool IsLoading { get; set; }

    [Parameter]
    public string? ToolTip { get; set; }

    /// <summary>An icon shown before the text.</summary>
    [Parameter]
    public EvviviaIcon? Icon { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    [Inject] private IEvviviaUiProvider UiProvider { get; set; } = null!;

    /// <summary>
    /// A blank tooltip becomes null, so the adapter leaves out the title. Href, AriaLabel and
    /// IsIconOnly stay at their defaults, so this component always yields a text button rather than
    /// a link.
    /// </summary>
    private EvviviaButtonModel BuildModel() => new EvviviaButtonModel
    {
        Text = ButtonText,
        ToolTip = string.IsNullOrWhiteSpace(ToolTip) ? null : ToolTip,
        Variant = Variant,
        Size = Size,
        Radius = Radius,
        IsLoading = IsLoading,
        Disabled = Disabled,
        Icon = Icon,
        OnClick = OnButtonClick,
        AdditionalAttributes = EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaButton), EvviviaButtonModel.ReservedAttributes)
    };

    /// <summary>
    /// The key is taken from the adapter interface's Model property, so it matches the parameter
    /// name DynamicComponent sets on the adapter.
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
    {
        [nameof(IEvviviaAdapter<EvviviaButtonModel>.Model)] = BuildModel()
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DynamicComponent>(0);
        // "Type" and "Parameters" are DynamicComponent's own parameter names.
        builder.AddComponentParameter(1, "Type", UiProvider.ButtonAdapter);
        builder.AddComponentParameter(2, "Parameters", AdapterParameters);
        builder.CloseComponent();
    }
}

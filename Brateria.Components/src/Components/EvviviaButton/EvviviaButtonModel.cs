using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaButton;

/// <summary>
/// The renderer-neutral description of a button (or a link drawn as one): values and callbacks
/// only.
/// </summary>
public sealed class EvviviaButtonModel
{
    /// <summary>
    /// The attribute names the adapter renders itself; the entry components guard their
    /// pass-through attributes against these.
    /// </summary>
    public static readonly string[] ReservedAttributes =
        ["class", "type", "href", "title", "disabled", "aria-label", "aria-busy"];

    /// <summary>Visible text; null for an icon-only button.</summary>
    public string? Text { get; init; }
    public string? AriaLabel { get; init; }
    public string? ToolTip { get; init; }

    /// <summary>When set, the adapter renders an anchor instead of a native button.</summary>
    public string? Href { get; init; }
    public EvviviaVariant Variant { get; init; }
    public Size Size { get; init; } = Size.Medium;
    public Radius Radius { get; init; } = Radius.Medium;
    public bool IsLoading { get; init; }
    public bool Disabled { get; init; }
    public EvviviaIcon? Icon { get; init; }
    public bool IsIconOnly { get; init; }
    public EventCallback OnClick { get; init; }
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; init; }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;

namespace Brateria.Components.Components.EvviviaSpinner;

/// <summary>
/// Simple indeterminate loading indicator.
/// </summary>
/// <remarks>
/// <para>
/// A <c>role="status"</c> <c>&lt;span&gt;</c> when a <see cref="Label"/> is
/// provided, or <c>aria-hidden="true"</c> when no label is given -- the
/// surrounding content is then expected to announce the loading state, so
/// nothing is announced twice.
/// </para>
/// <para>
/// Pure CSS on the <c>.evvivia-spinner</c> element, no JavaScript and no
/// provider involvement. <see cref="Size"/> steps are the
/// <c>--sm</c>/<c>--md</c>/<c>--lg</c> modifier classes rather than an inline
/// <c>style</c>, since the size set is known and finite.
/// </para>
/// </remarks>
public class EvviviaSpinner : ComponentBase
{
    /// <summary>
    /// Accessible label. When omitted, the spinner is decorative
    /// (<c>aria-hidden</c>) and the surrounding content provides the
    /// announcement instead.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }


    /// <summary>Spinner footprint, as a <see cref="EvviviaIconSize"/> step.</summary>
    [Parameter]
    public EvviviaIconSize Size { get; set; } = EvviviaIconSize.Medium;


    /// <summary>Extra CSS classes appended to the spinner's own class string.</summary>
    [Parameter]
    public string? Class { get; set; }


    /// <summary>
    /// A whitespace-only Label counts as none. So "  " renders aria-hidden and no role.
    /// </summary>
    private bool IsDecorative => string.IsNullOrWhiteSpace(Label);


    /// <summary>
    /// A null role leaves the attribute off, so a decorative spinner is never announced as a
    /// status.
    /// </summary>
    private string? Role => IsDecorative ? null : "status";


    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-spinner",
        $"evvivia-spinner--{SizeSuffix}",
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));


    /// <summary>
    /// Every size other than Small and Large maps to "md", including Medium and any undefined enum
    /// value.
    /// </summary>
    private string SizeSuffix => Size switch
    {
        EvviviaIconSize.Small => "sm",
        EvviviaIconSize.Large => "lg",
        _ => "md"
    };


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "role", Role);
        builder.AddAttribute(3, "aria-label", Label);
        builder.AddAttribute(4, "aria-hidden", IsDecorative ? "true" : null);
        builder.CloseElement();
    }
}

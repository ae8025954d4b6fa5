/*
 * Wraps trigger content and a role="tooltip" bubble in one span and gives the bubble a
 * per-instance id. After a render completes, it passes the captured span and that id to the
 * interop service's DescribeByAsync once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Extensions;
using Brateria.Components.Interop;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTooltip;

/// <summary>
/// A description tooltip on any trigger content: after the first render the
/// trigger is associated with the tooltip text through
/// <c>aria-describedby</c>, and the bubble is rendered beside the content.
/// </summary>
public class EvviviaTooltip : ComponentBase
{
    /// <summary>
    /// Generated per instance, so several tooltips on a page get distinct bubble ids.
    /// </summary>
    private readonly string _id = $"evvivia-tooltip-{Guid.NewGuid():N}";
    private ElementReference _host;
    /// <summary>
    /// Set before the await, so a render that finishes while the interop call is pending does not
    /// issue a second call.
    /// </summary>
    private bool _described;

    [Inject] private EvviviaFormsInterop Interop { get; set; } = default!;

    /// <summary>The trigger content, usually one focusable control.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter] [EditorRequired] public string Text { get; set; } = string.Empty;
    [Parameter] public TooltipPosition Position { get; set; }
    [Parameter] public string? Class { get; set; }

    private string CssClass => string.Join(" ",
        new[] { "evvivia-tooltip", "evvivia-tooltip--" + Position.GetValue(), Class }
            .Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// _host is filled only once the element exists, which is why the call waits until after
    /// rendering; the flag, not firstRender, decides whether it runs.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_described)
        {
            return;
        }

        _described = true;
        await Interop.DescribeByAsync(_host, _id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddElementReferenceCapture(2, element => _host = element);
        builder.AddContent(3, ChildContent);
        builder.AddMarkupContent(4, "\n    ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "evvivia-tooltip__bubble");
        builder.AddAttribute(7, "role", "tooltip");
        builder.AddAttribute(8, "id", _id);
        builder.AddContent(9, Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}

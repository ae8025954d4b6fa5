using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Where a tooltip opens; <c>GetValue()</c> gives the CSS modifier.
/// </summary>
public enum TooltipPosition
{
    [Value("top")] Top,
    [Value("bottom")] Bottom
}

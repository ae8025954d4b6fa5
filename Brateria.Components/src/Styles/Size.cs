using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Control size; <c>GetValue()</c> gives the CSS modifier.
/// </summary>
public enum Size
{
    [Value("small")] Small,
    [Value("medium")] Medium,
    [Value("large")] Large
}

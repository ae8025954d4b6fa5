using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Shape of a loading placeholder; <c>GetValue()</c> gives the CSS modifier.
/// </summary>
public enum SkeletonShape
{
    [Value("text")] Text,
    [Value("rectangle")] Rectangle,
    [Value("circle")] Circle
}

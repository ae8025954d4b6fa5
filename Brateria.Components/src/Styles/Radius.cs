using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Corner rounding; <c>GetValue()</c> gives the <c>evvivia-radius-*</c> suffix.
/// </summary>
public enum Radius
{
    [Value("medium")] Medium,
    [Value("full")] Full
}

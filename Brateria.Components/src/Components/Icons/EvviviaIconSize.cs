using Brateria.Components.Attributes;

namespace Brateria.Components.Components.Icons;

/// <summary>
/// Drawn size of an icon; <c>GetValue()</c> gives the <c>evvivia-icon--*</c> modifier.
/// </summary>
public enum EvviviaIconSize
{
    [Value("small")] Small,
    [Value("medium")] Medium,
    [Value("large")] Large
}

using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Visual style of a button; <c>GetValue()</c> gives the <c>evvivia-button--*</c> modifier.
/// </summary>
public enum EvviviaVariant
{
    [Value("primary")] Primary,
    [Value("secondary")] Secondary,
    [Value("quiet")] Quiet,
    [Value("danger")] Danger,
    [Value("outlined")] Outlined
}

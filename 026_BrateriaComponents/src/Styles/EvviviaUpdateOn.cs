namespace Brateria.Components.Styles;

/// <summary>
/// When an input commits its value: <c>Input</c> on every keystroke, <c>Change</c> on commit or blur.
/// </summary>
public enum EvviviaUpdateOn
{
    Input,
    Change,

    /// <summary>Spellings callers use for the two modes above.</summary>
    Instant = Input,
    Immediate = Input,
    Keyup = Input,
    ValueChanged = Change,
    OnChange = Change,
    change = Change,
    AfterChange = Change,
    OnFocusOut = Change,
    onfocusout = Change,
    Confirm = Change,
    Click = Change
}

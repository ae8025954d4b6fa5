namespace Brateria.Components.Styles;

/// <summary>
/// When an input commits its value: <c>Input</c> on every keystroke, <c>Change</c> on commit or blur.
/// </summary>
public enum EvviviaUpdateOn
{
    Input,
    Change
}

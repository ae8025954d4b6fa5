namespace Brateria.Components.Components.EvviviaCheckbox;

/// <summary>
/// The three states a checkbox shows.
/// </summary>
public enum EvviviaCheckState
{
    Unchecked,
    Checked,
    Indeterminate
}

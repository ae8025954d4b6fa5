namespace Brateria.Components.Styles;

/// <summary>
/// How a filterable listbox matches typed text against option labels. Contains is the default;
/// None leaves the options to the host (its QueryChanged).
/// </summary>
public enum EvviviaListboxFilter
{
    Contains,
    StartsWith,
    None
}

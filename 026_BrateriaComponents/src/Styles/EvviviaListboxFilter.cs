namespace Brateria.Components.Styles;

/// <summary>
/// How a filterable listbox matches typed text against option labels.
/// </summary>
public enum EvviviaListboxFilter
{
    None,
    StartsWith,
    Contains
}

namespace Brateria.Components.Components.Typography;

/// <summary>
/// Typographic role of a piece of text; <see cref="EvviviaText"/> maps it to an element and class.
/// </summary>
public enum TextStyle
{
    Body,
    PageTitle,
    SectionTitle,
    ComponentTitle,
    Small,
    Caption,
    Label
}

/*
 * Renders one text element whose tag and base class come from the Style parameter, with any Class
 * value appended after that base class. The body is ChildContent when given, and otherwise the
 * plain Text string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.Typography;

public class EvviviaText : ComponentBase
{
    [Parameter] public TextStyle Style { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Text is used only when ChildContent is null.
    /// </summary>
    private RenderFragment? Content => ChildContent ?? (builder => builder.AddContent(0, Text));

    /// <summary>
    /// Any style not listed here, such as an undefined enum value cast in, falls back to the body
    /// paragraph.
    /// </summary>
    private (string Tag, string ClassName) Rendering => Style switch
    {
        TextStyle.PageTitle => ("h1", "evvivia-page-title"),
        TextStyle.SectionTitle => ("h2", "evvivia-section-title"),
        TextStyle.ComponentTitle => ("h3", "evvivia-component-title"),
        TextStyle.Body => ("p", "evvivia-body"),
        TextStyle.Small => ("p", "evvivia-small"),
        TextStyle.Caption => ("p", "evvivia-caption"),
        TextStyle.Label => ("span", "evvivia-label"),
        _ => ("p", "evvivia-body")
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var (tag, role) = Rendering;
        // Example: Style Caption with Class "muted" gives "evvivia-caption muted", while a null,
        // empty or whitespace Class leaves just "evvivia-caption".
        var className = string.IsNullOrWhiteSpace(Class) ? role : role + " " + Class;

        // Each branch has its own sequence numbers, so when Style changes the tag, the render diff
        // sees a different element and replaces it rather than patching the old one.
        switch (tag)
        {
            case "h1":
                __builder.OpenElement(0, "h1");
                __builder.AddAttribute(1, "class", className);
                __builder.AddContent(2, Content);
                __builder.CloseElement();
                break;
            case "h2":
                __builder.OpenElement(3, "h2");
                __builder.AddAttribute(4, "class", className);
                __builder.AddContent(5, Content);
                __builder.CloseElement();
                break;
            case "h3":
                __builder.OpenElement(6, "h3");
                __builder.AddAttribute(7, "class", className);
                __builder.AddContent(8, Content);
                __builder.CloseElement();
                break;
            case "h4":
                __builder.OpenElement(9, "h4");
                __builder.AddAttribute(10, "class", className);
                __builder.AddContent(11, Content);
                __builder.CloseElement();
                break;
            case "h5":
                __builder.OpenElement(12, "h5");
                __builder.AddAttribute(13, "class", className);
                __builder.AddContent(14, Content);
                __builder.CloseElement();
                break;
            case "h6":
                __builder.OpenElement(15, "h6");
                __builder.AddAttribute(16, "class", className);
                __builder.AddContent(17, Content);
                __builder.CloseElement();
                break;
            case "span":
                __builder.OpenElement(18, "span");
                __builder.AddAttribute(19, "class", className);
                __builder.AddContent(20, Content);
                __builder.CloseElement();
                break;
            default:
                __builder.OpenElement(21, "p");
                __builder.AddAttribute(22, "class", className);
                __builder.AddContent(23, Content);
                __builder.CloseElement();
                break;
        }
    }
}

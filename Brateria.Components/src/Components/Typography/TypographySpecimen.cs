using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.Typography;

public class TypographySpecimen : ComponentBase
{
    /// <summary>
    /// EditorRequired only raises a design-time warning. A missing Token throws on first access
    /// during render.
    /// </summary>
    [Parameter, EditorRequired] public TypographyToken Token { get; set; } = default!;
    [Parameter] public string SampleText { get; set; } = "Digitale vooruitgang begint met betrouwbare verbindingen";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "evvivia-specimen");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "evvivia-specimen-meta");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "evvivia-specimen-name");
        __builder.AddContent(6, Token.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n        ");
        __builder.OpenElement(8, "code");
        __builder.AddAttribute(9, "class", "evvivia-specimen-spec");
        // For Body this reads ".evvivia-body · 16px · weight 400 · line-height 1.6".
        __builder.AddContent(10, $".{Token.CssClass} · {Token.FontSize} · weight {Token.FontWeight} · line-height {Token.LineHeight}");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(11, "\n    ");
        // The sample renders through EvviviaText with Token.Style, so it shows the real tag and
        // class. The spec line shows Token.CssClass, and the two can disagree if the token and
        // EvviviaText's mapping drift apart.
        __builder.OpenComponent<EvviviaText>(12);
        __builder.AddComponentParameter(13, nameof(EvviviaText.Style), Token.Style);
        __builder.AddComponentParameter(14, nameof(EvviviaText.Text), SampleText);
        __builder.CloseComponent();

        // A null or blank Usage renders no usage line.
        if (!string.IsNullOrWhiteSpace(Token.Usage))
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "evvivia-specimen-usage");
            __builder.AddContent(17, Token.Usage);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}

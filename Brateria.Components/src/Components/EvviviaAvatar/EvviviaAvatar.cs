using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaAvatar;

/// <summary>
/// A round badge with a person's initials.
/// </summary>
public class EvviviaAvatar : ComponentBase
{
    [Parameter, EditorRequired] public string Name { get; set; } = string.Empty;

    [Parameter] public Size Size { get; set; } = Size.Medium;

    /// <summary>
    /// When the name is shown beside the avatar, the avatar is hidden from assistive technology;
    /// otherwise it carries the name itself.
    /// </summary>
    [Parameter] public bool Decorative { get; set; }

    /// <summary>The first letters of the first and last word, for example "JB" for "Jan de Boer".</summary>
    private string Initials
    {
        get
        {
            var words = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length switch
            {
                0 => string.Empty,
                1 => words[0][..1].ToUpperInvariant(),
                _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant()
            };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "evvivia-avatar evvivia-avatar--" + Size.GetValue());
        if (Decorative)
        {
            builder.AddAttribute(2, "aria-hidden", "true");
        }
        else
        {
            builder.AddAttribute(3, "role", "img");
            builder.AddAttribute(4, "aria-label", Name);
        }
        builder.AddContent(5, Initials);
        builder.CloseElement();
    }
}

/*
 * Renders the centred overlay as a native dialog element once the base reports it mounted. It
 * supplies the surface class and default close label to EvviviaOverlayBase and builds the markup
 * from state the base exposes: CSS class, title id, header values, body and optional actions. The
 * header's close request is routed back into the base.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaOverlay;

namespace Brateria.Components.Components.EvviviaDialog;

/// <summary>
/// Centred overlay on the shared base. Its render tree matches EvviviaDrawer, so keep the sequence
/// numbers in step when changing either.
/// </summary>
public class EvviviaDialog : EvviviaOverlayBase
{
    protected override string SurfaceClass => "evvivia-dialog";
    protected override string DefaultCloseLabel => "Dialog sluiten";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While IsMounted is false the render tree stays empty, so neither the dialog element nor
        // its captured reference exists.
        if (!IsMounted)
        {
            return;
        }

        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "aria-labelledby", TitleId);
        // DialogElement is refreshed with the rendered node, which gives the base a handle to the
        // live dialog only while it is mounted.
        builder.AddElementReferenceCapture(3, element => DialogElement = element);

        builder.OpenComponent<EvviviaOverlayHeader>(4);
        builder.AddComponentParameter(5, "Title", Title);
        builder.AddComponentParameter(6, "TitleId", TitleId);
        builder.AddComponentParameter(7, "Kicker", Kicker);
        builder.AddComponentParameter(8, "CloseLabel", EffectiveCloseLabel);
        // CloseFromButtonAsync runs when the header asks to close, and using this as the receiver
        // makes Blazor re-render this component afterwards.
        builder.AddComponentParameter(9, "OnCloseRequested", EventCallback.Factory.Create(this, CloseFromButtonAsync));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "evvivia-overlay__content");
        builder.AddContent(12, ChildContent);
        builder.CloseElement();

        // Without an Actions fragment the wrapper div is left out entirely, while sequence numbers
        // 13 to 15 stay reserved for it.
        if (Actions is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "evvivia-overlay__actions");
            builder.AddContent(15, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

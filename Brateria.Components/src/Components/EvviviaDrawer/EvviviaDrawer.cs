/*
 * Renders the side-panel overlay as a native dialog element once the base reports it mounted,
 * using base-provided class, title id, header values, content and optional actions. The header's
 * close button calls back into CloseFromButtonAsync on the base. The surface class set here is
 * what the CSS uses to tell the drawer apart from the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaOverlay;

namespace Brateria.Components.Components.EvviviaDrawer;

/// <summary>
/// Side panel built on the shared overlay base. Only the surface class and the default close label
/// differ from EvviviaDialog.
/// </summary>
public class EvviviaDrawer : EvviviaOverlayBase
{
    protected override string SurfaceClass => "evvivia-drawer";
    protected override string DefaultCloseLabel => "Drawer sluiten";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is emitted before mounting, so DialogElement is not captured until the drawer is
        // actually shown.
        if (!IsMounted)
        {
            return;
        }

        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "aria-labelledby", TitleId);
        // The element reference lets the base operate on the live dialog node.
        builder.AddElementReferenceCapture(3, element => DialogElement = element);

        builder.OpenComponent<EvviviaOverlayHeader>(4);
        builder.AddComponentParameter(5, "Title", Title);
        builder.AddComponentParameter(6, "TitleId", TitleId);
        builder.AddComponentParameter(7, "Kicker", Kicker);
        builder.AddComponentParameter(8, "CloseLabel", EffectiveCloseLabel);
        // Creating the callback with this as receiver means a header close click re-renders this
        // drawer.
        builder.AddComponentParameter(9, "OnCloseRequested", EventCallback.Factory.Create(this, CloseFromButtonAsync));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "evvivia-overlay__content");
        builder.AddContent(12, ChildContent);
        builder.CloseElement();

        // No actions wrapper is produced when Actions is null.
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

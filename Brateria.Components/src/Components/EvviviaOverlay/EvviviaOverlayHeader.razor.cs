/*
 * Renders an overlay's header row: an optional kicker and an `h2` title carrying `TitleId`,
 * followed by either an actions container or the bare close button. The close button only raises
 * `OnCloseRequested`, and the maximise toggle only reports the new value through
 * `MaximizedChanged`. The parent therefore owns both closing and `Maximized`, and must pass the
 * new state back in as parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaOverlay;

/// <summary>
/// Renders the top row of an overlay: kicker, title, optional action slot and close button.
/// </summary>
public class EvviviaOverlayHeader : ComponentBase
{
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Kicker { get; set; }

    /// <summary>Id the dialog points <c>aria-labelledby</c> at.</summary>
    [Parameter, EditorRequired]
    public string TitleId { get; set; } = string.Empty;

    /// <summary>
    /// Accessible label of the close button. Required, there is no fallback.
    /// </summary>
    [Parameter, EditorRequired]
    public string CloseLabel { get; set; } = string.Empty;

    /// <summary>Additional actions rendered before the close button.</summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Whether the overlay offers the maximise toggle. Off by default. Only the
    /// host can react to the change, so the state is bindable.
    /// </summary>
    [Parameter]
    public bool Maximizable { get; set; }

    [Parameter]
    public bool Maximized { get; set; }

    [Parameter]
    public EventCallback<bool> MaximizedChanged { get; set; }

    [Parameter]
    public string MaximizeLabel { get; set; } = "Maximaliseren";

    [Parameter]
    public string RestoreLabel { get; set; } = "Verkleinen";

    [Parameter]
    public EventCallback OnCloseRequested { get; set; }

    /// <summary>
    /// Built once and placed at either of two positions; sequence numbers 21 to 24 belong to this
    /// fragment's own builder.
    /// </summary>
    private RenderFragment Close => __builder2 =>
    {
        __builder2.OpenComponent<Brateria.Components.Components.EvviviaIconButton.EvviviaIconButton>(21);
        __builder2.AddComponentParameter(22, "Icon", EvviviaIcons.Close);
        __builder2.AddComponentParameter(23, "Label", CloseLabel);
        // Wraps the parent's callback so a click runs the parent's handler; nothing here closes
        // the overlay itself.
        __builder2.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create(this, OnCloseRequested));
        __builder2.CloseComponent();
    };

    private Task OnMaximizedChanged(bool value) => MaximizedChanged.InvokeAsync(value);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "evvivia-overlay__header");
        __builder.OpenElement(2, "div");
        // The kicker span is rendered only for a non-blank kicker.
        if (!string.IsNullOrWhiteSpace(Kicker))
        {
            __builder.OpenElement(3, "span");
            __builder.AddAttribute(4, "class", "evvivia-overlay__kicker");
            __builder.AddContent(5, Kicker);
            __builder.CloseElement();
        }
        __builder.OpenElement(6, "h2");
        __builder.AddAttribute(7, "class", "evvivia-overlay__title");
        // This id is the element the dialog's `aria-labelledby` must point at, so it has to match
        // what the dialog uses.
        __builder.AddAttribute(8, "id", TitleId);
        __builder.AddContent(9, Title);
        __builder.CloseElement();
        __builder.CloseElement();

        // The wrapper div exists only when there are extra actions or a toggle; otherwise the
        // close button sits directly in the header row.
        if (Actions != null || Maximizable)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "evvivia-overlay__header-actions");
            __builder.AddContent(12, Actions);
            if (Maximizable)
            {
                __builder.OpenComponent<Brateria.Components.Components.EvviviaToggleButton.EvviviaToggleButton>(13);
                // The icon and label both follow `Maximized`: when true, the button shows the
                // minimise icon with `RestoreLabel`; when false, the maximise icon with
                // `MaximizeLabel`.
                __builder.AddComponentParameter(14, "Icon", (EvviviaIcon?)(Maximized ? EvviviaIcons.Minimize : EvviviaIcons.Maximize));
                __builder.AddComponentParameter(15, "Label", Maximized ? RestoreLabel : MaximizeLabel);
                __builder.AddComponentParameter(16, "Variant", EvviviaVariant.Secondary);
                __builder.AddComponentParameter(17, "Selected", Maximized);
                // The toggle's new value goes straight out to the parent; the button reflects it
                // only once the parent passes `Maximized` back in.
                __builder.AddComponentParameter(18, "SelectedChanged", EventCallback.Factory.Create<bool>(this, OnMaximizedChanged));
                __builder.CloseComponent();
            }
            // Inside the container, the close button always comes after the actions and the
            // toggle.
            __builder.AddContent(19, Close);
            __builder.CloseElement();
        }
        else
        {
            __builder.AddContent(20, Close);
        }
        __builder.CloseElement();
    }
}

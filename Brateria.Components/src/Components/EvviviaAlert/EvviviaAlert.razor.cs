/*
 * Renders a status message as a div whose role is "alert" for assertive statuses and "status"
 * otherwise. The div holds a decorative icon, a body, an optional action area and an optional
 * dismiss button. The Status parameter drives the modifier class, the icon and the visually hidden
 * name read before the message, so one value keeps the look and the spoken announcement in step.
 * The body prefers ChildContent and falls back to Text. The component keeps no visibility state:
 * dismissing only raises OnDismiss, and removing the alert is left to the parent.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaAlert;

public class EvviviaAlert : ComponentBase
{
    [Parameter] public EvviviaStatus Status { get; set; } = EvviviaStatus.Info;

    [Parameter] public string? Title { get; set; }

    [Parameter] public string? Text { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public RenderFragment? Action { get; set; }

    [Parameter] public bool Dismissible { get; set; }

    [Parameter] public EventCallback OnDismiss { get; set; }

    [Parameter] public string DismissLabel { get; set; } = "Melding sluiten";

    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// IsAssertive decides between the interrupting alert role and the polite status role; any
    /// status for which it returns false is announced without interrupting the user.
    /// </summary>
    private string Role => Status.IsAssertive() ? "alert" : "status";

    /// <summary>
    /// Joins the base class, the status modifier and the caller's Class with single spaces,
    /// skipping null or blank entries, so a null Class leaves no trailing space and the result
    /// holds exactly two names.
    /// </summary>
    private string CssClass => string.Join(" ", new[] { "evvivia-alert", "evvivia-alert--" + Status.GetValue(), Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Sequence numbers are fixed per call site and distinct across the optional branches, which
    /// lets Blazor's diff match each element between renders as the title, text, action and dismiss
    /// parts come and go.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "role", Role);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "evvivia-alert__icon");
        // The icon is hidden from assistive technology because the status is already spoken by the
        // visually hidden span in the body.
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.OpenComponent<EvviviaIconView>(6);
        builder.AddComponentParameter(7, "Icon", Status.ToIcon());
        builder.AddComponentParameter(8, "Size", EvviviaIconSize.Medium);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "evvivia-alert__body");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "evvivia-sr-only");
        // Visually hidden prefix of the status name plus a colon, so screen readers hear the kind
        // of message before its title and text.
        builder.AddContent(14, Status.ToAccessibleName());
        builder.AddContent(15, ":");
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Title))
        {
            builder.OpenElement(16, "strong");
            builder.AddAttribute(17, "class", "evvivia-alert__title");
            builder.AddContent(18, Title);
            builder.CloseElement();
        }
        // ChildContent wins over Text: when both are set, Text is ignored. ChildContent goes in a
        // div rather than a p so that it may hold block content.
        if (ChildContent is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "evvivia-alert__text");
            builder.AddContent(21, ChildContent);
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(Text))
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "evvivia-alert__text");
            builder.AddContent(24, Text);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Action is not null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "evvivia-alert__action");
            builder.AddContent(27, Action);
            builder.CloseElement();
        }

        if (Dismissible)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "evvivia-alert__dismiss");
            builder.OpenComponent<EvviviaIconButton.EvviviaIconButton>(30);
            builder.AddComponentParameter(31, "Icon", EvviviaIcons.Close);
            builder.AddComponentParameter(32, "Label", DismissLabel);
            builder.AddComponentParameter(33, "Variant", EvviviaVariant.Quiet);
            builder.AddComponentParameter(34, "Size", Size.Small);
            // The click only forwards to OnDismiss. Nothing here removes the alert, so it stays on
            // screen until the parent stops rendering it.
            builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create(this, OnDismiss));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

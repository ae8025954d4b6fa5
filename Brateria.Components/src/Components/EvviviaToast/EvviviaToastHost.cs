/*
 * Shows every message held by the injected toast service as EvviviaToast components, split across
 * two live regions, polite and assertive, chosen by each message's status. It subscribes to the
 * service's Changed event on initialization and unsubscribes on dispose, re-rendering through
 * InvokeAsync whenever the list changes. Each toast's dismiss goes straight to the service's
 * Dismiss with the message id, so removal happens in the service and appears here on the next
 * Changed.
 */
using System;
using System.Collections.Generic;
using Brateria.Components.Services;
using Brateria.Components.Styles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;

namespace Brateria.Components.Components.EvviviaToast;

public class EvviviaToastHost : ComponentBase, IDisposable
{
    [Inject]
    private IEvviviaToastService Toasts { get; set; } = null!;

    /// <summary>
    /// Recomputed on every render; this filter and Assertive's are exact opposites, so each message
    /// lands in exactly one region.
    /// </summary>
    private IReadOnlyList<EvviviaToastMessage> Polite =>
        Toasts.Messages.Where(m => !m.Status.IsAssertive()).ToList();

    private IReadOnlyList<EvviviaToastMessage> Assertive =>
        Toasts.Messages.Where(m => m.Status.IsAssertive()).ToList();

    protected override void OnInitialized()
    {
        Toasts.Changed += OnToastsChanged;
    }

    private void OnToastsChanged()
    {
        // The service raises this from dismiss timers and from code that is not
        // on the render thread, so the update is handed back rather than forced.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "evvivia-toast-region");
        __builder.AddAttribute(2, "aria-live", "polite");

        // Kept off so each new toast is announced once instead of having the
        // whole region re-read every time another one queues.
        __builder.AddAttribute(3, "aria-atomic", "false");

        foreach (var message in Polite)
        {
            __builder.OpenComponent<EvviviaToast>(4);
            __builder.AddComponentParameter(5, "Message", message);
            __builder.AddComponentParameter(6, "OnDismiss", EventCallback.Factory.Create<Guid>(this, Toasts.Dismiss));
            // Keying by message id keeps each EvviviaToast instance, with its own countdown and
            // pause state, tied to its message when toasts before it are removed.
            __builder.SetKey(message.Id);
            __builder.CloseComponent();
        }

        __builder.CloseElement();

        __builder.AddContent(7, "\n\n");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "evvivia-toast-region");
        __builder.AddAttribute(10, "aria-live", "assertive");
        __builder.AddAttribute(11, "aria-atomic", "false");

        foreach (var message in Assertive)
        {
            __builder.OpenComponent<EvviviaToast>(12);
            __builder.AddComponentParameter(13, "Message", message);
            __builder.AddComponentParameter(14, "OnDismiss", EventCallback.Factory.Create<Guid>(this, Toasts.Dismiss));
            __builder.SetKey(message.Id);
            __builder.CloseComponent();
        }

        __builder.CloseElement();
    }

    public void Dispose()
    {
        Toasts.Changed -= OnToastsChanged;
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Extensions;
using Brateria.Components.Services;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaToast;

/// <summary>
/// One toast whose auto-dismiss timer pauses on hover or focus. The time still owed is kept in
/// _remaining between runs.
/// </summary>
public class EvviviaToast : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancels the countdown while the reader has the toast paused; <c>null</c>
    /// when there is nothing left waiting to dismiss.
    /// </summary>
    private CancellationTokenSource? _countdown;

    /// <summary>
    /// When the current countdown was started, used to charge the time already
    /// elapsed when the reader pauses.
    /// </summary>
    private DateTimeOffset _resumedAt;

    /// <summary>
    /// The time left before dismissing, banked against hover and focus.
    /// </summary>
    private TimeSpan _remaining;

    /// <summary>
    /// Whether the entering animation has run for this toast.
    /// </summary>
    private bool _entered;

    /// <summary>
    /// Whether the pointer is over the toast, and whether focus is inside it.
    /// </summary>
    private bool _hovered;
    private bool _focused;

    /// <summary>
    /// Gets or sets the toast to render.
    /// </summary>
    [Parameter, EditorRequired]
    public EvviviaToastMessage Message { get; set; } = null!;

    /// <summary>
    /// Gets or sets the accessible label of the dismiss action.
    /// </summary>
    [Parameter]
    public string DismissLabel { get; set; } = "Melding sluiten";

    /// <summary>
    /// Gets or sets the callback invoked when the toast is dismissed, by the reader or by the timer.
    /// </summary>
    [Parameter]
    public EventCallback<Guid> OnDismiss { get; set; }

    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-toast",
        "evvivia-toast--" + Message.Status.GetValue(),
        _entered ? "evvivia-toast--entered" : null
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void OnInitialized()
    {
        // With no AutoDismissAfter, _remaining is zero, so Resume never starts a countdown. The
        // toast stays until the reader dismisses it.
        _remaining = Message.AutoDismissAfter ?? TimeSpan.Zero;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Only the first render adds the entered class, so the toast first appears without it and
        // then changes state once.
        if (!firstRender)
        {
            return;
        }

        _entered = true;
        StateHasChanged();

        // The countdown starts after the toast is on screen, not at initialisation.
        Resume();
    }

    /// <summary>
    /// Holds the toast open because the reader is reading it.
    /// </summary>
    private void Pause()
    {
        // With no countdown running there is nothing to charge. A second pause, for example focus
        // arriving while hovered, changes nothing.
        if (_countdown is null)
        {
            return;
        }

        // Subtracts the running time. For example, 5 s remaining and paused after 2 s leaves 3 s.
        // A late pause can go negative, hence the clamp to zero.
        _remaining -= DateTimeOffset.UtcNow - _resumedAt;
        CancelCountdown();

        if (_remaining < TimeSpan.Zero)
        {
            _remaining = TimeSpan.Zero;
        }
    }

    private void Resume()
    {
        // No restart without auto-dismiss, with no time left, or while a countdown already runs.
        if (Message.AutoDismissAfter is null || _remaining <= TimeSpan.Zero || _countdown is not null)
        {
            return;
        }

        var countdown = new CancellationTokenSource();
        _countdown = countdown;
        _resumedAt = DateTimeOffset.UtcNow;

        // Fire and forget. Cancelling this source ends the delay quietly through the catch below.
        _ = RunCountdownAsync(_remaining, countdown.Token);
    }

    private async Task RunCountdownAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The delay completes off the renderer's context, so dismissal is marshalled back through
        // InvokeAsync.
        await InvokeAsync(DismissAsync);
    }

    private Task DismissAsync()
    {
        // Cancelled first, so a reader's click cannot be followed by a second dismissal from the
        // timer.
        CancelCountdown();

        return OnDismiss.InvokeAsync(Message.Id);
    }

    private void CancelCountdown()
    {
        var countdown = _countdown;
        // The field is cleared before cancel and dispose, so Pause and Resume immediately see no
        // countdown.
        _countdown = null;
        countdown?.Cancel();
        countdown?.Dispose();
    }

    public void Dispose()
    {
        // Stops a pending delay from dismissing a toast that is already removed.
        CancelCountdown();

        GC.SuppressFinalize(this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", CssClass);
        __builder.AddAttribute(2, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hovered = true; Pause(); }));
        __builder.AddAttribute(3, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _hovered = false; if (!_focused) Resume(); }));
        __builder.AddAttribute(4, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _focused = true; Pause(); }));
        __builder.AddAttribute(5, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _focused = false; if (!_hovered) Resume(); }));

        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "evvivia-toast__icon");
        __builder.AddAttribute(8, "aria-hidden", "true");

        __builder.OpenComponent<EvviviaIconView>(9);
        __builder.AddComponentParameter(10, "Icon", Message.Status.ToIcon());
        __builder.AddComponentParameter(11, "Size", EvviviaIconSize.Small);
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.AddMarkupContent(12, "\n\n    ");

        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "evvivia-toast__body");

        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "evvivia-sr-only");
        // Screen readers hear the status name and a colon before the title.
        __builder.AddContent(17, Message.Status.ToAccessibleName());
        __builder.AddContent(18, ":");
        __builder.CloseElement();

        __builder.AddMarkupContent(19, "\n        ");

        __builder.OpenElement(20, "strong");
        __builder.AddAttribute(21, "class", "evvivia-toast__title");
        __builder.AddContent(22, Message.Title);
        __builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Message.Body))
        {
            __builder.OpenElement(23, "p");
            __builder.AddAttribute(24, "class", "evvivia-toast__text");
            __builder.AddContent(25, Message.Body);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(26, "\n\n    ");

        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "evvivia-toast__dismiss");

        __builder.OpenComponent<EvviviaIconButton.EvviviaIconButton>(29);
        __builder.AddComponentParameter(30, "Icon", EvviviaIcons.Close);
        __builder.AddComponentParameter(31, "Label", DismissLabel);
        __builder.AddComponentParameter(32, "Variant", EvviviaVariant.Quiet);
        __builder.AddComponentParameter(33, "Size", Size.Small);
        __builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create(this, DismissAsync));
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.CloseElement();
    }
}

/*
 * Renders a full-screen busy overlay only between the SpinnerService raising OnShow and raising
 * OnHide, and OnUpdate replaces the message while the overlay is shown. The handlers are attached
 * in OnInitialized and detached in Dispose, so a disposed component stops reacting to the shared
 * service. Each handler sets its state and then queues a re-render with InvokeAsync, which runs
 * StateHasChanged on the component's dispatcher whichever thread raised the event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// Shows a busy overlay with a message while SpinnerService says so.
/// </summary>
public class Spinner : ComponentBase, IDisposable
{
    [Inject] private SpinnerService SpinnerService { get; set; } = default!;

    private bool IsVisible { get; set; }

    private string Message { get; set; } = "";

    protected override void OnInitialized()
    {
        SpinnerService.OnShow += ShowSpinner;
        SpinnerService.OnHide += HideSpinner;
        SpinnerService.OnUpdate += UpdateMessage;
    }

    private void ShowSpinner(string message)
    {
        Message = message;
        IsVisible = true;
        InvokeAsync(StateHasChanged);
    }

    private void HideSpinner()
    {
        IsVisible = false;
        InvokeAsync(StateHasChanged);
    }

    private void UpdateMessage(string message)
    {
        Message = message;
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden the component renders nothing at all, so no overlay element stays in the
        // page.
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "spinner-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "spinner-border");
        builder.AddAttribute(4, "role", "status");
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "spinner-message");
        // The message is added as text content, not markup.
        builder.AddContent(7, Message);
        builder.CloseElement();
        builder.CloseElement();
    }

    public void Dispose()
    {
        SpinnerService.OnShow -= ShowSpinner;
        SpinnerService.OnHide -= HideSpinner;
        SpinnerService.OnUpdate -= UpdateMessage;
    }
}

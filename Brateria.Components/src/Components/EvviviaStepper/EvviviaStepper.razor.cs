using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Models;

namespace Brateria.Components.Components.EvviviaStepper;

/// <summary>
/// Indicates what step in a sequence is current, which are finished and which are
/// upcoming.
/// </summary>
public class EvviviaStepper : ComponentBase
{
    /// <summary>
    /// Gets or sets the steps in order, starting at 1.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<EvviviaStep> Steps { get; set; } = Array.Empty<EvviviaStep>();

    /// <summary>
    /// Gets or sets the number of the current step (1-based). Steps below are finished, steps above
    /// are upcoming.
    /// </summary>
    [Parameter]
    public int Current { get; set; } = 1;

    [Parameter]
    public EventCallback<int> CurrentChanged { get; set; }

    /// <summary>
    /// Gets or sets whether completed steps can be revisited (back-navigation).
    /// Makes completed steps clickable;
    /// the current and upcoming steps remain inactive.
    /// </summary>
    [Parameter]
    public bool Navigable { get; set; }

    /// <summary>
    /// Gets or sets the accessible label of the progress indicator.
    /// </summary>
    [Parameter]
    public string AriaLabel { get; set; } = "Stappen";

    /// <summary>
    /// Gets or sets the word that precedes the step number in the screen reader
    /// label, as in "Stap 2".
    /// </summary>
    [Parameter]
    public string StepLabel { get; set; } = "Stap";

    /// <summary>
    /// Gets or sets the screen reader text for completed steps.
    /// </summary>
    [Parameter]
    public string CompletedText { get; set; } = "Voltooid";

    /// <summary>
    /// Gets or sets the screen reader text for upcoming steps.
    /// </summary>
    [Parameter]
    public string UpcomingText { get; set; } = "Nog te doen";

    /// <summary>
    /// Gets or sets additional CSS classes on the container.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Math.Clamp needs max ≥ min, and Math.Max keeps that true when Steps is empty. Current 0
    /// gives 1; Current 9 with 4 steps gives 4.
    /// </summary>
    private int CurrentStep => Math.Clamp(Current, 1, Math.Max(Steps.Count, 1));

    private string CssClass => string.Join(
        " ",
        new[] { "evvivia-stepper", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// The current step is checked first. Every comparison uses the clamped CurrentStep, so an
    /// out-of-range Current still marks exactly one step as current.
    /// </summary>
    private string StepClass(int number) => number switch
    {
        _ when number == CurrentStep => "evvivia-stepper__step evvivia-stepper__step--current",
        _ when number < CurrentStep => "evvivia-stepper__step evvivia-stepper__step--completed",
        _ => "evvivia-stepper__step evvivia-stepper__step--upcoming"
    };

    /// <summary>
    /// Can only go back to a step that is already completed.
    /// </summary>
    private async Task GoToAsync(int number)
    {
        // Re-choosing the current step raises no CurrentChanged.
        if (number == CurrentStep)
        {
            return;
        }
        // The local value is updated so the stepper re-renders at once, before the parent binds
        // the new value back.
        Current = number;
        await CurrentChanged.InvokeAsync(number);
    }

    /// <summary>
    /// The current step gets no state text; aria-current="step" already announces it.
    /// </summary>
    private string? StateText(int number) => number switch
    {
        _ when number == CurrentStep => null,
        _ when number < CurrentStep => CompletedText,
        _ => UpcomingText
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered when there are no steps, not even the nav landmark.
        if (Steps.Count > 0)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", CssClass);
            builder.AddAttribute(2, "aria-label", AriaLabel);
            builder.OpenElement(3, "ol");
            builder.AddAttribute(4, "class", "evvivia-stepper__list");
            for (var index = 0; index < Steps.Count; index++)
            {
                var number = index + 1;
                var step = Steps[index];
                var completed = number < CurrentStep;
                var isCurrent = number == CurrentStep;
                builder.OpenElement(5, "li");
                builder.AddAttribute(6, "class", StepClass(number));
                builder.AddAttribute(7, "aria-current", isCurrent ? "step" : null);
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "evvivia-stepper__rail");
                // The rail and its marker are decorative. The step state reaches screen readers
                // only through the sr-only texts in Body.
                builder.AddAttribute(10, "aria-hidden", "true");
                builder.AddMarkupContent(11, "<span class=\"evvivia-stepper__line evvivia-stepper__line--before\"></span>\n                    ");
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "evvivia-stepper__marker");
                builder.AddContent(14, MarkerContent(number, step));
                builder.CloseElement();
                builder.AddMarkupContent(15, "\n                    <span class=\"evvivia-stepper__line evvivia-stepper__line--after\"></span>");
                builder.CloseElement();
                // Only completed steps become buttons, and only when Navigable. The current and
                // upcoming steps stay plain spans.
                if (Navigable && completed)
                {
                    builder.OpenElement(16, "button");
                    builder.AddAttribute(17, "type", "button");
                    builder.AddAttribute(18, "class", "evvivia-stepper__target");
                    builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(number)));
                    builder.AddContent(20, Body(step, number));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(21, "span");
                    builder.AddAttribute(22, "class", "evvivia-stepper__target");
                    builder.AddContent(23, Body(step, number));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// A completed step always shows the check mark, even when the step has its own Icon.
    /// </summary>
    private RenderFragment MarkerContent(int number, EvviviaStep step) => number switch
    {
        _ when number < CurrentStep => builder =>
        {
            builder.OpenComponent<EvviviaIconView>(0);
            builder.AddComponentParameter(1, nameof(EvviviaIconView.Icon), EvviviaIcons.Check);
            builder.AddComponentParameter(2, nameof(EvviviaIconView.Size), EvviviaIconSize.Small);
            builder.CloseComponent();
        },
        _ when step.Icon is { } icon => builder =>
        {
            builder.OpenComponent<EvviviaIconView>(0);
            builder.AddComponentParameter(1, nameof(EvviviaIconView.Icon), icon);
            builder.AddComponentParameter(2, nameof(EvviviaIconView.Size), EvviviaIconSize.Small);
            builder.CloseComponent();
        },
        _ => builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddContent(1, number);
            builder.CloseElement();
        }
    };

    private RenderFragment Body(EvviviaStep step, int number) => builder =>
    {
        builder.AddMarkupContent(0, "\n            ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "evvivia-sr-only");
        // Gives screen readers a prefix such as "Stap 2." before the label.
        builder.AddContent(3, StepLabel);
        builder.AddContent(4, " ");
        builder.AddContent(5, number);
        builder.AddContent(6, ".");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n            ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "evvivia-stepper__label");
        builder.AddContent(10, step.Label);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(step.Description))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "evvivia-stepper__description");
            builder.AddContent(13, step.Description);
            builder.CloseElement();
        }
        var stateText = StateText(number);
        if (stateText is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "evvivia-sr-only");
            builder.AddContent(16, stateText);
            builder.CloseElement();
        }
    };
}

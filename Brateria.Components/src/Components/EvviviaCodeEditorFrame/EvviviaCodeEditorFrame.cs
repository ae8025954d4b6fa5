using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Interop;

namespace Brateria.Components.Components.EvviviaCodeEditorFrame;

/// <summary>
/// The presentation frame every session-type control renders through: an
/// outlined container around the control's own editing surface, an optional
/// status line beneath it, and the keyboard hint DATA-006 requires inside an
/// editor that would otherwise trap keyboard focus.
///
/// A trap's query is not whether <c>EvviviaCodeEditor</c> uses Monaco but whether
/// any session-type control reaches for this frame and then forgets the hint;
/// rendering it here, unconditionally, is what makes forgetting it impossible.
/// </summary>
public class EvviviaCodeEditorFrame : ComponentBase
{
    /// <summary>
    /// The id applied to the control's own <c>Id</c>, for the hint's
    /// <c>aria-describedby</c> and for <c>EvviviaField</c>'s label. Auto-generated
    /// when not supplied: a control in a session type has no root element of
    /// its own to hand to <c>EvviviaFieldWiring</c>, so the id has to originate
    /// here where it can be given to both the child and the label in one
    /// place.
    /// </summary>
    [Parameter]
    public string ControlId { get; set; } = $"evvivia-code-editor-{Guid.NewGuid():N}";

    /// <summary>The slotted editing surface — for example the Monaco <c>EvviviaCodeEditor</c> itself.</summary>
    [Parameter, EditorRequired]
    public RenderFragment<EvviviaCodeEditorContext> ChildContent { get; set; } = default!;

    /// <summary>Optional status line, such as validation state, rendered beneath the control, separate from the hint below.</summary>
    [Parameter]
    public RenderFragment? Status { get; set; }

    /// <summary>Whether the control is disabled, on top of the enclosing field's own state.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// The hint telling keyboard users they can leave the editor with Escape,
    /// then Tab.
    ///
    /// Deliberately an input to the frame rather than a constant baked into it:
    /// a constant could only ever hold the wrong sentence for every language
    /// except the one it was written in, so each consumer supplies its own.
    /// </summary>
    [Parameter]
    public string KeyboardHint { get; set; } =
        "Druk op Escape en daarna Tab om de editor te verlaten.";

    /// <summary>
    /// Whether to render the hint. It renders below <see cref="Status"/> by
    /// default; set this to <c>false</c> only when the hint text is repeated
    /// somewhere the keyboard user is guaranteed to encounter it, never as a
    /// way of silencing a missing translation.
    /// </summary>
    [Parameter]
    public bool ShowKeyboardHint { get; set; } = true;

    /// <summary>Fixed editor height, e.g. <c>"20rem"</c>. On the inner editor container, not on the outer frame, so the status below it stays out of a resizing box.</summary>
    [Parameter]
    public string Height { get; set; } = "20rem";

    /// <summary>Extra classes on the outer frame (utilities only).</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Null when the frame is used outside an EvviviaField; Resolve then works from ControlId alone.
    /// </summary>
    [CascadingParameter] private EvviviaFieldContext? Field { get; set; }

    [Inject] private EvviviaFormsInterop Interop { get; set; } = default!;

    private ElementReference _container;

    /// <summary>
    /// Effective field wiring. Looked up rather than bound: cascading values
    /// are named by declaring type, and nothing in <c>ChildContent</c> can
    /// cascade the id — that has to come from here, where the frame has to
    /// know it to build the hint's id from it at all.
    /// </summary>
    private EvviviaFieldWiring Wiring =>
        EvviviaFieldWiring.Resolve(Field, ControlId, null, Disabled);

    /// <summary>
    /// Built from the resolved id, which can come from the field rather than ControlId. For
    /// example, id "query" gives "query-keyboard-hint".
    /// </summary>
    private string HintId => $"{Wiring.ControlId}-keyboard-hint";

    /// <summary>
    /// A hidden hint or blank hint text renders nothing, and its id is then left out of
    /// DescribedBy.
    /// </summary>
    private bool HasHint => ShowKeyboardHint && !string.IsNullOrWhiteSpace(KeyboardHint);

    private string? DescribedBy
    {
        get
        {
            // Joins the field's ids and the hint id with a space, for example "query-error
            // query-keyboard-hint".
            var ids = string.Join(' ',
                new[] { Wiring.DescribedBy, HasHint ? HintId : null }
                    .Where(id => !string.IsNullOrWhiteSpace(id)));

            // Null instead of an empty string when neither id exists.
            return ids.Length > 0 ? ids : null;
        }
    }

    /// <summary>
    /// Rebuilt on every access, so each render hands the child a fresh record.
    /// </summary>
    private EvviviaCodeEditorContext Context => new(
        Wiring.ControlId, Wiring.LabelledBy, DescribedBy, Wiring.IsInvalid, Wiring.IsRequired);

    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-code-frame",
        Wiring.IsInvalid  ? "evvivia-code-frame--invalid"  : null,
        Wiring.IsDisabled ? "evvivia-code-frame--disabled" : null,
        Class,
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script owns the container's ARIA across renders:
        // DescribedBy folds in the hint, which Brateria authored and the child
        // has no knowledge of.
        var applied = $"{DescribedBy}|{Wiring.IsInvalid}|{Wiring.IsRequired}";
        // The signature has the form "ids|True|False". The first render always applies; later
        // renders call the script only when the described-by ids, invalid or required state have
        // changed.
        if (!firstRender && applied == _appliedSignature) return;

        _appliedSignature = applied;
        await Interop.ApplyFieldAriaAsync(_container, DescribedBy, Wiring.IsInvalid, Wiring.IsRequired);
    }

    private string? _appliedSignature;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "evvivia-code-frame__editor");
        // Height goes verbatim into the style, for example "20rem" gives "block-size: 20rem;".
        builder.AddAttribute(4, "style", $"block-size: {Height};");
        builder.AddElementReferenceCapture(5, element => _container = element);
        // A null ChildContent leaves the editor container empty.
        builder.AddContent(6, ChildContent?.Invoke(Context));
        builder.CloseElement();

        // The footer renders only when there is a status or a hint to put in it.
        if (Status is not null || HasHint)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "evvivia-code-frame__footer");

            if (Status is not null)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "evvivia-code-frame__status");
                builder.AddContent(11, Status);
                builder.CloseElement();
            }

            if (HasHint)
            {
                builder.OpenElement(12, "p");
                builder.AddAttribute(13, "class", "evvivia-code-frame__hint");
                // This id must equal HintId, because DescribedBy refers to it.
                builder.AddAttribute(14, "id", HintId);
                builder.AddContent(15, KeyboardHint);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

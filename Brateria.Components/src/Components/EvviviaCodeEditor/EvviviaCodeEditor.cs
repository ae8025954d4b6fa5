using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaCodeEditorFrame;
using Brateria.Components.Interop;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaCodeEditor;

/// <summary>
/// A code editor backed by Monaco, the first control to render through
/// <c>EvviviaCodeEditorFrame</c>.
///
/// A session child of the frame, not a whole styled control of its own: this
/// renders nothing but the frame and the Monaco container the frame hands it,
/// and everything else Monaco offers is reachable through
/// <see cref="EditorOptions"/> without a new parameter.
///
/// Wiring comes from the cascading <see cref="EvviviaFieldContext"/> (every
/// session-type child participates in the same field plumbing) with the
/// standalone fallback derived from the frame's own <c>ControlId</c>; the
/// frame applies the container's ARIA, since this component never writes to
/// DOM it does not own.
/// </summary>
public class EvviviaCodeEditor : ComponentBase, IAsyncDisposable
{
    [Inject] private EvviviaMonacoInterop Monaco { get; set; } = default!;

    [CascadingParameter] private EvviviaFieldContext? Field { get; set; }

    /// <summary>The editor content. Bind it (<c>@bind-Value</c>) to read edits back.</summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;

    /// <summary>Notifies the parent that the value changed, under <see cref="UpdateOn"/>'s timing.</summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// A Monaco language id, e.g. <c>"json"</c>, <c>"typescript"</c> or
    /// <c>"markdown"</c>; defaults to <c>"plaintext"</c>. Changing it after
    /// render switches the live editor's language without re-creating it.
    /// </summary>
    [Parameter]
    public string Language { get; set; } = "plaintext";

    /// <summary>
    /// Whether <see cref="ValueChanged"/> fires with every keystroke
    /// (<c>Input</c>) or only when an edit is committed (<c>Change</c>).
    /// </summary>
    [Parameter]
    public EvviviaUpdateOn UpdateOn { get; set; } = EvviviaUpdateOn.Change;

    /// <summary>Whether the editor content can be read but not edited.</summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>Whether the editor is disabled; it is then read-only and the frame shows it disabled.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Forwarded to the frame; see <see cref="EvviviaCodeEditorFrame.EvviviaCodeEditorFrame"/>.</summary>
    [Parameter]
    public string Height { get; set; } = "20rem";

    /// <summary>
    /// Extra Monaco editor options, merged over this component's own defaults
    /// (language, theme, minimap, etc.). Consulted once, at creation: changing
    /// it later has no effect, unlike every other parameter here.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, object>? EditorOptions { get; set; }

    /// <summary>
    /// Forwarded to the frame's status slot.
    ///
    /// There is no default sentence: an empty editor and a filled one say
    /// very different things, so there is no single fallback that would be
    /// more true than rendering nothing at all.
    /// </summary>
    [Parameter]
    public RenderFragment? Status { get; set; }

    /// <summary>Forwarded to the frame; see <see cref="EvviviaCodeEditorFrame.EvviviaCodeEditorFrame.KeyboardHint"/>.</summary>
    [Parameter]
    public string KeyboardHint { get; set; } =
        "Druk op Escape en daarna Tab om de editor te verlaten.";

    /// <summary>Shown inside the frame when Monaco is not present on the page.</summary>
    [Parameter]
    public string MissingEditorText { get; set; } =
        "De code-editor is niet beschikbaar: Monaco is niet geladen op deze pagina.";

    /// <summary>Extra classes on the inner editor container (utilities only).</summary>
    [Parameter]
    public string? Class { get; set; }

    // Unlike EvviviaInput, whose whole reason for being is a native form field
    // that carries its own value, Monaco's surface is not one of those, so the
    // field below is the only guard against echoing back what
    // ReportAsync itself just reported.
    private string _lastKnown = string.Empty;
    private ElementReference _host;
    private DotNetObjectReference<EvviviaCodeEditor>? _selfRef;
    private IJSObjectReference? _editor;
    /// <summary>
    /// Null until the first-render check completes. Only false shows the missing-editor notice, so
    /// nothing flashes while the check runs.
    /// </summary>
    private bool? _monacoAvailable;
    /// <summary>
    /// Captured while the frame's ChildContent renders and read later by CreateAsync for the
    /// container's ARIA.
    /// </summary>
    private EvviviaCodeEditorContext? _wiring;

    // What was last pushed into the running editor for the attribute Monaco
    // can change after creation, so OnAfterRenderAsync can diff rather than
    // re-push on every unrelated render of the parent.
    private string? _appliedLanguage;
    private bool _appliedReadOnly;

    private bool _created;

    // EditorOptions is consulted once, at creation; UpdateOn shapes which
    // method handles each change notification rather than what Monaco is
    // configured with, so neither contributes to IsReadOnly. ReadOnly, the
    // local Disabled and the enclosing field's IsDisabled each make the
    // editor read-only.
    private bool IsReadOnly => ReadOnly || Disabled || (Field?.IsDisabled ?? false);
    /// <summary>
    /// Unlike IsReadOnly, ReadOnly is excluded here, so a read-only editor is not styled as
    /// disabled.
    /// </summary>
    private bool IsDisabled => Disabled || (Field?.IsDisabled ?? false);

    /// <summary>
    /// Three phases: the first pass checks for Monaco and re-renders, the next pass creates the
    /// editor, and every later pass diffs parameters into it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _monacoAvailable = await Monaco.IsAvailableAsync();

            // The frame has to render either way: it is what shows the
            // missing-editor notice below when _monacoAvailable is false, so
            // its OnAfterRenderAsync still has to run to supply the container.
            StateHasChanged();
            return;
        }

        // Without Monaco nothing more happens on any later render; the notice is all that shows.
        if (_monacoAvailable != true) return;

        if (!_created)
        {
            // Set before the await, so a render arriving while creation is pending does not create
            // a second editor.
            _created = true; // on the .NET side, not the script, which owns the DOM side

            await CreateAsync();
            // Nothing is pushed after creation: the config already carried the current value,
            // language and read-only state.
            return;
        }

        // Pushed only when it actually differs from what Monaco was last told,
        // and only for the three attributes changed after creation: value,
        // language and read-only. Theme, options and the editor instance
        // itself all stay untouched otherwise.
        if (_lastKnown != Value)
        {
            // Recorded before setValue. If the script reports the pushed text back, ReportAsync
            // finds it equal and raises no ValueChanged.
            _lastKnown = Value;
            await EvviviaMonacoInterop.InvokeAsync(_editor, "setValue", Value);
        }

        if (_appliedLanguage != Language)
        {
            _appliedLanguage = Language;
            await EvviviaMonacoInterop.InvokeAsync(_editor, "setLanguage", Language);
        }

        if (_appliedReadOnly != IsReadOnly)
        {
            _appliedReadOnly = IsReadOnly;
            await EvviviaMonacoInterop.InvokeAsync(_editor, "setReadOnly", IsReadOnly);
        }
    }

    // ─── Creation ─────────────────────────────────────────────────────────────

    private async Task CreateAsync()
    {
        // Reuses an existing reference rather than creating a second one.
        _selfRef ??= DotNetObjectReference.Create(this);

        // These baselines come from the same values sent in the config, so the first diff pass
        // finds nothing to push.
        _lastKnown = Value;
        _appliedLanguage = Language;
        _appliedReadOnly = IsReadOnly;

        // EditorOptions goes through as-is under "monaco", including when it is null.
        var config = new Dictionary<string, object?>
        {
            ["value"] = Value,
            ["language"] = Language,
            ["readOnly"] = IsReadOnly,
            ["updateOnInput"] = UpdateOn == EvviviaUpdateOn.Input,
            ["monaco"] = EditorOptions,
        };

        // If no context has been captured, the ids go as null and both flags as false.
        var aria = new Dictionary<string, object?>
        {
            ["controlId"] = _wiring?.ControlId,
            ["labelledBy"] = _wiring?.LabelledBy,
            ["describedBy"] = _wiring?.DescribedBy,
            ["invalid"] = _wiring?.IsInvalid ?? false,
            ["required"] = _wiring?.IsRequired ?? false,
        };

        _editor = await Monaco.CreateAsync(_host, config, aria, _selfRef);
    }

    // ─── .NET callbacks from the interop script ───────────────────────────────

    /// <summary>Called from the interop script on every keystroke, under <see cref="UpdateOn"/>.</summary>
    [JSInvokable]
    public Task OnEditorInput(string value) => ReportAsync(value);

    /// <summary>Called from the interop script on blur, under <see cref="UpdateOn"/>.</summary>
    [JSInvokable]
    public Task OnEditorCommit(string value) => ReportAsync(value);

    private async Task ReportAsync(string value)
    {
        // Input and commit can report the same text, for example typing and then blurring. The
        // duplicate raises no second ValueChanged.
        if (_lastKnown == value) return;

        _lastKnown = value;
        // Value is set locally as well, so the next after-render pass sees it equal to _lastKnown
        // and does not push it back into Monaco.
        Value = value;

        await ValueChanged.InvokeAsync(value);
    }

    // ─── Disposal ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // The editor is released first, while the reference it was created with is still live.
        await EvviviaHandle.ReleaseAsync(_editor);
        _selfRef?.Dispose();

        GC.SuppressFinalize(this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaCodeEditorFrame.EvviviaCodeEditorFrame>(0);
        builder.AddComponentParameter(1, "Status", Status);
        builder.AddComponentParameter(2, "Height", Height);
        // The combined IsDisabled is passed, so a disabled field also styles the frame as
        // disabled.
        builder.AddComponentParameter(3, "Disabled", IsDisabled);
        builder.AddComponentParameter(4, "KeyboardHint", KeyboardHint);
        builder.AddComponentParameter(5, "Class", Class);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment<EvviviaCodeEditorContext>)(editor => content =>
        {
            _wiring = editor;

            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "evvivia-code-editor");
            // The host div renders even when Monaco is missing, so the reference is always
            // captured.
            content.AddElementReferenceCapture(9, element => _host = element);
            content.CloseElement();

            if (_monacoAvailable == false)
            {
                content.OpenElement(10, "p");
                content.AddAttribute(11, "class", "evvivia-code-editor__missing");
                // role="alert" makes assistive tech announce the notice when it appears after the
                // first-render check.
                content.AddAttribute(12, "role", "alert");
                content.AddContent(13, MissingEditorText);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }
}

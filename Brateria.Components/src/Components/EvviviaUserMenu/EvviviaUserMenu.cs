/*
 * Renders a user chip button that toggles a popover of caller-supplied content and reports each
 * open and close through OpenChanged. Opening only sets state; the outside-close listener is
 * attached in OnAfterRenderAsync once the popover exists, with the root element and a .NET
 * reference through which script calls CloseFromOutside. Every close path (trigger click, Escape,
 * a click inside the popover, the outside call) goes through CloseAsync, which releases that
 * listener. Escape also sets a flag so focus returns to the trigger after the next render.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.Icons;
using Brateria.Components.Interop;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaUserMenu;

public class EvviviaUserMenu : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Created on the first open, reused for later attachments and disposed only in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<EvviviaUserMenu>? _selfRef;
    /// <summary>
    /// Non-null only while a listener is attached: set after a render while open, cleared by
    /// DetachOutsideCloseAsync.
    /// </summary>
    private IJSObjectReference? _outsideCloseHandle;
    private ElementReference _rootElement;
    private ElementReference _triggerElement;

    /// <summary>
    /// Whether the popover is currently open.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Set when a keyboard close hands focus back to the trigger after the next render.
    /// </summary>
    private bool _returnFocusPending;

    /// <summary>
    /// Gets or sets the interop service that dismisses the popover.
    /// </summary>
    [Inject]
    private EvviviaPopoverInterop Popover { get; set; } = null!;

    /// <summary>
    /// Gets or sets the current user's name, shown in the collapsed chip.
    /// </summary>
    [Parameter, EditorRequired]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organisation being viewed, shown in the collapsed chip.
    /// </summary>
    /// <remarks>
    /// When no organisation is given the row is omitted.
    /// </remarks>
    [Parameter]
    public string? Organisation { get; set; }

    /// <summary>
    /// Gets or sets the popover content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets a callback that is invoked when the popover is opened or closed.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Gets or sets additional CSS classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Fixed per instance, so several menus on a page get distinct ids. For example,
    /// "evvivia-user-menu-&lt;32 hex&gt;-trigger" and "-menu" tie aria-controls to the popover.
    /// </summary>
    private string BaseId { get; } = $"evvivia-user-menu-{Guid.NewGuid():N}";

    private string TriggerId => BaseId + "-trigger";

    /// <summary>
    /// The trigger's aria-controls always names this id, but the element carrying it is rendered
    /// only while open.
    /// </summary>
    private string MenuId => BaseId + "-menu";

    /// <summary>
    /// Null entries (closed state, no Class) and a whitespace-only Class are dropped, so a closed
    /// menu without Class gets just "evvivia-user-menu".
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-user-menu",
        _open ? "evvivia-user-menu--open" : null,
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    private Task ToggleAsync()
    {
        return _open ? CloseAsync() : OpenAsync();
    }

    /// <summary>
    /// No listener is attached here because the popover element does not exist until the render
    /// that follows this event.
    /// </summary>
    private async Task OpenAsync()
    {
        if (_open)
        {
            return;
        }

        _open = true;
        await OpenChanged.InvokeAsync(true);
    }

    private async Task CloseAsync()
    {
        if (!_open)
        {
            return;
        }

        // Cleared before the awaits, so a second close arriving meanwhile stops at the guard
        // instead of detaching again or raising OpenChanged(false) twice.
        _open = false;
        await DetachOutsideCloseAsync();
        await OpenChanged.InvokeAsync(false);
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        if (args.Key != "Escape" || !_open)
        {
            return;
        }

        // Set before closing so the render after this event hands focus back to the trigger in
        // OnAfterRenderAsync.
        _returnFocusPending = true;
        await CloseAsync();
    }

    /// <summary>
    /// Script calls this through _selfRef; the call is not a UI event handler, so the component
    /// would not re-render on its own, hence StateHasChanged.
    /// </summary>
    [JSInvokable]
    public async Task CloseFromOutside()
    {
        if (!_open)
        {
            return;
        }

        await CloseAsync();
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render but attaches only while open with nothing attached, so renders
        // while open reuse one listener; after a close the handle is null and the next open
        // attaches afresh.
        if (_open && _outsideCloseHandle is null)
        {
            _selfRef ??= DotNetObjectReference.Create(this);
            _outsideCloseHandle = await Popover.AttachOutsideCloseAsync(_rootElement, _selfRef);
        }

        if (_returnFocusPending)
        {
            // Cleared before the await so a render during focusing does not focus the trigger
            // again.
            _returnFocusPending = false;
            await _triggerElement.FocusAsync();
        }
    }

    private Task DetachOutsideCloseAsync()
    {
        var handle = _outsideCloseHandle;
        // Cleared before the release is awaited so no later path sees the old handle; a repeated
        // call passes null.
        _outsideCloseHandle = null;
        return EvviviaHandle.ReleaseAsync(handle);
    }

    public async ValueTask DisposeAsync()
    {
        await DetachOutsideCloseAsync();
        _selfRef?.Dispose();
        GC.SuppressFinalize(this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", CssClass);
        __builder.AddElementReferenceCapture(2, value => _rootElement = value);

        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "class", "evvivia-user-menu__trigger");
        __builder.AddAttribute(6, "id", TriggerId);
        __builder.AddAttribute(7, "aria-controls", MenuId);
        __builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        // Attached to the button only; the popover is its sibling, so Escape pressed inside the
        // popover does not reach this handler.
        __builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        __builder.AddElementReferenceCapture(11, value => _triggerElement = value);

        __builder.OpenComponent<EvviviaAvatar.EvviviaAvatar>(12);
        __builder.AddComponentParameter(13, "Name", Name);
        __builder.AddComponentParameter(14, "Size", Size.Medium);
        __builder.AddComponentParameter(15, "Decorative", true);
        __builder.CloseComponent();

        __builder.AddMarkupContent(16, "\n\n        ");

        __builder.OpenElement(17, "span");
        __builder.AddAttribute(18, "class", "evvivia-user-menu__identity");

        __builder.OpenElement(19, "strong");
        __builder.AddAttribute(20, "class", "evvivia-user-menu__name");
        __builder.AddContent(21, Name);
        __builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Organisation))
        {
            __builder.OpenElement(22, "small");
            __builder.AddAttribute(23, "class", "evvivia-user-menu__organisation");

            __builder.OpenComponent<EvviviaIconView>(24);
            __builder.AddComponentParameter(25, "Icon", EvviviaIcons.Building);
            __builder.AddComponentParameter(26, "Size", EvviviaIconSize.Small);
            __builder.CloseComponent();

            __builder.AddMarkupContent(27, "\n                    ");

            __builder.OpenElement(28, "span");
            __builder.AddAttribute(29, "class", "evvivia-user-menu__organisation-name");
            __builder.AddContent(30, Organisation);
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(31, "\n\n        ");

        __builder.OpenElement(32, "span");
        __builder.AddAttribute(33, "class", "evvivia-user-menu__indicator");
        __builder.AddAttribute(34, "aria-hidden", "true");

        __builder.OpenComponent<EvviviaIconView>(35);
        __builder.AddComponentParameter(36, "Icon", EvviviaIcons.ChevronDown);
        __builder.AddComponentParameter(37, "Size", EvviviaIconSize.Small);
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.CloseElement();

        if (_open)
        {
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "evvivia-user-menu__menu");
            __builder.AddAttribute(40, "id", MenuId);
            // Any click inside the popover, including one on its content, bubbles here and closes
            // it.
            __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            __builder.AddContent(42, ChildContent);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}

/*
 * Dialog that lists, adds and deletes access labels for one inventory repository. Every action
 * goes through Execute, including the first load. Execute sets _busy, runs the action, turns
 * exceptions into an _error message and then reloads _labels from InventoryAccessLabelService for
 * the current user. While _busy is true the controls are disabled, new Execute calls are dropped
 * and both close paths ignore the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaOverlay;
using Brateria.Components.Components.EvviviaTable;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Services.SelectionList;

namespace Brateria.Enterprise.Portal.Pages.Components;

[Authorize]
public class InventoryAccessLabelsDialog : ComponentBase {

    #region Parameters

    [Parameter]
    public SelectionListInventoryEdit Inventory { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }
    #endregion

    #region Dependency injection

    [Inject]
    private ILogger<InventoryAccessLabelsDialog> Logger { get; set; }

    [Inject]
    private InventoryAccessLabelService Labels { get; set; }

    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; }
    #endregion

    #region Lifecycle

    protected override Task OnInitializedAsync() {

        // There is nothing to do on start, so Execute gets a no-op; its reload step then fills
        // _labels and records any load error.
        return Execute(() => Task.CompletedTask);
    }
    #endregion

    #region Rendering

    /// <summary>
    /// The dialog is always rendered with Open set to true. Visibility is not tracked here, and
    /// closing is reported outward only through Close and OnClose.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {

        builder.OpenComponent<EvviviaWorkspaceDialog>(0);
        builder.AddComponentParameter(1, "Open", true);
        builder.AddComponentParameter(2, "Title", "Folderlabels — " + Inventory.RepositoryName);
        builder.AddComponentParameter(3, "OpenChanged",
            EventCallback.Factory.Create<bool>(this, open => !open ? Close() : Task.CompletedTask));
        // Cancelling the request while busy keeps the dialog up until the running add, delete or
        // reload has finished.
        builder.AddComponentParameter(4, "OnClosing", EventCallback.Factory.Create<EvviviaCloseRequest>(this, request => {

            if (_busy) { request.Cancel(); }
        }));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder) {

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "aria-label", "Accesslabels beheren");
        builder.AddAttribute(8, ScopeAttribute);
        builder.AddMarkupContent(9, "<p b-cvsss9bihl>Beheer de beschikbare accesslabels voor deze repository. Wijs ze via Inventory aan folders toe.</p>");

        // The alert paragraph appears only when the last Execute left a message; Execute clears
        // _error at the start of each action.
        if (_error != null) {

            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "role", "alert");
            builder.AddAttribute(12, "class", "text-danger");
            builder.AddAttribute(13, ScopeAttribute);
            builder.AddContent(14, _error);
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "inventory-accesslabel-add");
        builder.AddAttribute(17, ScopeAttribute);
        builder.OpenComponent<EvviviaField>(18);
        builder.AddComponentParameter(19, "Label", "Nieuw accesslabel");
        builder.AddComponentParameter(20, "ControlId", "new-inventory-accesslabel");
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(field => {

            field.OpenComponent<EvviviaTextInput>(22);
            field.AddComponentParameter(23, "MaxLength", (int?)128);
            field.AddComponentParameter(24, "UpdateOn", EvviviaUpdateOn.Input);
            field.AddComponentParameter(25, "Disabled", _busy);
            field.AddComponentParameter(26, "Value", _name);
            field.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\r\n                ");
        builder.OpenComponent<EvviviaButton>(29);
        builder.AddComponentParameter(30, "ButtonText", "Toevoegen");
        builder.AddComponentParameter(31, "OnButtonClick", EventCallback.Factory.Create(this, Add));
        builder.AddComponentParameter(32, "Variant", EvviviaVariant.Secondary);
        // Add stays disabled while busy or while the name is empty or whitespace, such as "  ".
        // The name itself goes to AddAsync untrimmed.
        builder.AddComponentParameter(33, "Disabled", _busy || string.IsNullOrWhiteSpace(_name));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "style", "max-height:50vh;overflow:auto");
        builder.AddAttribute(37, ScopeAttribute);
        builder.OpenComponent<EvviviaTable>(38);
        builder.AddComponentParameter(39, "Caption", "Accesslabels");
        builder.AddComponentParameter(40, "HasActionColumn", true);
        builder.AddComponentParameter(41, "ChildContent", (RenderFragment)BuildRows);
        builder.CloseComponent();

        // The empty-state text is held back while busy. During the initial load, when _labels is
        // still the empty array, it does not appear.
        if (!_busy && _labels.Count == 0) {

            builder.AddMarkupContent(64, "<p b-cvsss9bihl>Er zijn nog geen accesslabels beschikbaar.</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the header and one row per entry in the last loaded _labels. It reads only component
    /// state and calls no service.
    /// </summary>
    private void BuildRows(RenderTreeBuilder builder) {

        builder.AddMarkupContent(42, "<thead b-cvsss9bihl><tr b-cvsss9bihl><th b-cvsss9bihl>Accesslabel</th><th b-cvsss9bihl>Folders</th><th b-cvsss9bihl>Rollen</th><th b-cvsss9bihl></th></tr></thead>");
        builder.OpenElement(43, "tbody");
        builder.AddAttribute(44, ScopeAttribute);

        foreach (var label in _labels) {

            builder.OpenElement(45, "tr");
            builder.AddAttribute(46, ScopeAttribute);
            // Keying rows by label Id lets the renderer match rows by identity rather than by
            // position when an add or delete changes the list.
            builder.SetKey(label.Id);

            builder.OpenElement(47, "td");
            builder.AddAttribute(48, ScopeAttribute);
            builder.AddContent(49, label.Name);
            builder.CloseElement();

            builder.OpenElement(50, "td");
            builder.AddAttribute(51, ScopeAttribute);
            builder.AddContent(52, label.FolderCount);
            builder.CloseElement();

            builder.OpenElement(53, "td");
            builder.AddAttribute(54, ScopeAttribute);
            builder.AddContent(55, string.Join(", ", label.Roles));
            builder.CloseElement();

            builder.AddMarkupContent(56, "\r\n                            ");
            builder.OpenElement(57, "td");
            builder.AddAttribute(58, ScopeAttribute);
            builder.OpenComponent<EvviviaButton>(59);
            builder.AddComponentParameter(60, "ButtonText", "Verwijderen");
            // The lambda captures the foreach variable, which is fresh for each iteration, so each
            // button deletes its own row's label.
            builder.AddComponentParameter(61, "OnButtonClick", EventCallback.Factory.Create(this, () => Delete(label.Id)));
            builder.AddComponentParameter(62, "Variant", EvviviaVariant.Secondary);
            builder.AddComponentParameter(63, "Disabled", _busy);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
    #endregion

    #region Actions

    /// <summary>
    /// Closing is refused while busy, the same as the OnClosing cancel, so the dialog is not closed
    /// in the middle of an operation.
    /// </summary>
    private Task Close() {

        return _busy ? Task.CompletedTask : OnClose.InvokeAsync();
    }

    private Task Add() {

        return Execute(async () => {

            var user = (await AuthenticationStateTask).User;

            await Labels.AddAsync(user, Inventory.Id, _name);

            // The input is cleared only after AddAsync returns. If AddAsync throws, Execute
            // reports the error and the typed name stays for another try.
            _name = "";
        });
    }

    private Task Delete(Guid id) {

        return Execute(() => DeleteCore(id));
    }

    private async Task DeleteCore(Guid id) {

        var user = (await AuthenticationStateTask).User;

        await Labels.DeleteAsync(user, Inventory.Id, id);
    }

    /// <summary>
    /// Only one action runs at a time; a call made while _busy is true returns at once and is not
    /// queued. The list is reloaded whatever the outcome, so the table shows the service's state
    /// after a failure too.
    /// </summary>
    private async Task Execute(Func<Task> action) {

        if (_busy) { return; }

        _busy = true;

        _error = null;

        try {

            await action();
        }
        catch (UnauthorizedAccessException) {

            // A permission failure gets this fixed text, while an InvalidOperationException shows
            // its own Message. Any other exception is logged with the inventory Id and replaced by
            // a generic message.
            _error = "Alleen global admins mogen accesslabels beheren.";
        }
        catch (InvalidOperationException ex) {

            _error = ex.Message;
        }
        catch (Exception ex) {

            Logger.LogError(ex, "Accesslabelbeheer mislukt voor inventory {InventoryId}", Inventory.Id);

            _error = "Accesslabels konden niet worden verwerkt. Controleer de repositoryverbinding.";
        }

        // Every exception from the action is caught above, so control always reaches this reload.
        try {

            var user = (await AuthenticationStateTask).User;
            _labels = await Labels.ListAsync(user, Inventory.Id);
        }
        catch (Exception ex) {

            Logger.LogError(ex, "Accesslabels laden mislukt voor inventory {InventoryId}", Inventory.Id);
            // ??= keeps an earlier action error. When both the action and the reload fail, the
            // user sees the action's message and the load failure is only logged.
            _error ??= "Accesslabels konden niet worden geladen. Controleer de repositoryverbinding.";
        }
        finally {

            // _busy is reset only here, after the reload, so the controls stay disabled through
            // both the action and the refresh.
            _busy = false;
        }
    }
    #endregion

    #region Private data

    private const string ScopeAttribute = "b-cvsss9bihl";

    /// <summary>
    /// Starts as an empty array so the first render, which happens before loading finishes, can
    /// count it and iterate over it.
    /// </summary>
    private IReadOnlyList<InventoryAccessLabelUsage> _labels = Array.Empty<InventoryAccessLabelUsage>();

    private string _name = "";
    private string _error;
    private bool _busy;
    #endregion
}

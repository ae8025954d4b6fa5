/*
 * Renders an admin page where global administrators link repository inventories to a tenant and a
 * selection-list validation profile, switch them on or off and open a folder-label dialog.
 * Initialization loads the inventory list and the option lists through InventoryAdmin. Inline grid
 * editors write straight onto the row object. Choosing a tenant reloads the tenant-scoped options,
 * and Save persists the row and reloads the list. Every service call goes through Execute, which
 * allows one call at a time, turns failures into the _error text and reports success so grid
 * handlers can cancel the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Pages.Components;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;
namespace Brateria.Enterprise.Portal.Pages;
/// <summary>
/// The page needs an authenticated user who also satisfies the ClaimGlobalAdmin policy.
/// </summary>
[Authorize]
[Authorize (Policy = "ClaimGlobalAdmin")]
[Route ("/admininventories")]
public class AdminInventories : ComponentBase
{
    /// <summary>
    /// Stays null until the first list load succeeds; the grid is rendered only when both this and
    /// _options are set.
    /// </summary>
    private IReadOnlyList<SelectionListInventoryEdit>? _items;
    private TelerikGrid<SelectionListInventoryEdit>? _grid;
    /// <summary>
    /// Holds tenant and profile choices; replaced on edit start and on tenant change with options
    /// scoped to that tenant.
    /// </summary>
    private SelectionListAdminOptions? _options;
    private string? _error;
    private string? _message;
    /// <summary>
    /// True while an Execute action runs; it disables every editor and button and makes further
    /// Execute calls return false at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When set, the label dialog for this row is rendered; cleared by the dialog's OnClose, by
    /// starting an edit and by a successful save.
    /// </summary>
    private SelectionListInventoryEdit? _labelInventory;
    /// <inheritdoc />
    protected override void BuildRenderTree (RenderTreeBuilder builder)
    {
        builder.AddMarkupContent (0, "<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n");
        builder.OpenElement (1, "div");
        builder.AddAttribute (2, "class", "content");
        builder.AddAttribute (3, "style", "padding-top:66px");
        BuildSubmenu (builder, 4);
        builder.AddMarkupContent (5, "<div class=\"outer\"><div class=\"first title\">Inventories voor selectielijstvalidatie</div></div>");
        // _error and _message are rendered separately, so a stale success message can show beside
        // a new error; EditHandler clears _message itself.
        if (!string.IsNullOrEmpty (_error))
        {
            builder.OpenElement (6, "p");
            builder.AddAttribute (7, "role", "alert");
            builder.AddAttribute (8, "class", "text-danger");
            builder.AddContent (9, _error);
            builder.CloseElement ();
        }
        if (!string.IsNullOrEmpty (_message))
        {
            builder.OpenElement (10, "p");
            builder.AddAttribute (11, "role", "status");
            builder.AddContent (12, _message);
            builder.CloseElement ();
        }
        // If the list loads but the option load fails, _options stays null and the grid is not
        // shown.
        if (_items != null && _options != null)
        {
            BuildGrid (builder, 13);
            builder.AddMarkupContent (14, "<p style=\"margin:16px 28px\">Alle beschikbare repositories worden getoond. Koppel een tenant en profiel via Bewerken; de koppeling wordt pas bij Opslaan vastgelegd.</p>");
        }
        if (_labelInventory != null)
        {
            builder.OpenComponent<InventoryAccessLabelsDialog> (15);
            builder.AddComponentParameter (16, "Inventory", _labelInventory);
            // The callback is created through EventCallback.Factory with this component as
            // receiver, so clearing the field also re-renders and removes the dialog.
            builder.AddComponentParameter (17, "OnClose", EventCallback.Factory.Create (this, () => { _labelInventory = null; }));
            builder.CloseComponent ();
        }
        builder.CloseElement ();
    }
    private void BuildSubmenu (RenderTreeBuilder builder, int sequence)
    {
        // The region gives the submenu its own sequence numbering from 0, independent of the outer
        // tree.
        builder.OpenRegion (sequence);
        builder.OpenElement (0, "nav");
        builder.AddAttribute (1, "class", "submenu");
        builder.AddAttribute (2, "aria-label", "Sub navigation");
        builder.OpenElement (3, "ul");
        // Conditional entries keep fixed sequence numbers (5 and 13), so the diff stays stable
        // whether or not they render.
        AddMenuItem (builder, 4, "/adminusers", L["Users"]);
        // The Groups entry appears only for Database, Windows and Saml2 authentication.
        if (Global.AuthenticationType == AuthenticationTypes.Database
            || Global.AuthenticationType == AuthenticationTypes.Windows
            || Global.AuthenticationType == AuthenticationTypes.Saml2)
        {
            AddMenuItem (builder, 5, "/admingroups", L["Groups"]);
        }
        AddMenuItem (builder, 6, "/adminroles", L["Roles"]);
        AddMenuItem (builder, 7, "/admindeps", L["Departments"]);
        AddMenuItem (builder, 8, "/admintenants", L["Tenants"]);
        AddMenuItem (builder, 9, "/adminprojects", L["Projects"]);
        AddMenuItem (builder, 10, "/adminaccounts", L["Accounts"]);
        AddMenuItem (builder, 11, "/adminworkflows", L["Workflows"]);
        AddMenuItem (builder, 12, "/adminservices", L["Services"]);
        if (Global.EnableJwtViews)
        {
            AddMenuItem (builder, 13, "/adminexternalsystems", L["ExternalSystems"]);
        }
        AddMenuItem (builder, 14, "/adminsettings", L["Settings"]);
        AddMenuItem (builder, 15, "/adminmodels", L["Models"]);
        // The entry for this page is static, marked active and not localized.
        builder.AddMarkupContent (16, "<li class=\"active\"><a href=\"/admininventories\">Inventories</a></li>");
        builder.CloseElement ();
        builder.CloseElement ();
        builder.CloseRegion ();
    }
    private static void AddMenuItem (RenderTreeBuilder builder, int sequence, string href, string text)
    {
        // Each item gets its own region, so all items can use the same inner sequence numbers 0 to
        // 3.
        builder.OpenRegion (sequence);
        builder.OpenElement (0, "li");
        builder.OpenElement (1, "a");
        builder.AddAttribute (2, "href", href);
        builder.AddContent (3, text);
        builder.CloseElement ();
        builder.CloseElement ();
        builder.CloseRegion ();
    }
    private void BuildGrid (RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion (sequence);
        builder.OpenComponent<TelerikGrid<SelectionListInventoryEdit>> (0);
        builder.AddComponentParameter (1, "Data", _items);
        builder.AddComponentParameter (2, "Pageable", true);
        builder.AddComponentParameter (3, "PageSize", 15);
        builder.AddComponentParameter (4, "Sortable", true);
        // Inline mode edits the row in place; the editor templates in BuildColumns change the same
        // row object that Save later sends to the service.
        builder.AddComponentParameter (5, "EditMode", GridEditMode.Inline);
        builder.AddComponentParameter (6, "Class", "bottomBorder usergrid");
        builder.AddComponentParameter (7, "OnEdit", EventCallback.Factory.Create<GridCommandEventArgs> (this, EditHandler));
        builder.AddComponentParameter (8, "OnUpdate", EventCallback.Factory.Create<GridCommandEventArgs> (this, UpdateHandler));
        builder.AddComponentParameter (9, "GridColumns", (RenderFragment)BuildColumns);
        builder.AddComponentReferenceCapture (10, value => _grid = (TelerikGrid<SelectionListInventoryEdit>)value);
        builder.CloseComponent ();
        builder.CloseRegion ();
    }
    /// <summary>
    /// Field strings must match property names of SelectionListInventoryEdit for display, sorting
    /// and editing.
    /// </summary>
    private void BuildColumns (RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn> (0);
        builder.AddComponentParameter (1, "Field", "RepositoryName");
        builder.AddComponentParameter (2, "Title", "Repository");
        builder.AddComponentParameter (3, "Editable", false);
        builder.CloseComponent ();

        builder.OpenComponent<GridColumn> (4);
        builder.AddComponentParameter (5, "Field", "TenantName");
        builder.AddComponentParameter (6, "Title", "Tenant");
        // The editor template casts the grid context to the row, so the editor reads and writes
        // that row directly.
        builder.AddComponentParameter (7, "EditorTemplate", (RenderFragment<object>)(context => editor => BuildTenantEditor (editor, (SelectionListInventoryEdit)context)));
        builder.CloseComponent ();

        builder.OpenComponent<GridColumn> (8);
        builder.AddComponentParameter (9, "Field", "ProfileName");
        builder.AddComponentParameter (10, "Title", "SelectionListValidation-profiel");
        builder.AddComponentParameter (11, "EditorTemplate", (RenderFragment<object>)(context => editor => BuildProfileEditor (editor, (SelectionListInventoryEdit)context)));
        builder.CloseComponent ();

        builder.OpenComponent<GridColumn> (12);
        builder.AddComponentParameter (13, "Field", "IsEnabled");
        builder.AddComponentParameter (14, "Title", "Actief");
        builder.AddComponentParameter (15, "Width", "100px");
        // View mode shows a disabled checkbox; only the editor template can change IsEnabled.
        builder.AddComponentParameter (16, "Template", (RenderFragment<object>)(context => view => BuildEnabledView (view, (SelectionListInventoryEdit)context)));
        builder.AddComponentParameter (17, "EditorTemplate", (RenderFragment<object>)(context => editor => BuildEnabledEditor (editor, (SelectionListInventoryEdit)context)));
        builder.CloseComponent ();

        builder.OpenComponent<GridCommandColumn> (18);
        builder.AddComponentParameter (19, "Title", "Acties");
        builder.AddComponentParameter (20, "Width", "210px");
        // The command buttons do not depend on the row, so the context is ignored.
        builder.AddComponentParameter (21, "ChildContent", (RenderFragment<object>)(context => BuildCommands));
        builder.CloseComponent ();

        builder.OpenComponent<GridColumn> (22);
        builder.AddComponentParameter (23, "Title", "Folderlabels");
        builder.AddComponentParameter (24, "Width", "140px");
        builder.AddComponentParameter (25, "Editable", false);
        builder.AddComponentParameter (26, "Template", (RenderFragment<object>)(context => view => BuildLabelsButton (view, (SelectionListInventoryEdit)context)));
        builder.CloseComponent ();
    }
    private void BuildTenantEditor (RenderTreeBuilder builder, SelectionListInventoryEdit row)
    {
        // The selection is not written to the row directly; TenantChanged sets TenantId only after
        // the new options load.
        builder.OpenComponent<EvviviaSelect<int>> (0);
        builder.AddComponentParameter (1, "Value", row.TenantId);
        builder.AddComponentParameter (2, "ValueChanged", EventCallback.Factory.Create<int> (this, value => TenantChanged (row, value)));
        // The null-forgiving operator holds because the grid, and therefore this editor, renders
        // only when _options is set.
        builder.AddComponentParameter (3, "Options", PortalOptions.From (_options!.Tenants, item => item.Id, item => item.Name));
        builder.AddComponentParameter (4, "Disabled", _busy);
        builder.AddComponentParameter (5, "Placeholder", "Selecteer een tenant");
        builder.CloseComponent ();
    }
    private void BuildProfileEditor (RenderTreeBuilder builder, SelectionListInventoryEdit row)
    {
        builder.OpenComponent<EvviviaSelect<string>> (0);
        builder.AddComponentParameter (1, "Value", row.ProfileKey);
        builder.AddComponentParameter (2, "ValueChanged", EventCallback.Factory.Create<string> (this, value => { SetProfile (row, value); }));
        builder.AddComponentParameter (3, "Options", PortalOptions.From (_options!.Profiles, item => item.Key, item => item.Name));
        // Profiles stay locked until a tenant is picked. A row with TenantId 0 cannot get a
        // profile, and TenantChanged has to succeed first.
        builder.AddComponentParameter (4, "Disabled", _busy || row.TenantId == 0);
        builder.AddComponentParameter (5, "Placeholder", "Niet gekoppeld");
        builder.CloseComponent ();
    }
    private static void BuildEnabledView (RenderTreeBuilder builder, SelectionListInventoryEdit row)
    {
        builder.OpenComponent<EvviviaCheckbox> (0);
        builder.AddComponentParameter (1, "Value", row.IsEnabled);
        builder.AddComponentParameter (2, "Disabled", true);
        builder.AddComponentParameter (3, "AriaLabel", "Actief");
        builder.CloseComponent ();
    }
    private void BuildEnabledEditor (RenderTreeBuilder builder, SelectionListInventoryEdit row)
    {
        builder.OpenComponent<EvviviaCheckbox> (0);
        builder.AddComponentParameter (1, "Disabled", _busy);
        builder.AddComponentParameter (2, "AriaLabel", "Actief");
        builder.AddComponentParameter (3, "Value", row.IsEnabled);
        // Only the in-memory row changes here; nothing is stored until the Save command reaches
        // UpdateHandler.
        builder.AddComponentParameter (4, "ValueChanged", EventCallback.Factory.Create<bool> (this, value => { row.IsEnabled = value; }));
        builder.CloseComponent ();
    }
    /// <summary>
    /// Save and Cancel get ShowInEdit, so they appear while the row is in edit mode; Edit appears
    /// while it is not.
    /// </summary>
    private void BuildCommands (RenderTreeBuilder builder)
    {
        AddCommandButton (builder, 0, "Edit", "Bewerken", false);
        AddCommandButton (builder, 1, "Save", "Opslaan", true);
        AddCommandButton (builder, 2, "Cancel", "Annuleren", true);
    }
    private void AddCommandButton (RenderTreeBuilder builder, int sequence, string command, string text, bool showInEdit)
    {
        builder.OpenRegion (sequence);
        builder.OpenComponent<GridCommandButton> (0);
        builder.AddComponentParameter (1, "Command", command);
        // When the flag is false, sequence 2 is skipped rather than renumbered, so the later
        // parameters keep stable sequence numbers.
        if (showInEdit)
        {
            builder.AddComponentParameter (2, "ShowInEdit", true);
        }
        // Disabling commands while busy blocks a second grid command during a service call, as
        // well as Execute's own guard.
        builder.AddComponentParameter (3, "Enabled", !_busy);
        builder.AddComponentParameter (4, "ChildContent", (RenderFragment)(content => content.AddContent (0, text)));
        builder.CloseComponent ();
        builder.CloseRegion ();
    }
    private void BuildLabelsButton (RenderTreeBuilder builder, SelectionListInventoryEdit row)
    {
        builder.OpenComponent<EvviviaButton> (0);
        builder.AddComponentParameter (1, "ButtonText", "Folderlabels");
        builder.AddComponentParameter (2, "OnButtonClick", EventCallback.Factory.Create (this, () => { OpenLabels (row); }));
        builder.AddComponentParameter (3, "Variant", EvviviaVariant.Secondary);
        // A row whose Id is Guid.Empty cannot open the label dialog.
        builder.AddComponentParameter (4, "Disabled", _busy || row.Id == Guid.Empty);
        builder.CloseComponent ();
    }
    /// <summary>
    /// The task is awaited with the null-forgiving operator; if no value cascades, the resulting
    /// exception lands in Execute's general catch and shows the generic error.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    private void OpenLabels (SelectionListInventoryEdit row)
    {
        // Setting the field from an EventCallback triggers a re-render, and BuildRenderTree then
        // shows the dialog for this row.
        _labelInventory = row;
    }
    /// <inheritdoc />
    protected override async Task OnInitializedAsync ()
    {
        await Execute (async () =>
        {
            var principal = (await AuthenticationStateTask!).User;
            // The list loads before the options. If either call throws, Execute sets _error and
            // the page shows the error without the grid.
            _items = await InventoryAdmin.ListAsync (principal);
            _options = await InventoryAdmin.OptionsAsync (principal);
        });
    }
    private async Task EditHandler (GridCommandEventArgs args)
    {
        // Editing starts from a clean state: the old success message and any open label dialog are
        // cleared.
        _message = null;
        _labelInventory = null;
        // If the options for the row's tenant cannot be loaded, or another action is running, the
        // edit is cancelled, so editors never open with options from another tenant.
        args.IsCancelled = !await Execute (async () =>
        {
            _options = await InventoryAdmin.OptionsAsync (
                (await AuthenticationStateTask!).User,
                ((SelectionListInventoryEdit)args.Item).TenantId);
        });
    }
    private async Task TenantChanged (SelectionListInventoryEdit row, int tenantId)
    {
        await Execute (async () =>
        {
            // The options load before the row is touched. If the load fails, the row keeps its old
            // tenant, profile and config, and the select keeps its value.
            var options = await InventoryAdmin.OptionsAsync (
                (await AuthenticationStateTask!).User,
                tenantId);
            row.TenantId = tenantId;
            // Profile and config are reset because they belong to the previous tenant. The profile
            // select then shows its placeholder until SetProfile runs again.
            row.ProfileId = Guid.Empty;
            row.ConfigId = Guid.Empty;
            _options = options;
        });
    }
    private void SetProfile (SelectionListInventoryEdit row, string key)
    {
        // The key is looked up in the current tenant's options. A null or unknown key sets both
        // ConfigId and ProfileId to Guid.Empty, which leaves the row unlinked.
        var selected = _options!.Profiles.FirstOrDefault (x => x.Key == key);
        row.ConfigId = selected?.ConfigId ?? Guid.Empty;
        row.ProfileId = selected?.ProfileId ?? Guid.Empty;
    }
    private async Task UpdateHandler (GridCommandEventArgs args)
    {
        // On failure the update is cancelled, so the row stays in edit mode with its values and
        // _error explains why.
        args.IsCancelled = !await Execute (async () =>
        {
            var principal = (await AuthenticationStateTask!).User;
            await InventoryAdmin.SaveAsync (principal, (SelectionListInventoryEdit)args.Item);
            // After a successful save the list is reloaded, so the grid shows the stored state,
            // not the edited object.
            _items = await InventoryAdmin.ListAsync (principal);
            _labelInventory = null;
            _message = "Inventory opgeslagen.";
        });
    }
    /// <summary>
    /// Runs one action at a time and returns true only when it finishes without an exception. A
    /// call made while busy returns false without clearing or setting _error.
    /// </summary>
    private async Task<bool> Execute (Func<Task> action)
    {
        if (_busy) return false;
        _busy = true;
        // Clearing the error first means a successful retry removes the earlier message.
        _error = null;
        try
        {
            await action ();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            _error = "Geen toegang tot deze beheeractie, tenant of profiel.";
        }
        catch (InvalidOperationException ex)
        {
            _error = ex.Message;
        }
        catch (Exception)
        {
            _error = "De inventory-instellingen konden niet worden verwerkt.";
        }
        finally
        {
            // Resetting in finally re-enables the editors and later actions on every path,
            // including failed ones.
            _busy = false;
        }
        return false;
    }
    [Inject]
    private IStringLocalizer<AdminRoles> L { get; set; } = default!;
    [Inject]
    private SelectionListInventoryAdminService InventoryAdmin { get; set; } = default!;
}

/*
 * Inventory sub-navigation with four links and a repository drop-down. The link whose key equals
 * ActivePage is marked active. The drop-down is fed from the injected
 * InventoryRepositorySelection. Picking a repository selects it on that service and then raises
 * OnRepositoryChanged, and _changing blocks further picks until the callback finishes.
 */
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages.Components;

[Authorize]
public class InventoryNavigation : ComponentBase {

    #region Parameters

    [Parameter]
    public string ActivePage { get; set; }

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback OnRepositoryChanged { get; set; }
    #endregion
    
    #region Dependency injection

    [Inject]
    private IStringLocalizer<InventoryPageResources> L { get; set; }

    [Inject]
    private InventoryRepositorySelection Repositories { get; set; }
    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder) {

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "submenu inventory-navigation");
        builder.AddAttribute(2, "aria-label", L["SubNavigation"].Value);
        builder.OpenElement(3, "ul");

        // Each AddLink call uses six sequence numbers, sequence through sequence + 5. Starting at
        // 4, the links take 4–9, 10–15, 16–21 and 22–27, so the next element starts at 28.
        AddLink(builder, 4, "dashboard", "/inventorydashboard", "Dashboard");
        AddLink(builder, 10, "query", "/inventoryquery", "Query");
        AddLink(builder, 16, "collections", "/inventorycollections", "Configuration");
        AddLink(builder, 22, "reports", "/inventoryreports", "Reports");

        builder.OpenElement(28, "li");
        builder.AddAttribute(29, "class", "right inventory-repository-selector");
        builder.OpenComponent<EvviviaField>(30);
        builder.AddComponentParameter(31, "Class", "portal-inline-field");
        builder.AddComponentParameter(32, "Label", L["Repository"].Value);
        builder.AddComponentParameter(33, "ControlId", "inventory-repository");
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)BuildRepositorySelect);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddLink(RenderTreeBuilder builder, int sequence, string page, string href, string textKey) {

        builder.OpenElement(sequence, "li");
        // A null class value makes Blazor leave the attribute out, so only the active link carries
        // a class.
        builder.AddAttribute(sequence + 1, "class", ActivePage == page ? "active" : null);
        builder.OpenElement(sequence + 2, "a");
        builder.AddAttribute(sequence + 3, "href", href);
        builder.AddContent(sequence + 4, L[textKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 5, "\r\n        ");
    }

    private void BuildRepositorySelect(RenderTreeBuilder builder) {

        builder.OpenComponent<EvviviaSelect<string>>(35);
        builder.AddComponentParameter(36, "Value", Repositories.SelectedName);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeRepositoryAsync));
        // Each option uses the repository name as both value and display text, and the selection
        // is tracked by name.
        builder.AddComponentParameter(38, "Options",
            PortalOptions.From<InventoryRepositoryItem, string>(Repositories.Repositories, item => item.Name, item => item.Name));
        // Disabled while the parent is busy, while a change is in progress, or when there is no
        // repository to pick.
        builder.AddComponentParameter(39, "Disabled", Busy || _changing || Repositories.Repositories.Count == 0);
        builder.CloseComponent();
    }
    #endregion

    #region Events

    private async Task ChangeRepositoryAsync(string name) {

        // Ignores the pick while busy or changing, when it repeats the current selection, or when
        // the name matches no listed repository.
        if (Busy || _changing || name == Repositories.SelectedName
            || !Repositories.Repositories.Any(x => x.Name == name)) {
            return;
        }

        _changing = true;

        try {

            // The selection is updated before the callback, so SelectedName already holds the new
            // name when OnRepositoryChanged runs.
            Repositories.Select(name);

            await OnRepositoryChanged.InvokeAsync();
        }
        finally {

            // Reset in finally so that a callback which throws cannot leave the selector disabled.
            _changing = false;
        }
    }
    #endregion

    #region Private data

    private bool _changing;
    #endregion
}

/*
 * Settings dialog for the dashboard page. It reads and writes the page's state directly through
 * the Page parameter, so Page must be set before the first render. The page's IsSettingsVisible
 * flag opens the dialog, and closing it clears that flag. Inside, a button adds a tile to the
 * selected dashboard. A checkbox turns dashboard edit mode on and off, and it is disabled while
 * the view model reports that editing is not allowed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components
{
    [Authorize]
    public class DashboardSettingsDialog : ComponentBase
    {
        [Parameter] public DashboardPage Page { get; set; }
        [Inject] private IStringLocalizer<DashboardPage> L { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            builder.AddComponentParameter(1, "Open", Page.IsSettingsVisible);
            builder.AddComponentParameter(2, "Title", L["Settings_EditTitle"].Value);
            // The callback has this dialog as its receiver, so after the flag is cleared the
            // dialog renders again and reads Open as false.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => Page.IsSettingsVisible = false));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "windowbody");

                body.OpenComponent<EvviviaButton>(7);
                body.AddComponentParameter(8, "ButtonText", L["Button_AddTile"].Value);
                body.AddComponentParameter(9, "OnButtonClick", EventCallback.Factory.Create(this, () =>
                {
                    Page.ViewModel.SelectedDashboard.AddTile();
                    // The callback's automatic rerender covers only this dialog. The view model's
                    // StateHasChanged delegate is invoked so the tile list elsewhere is refreshed
                    // too. If that delegate is null, the call throws.
                    Page.ViewModel.StateHasChanged.Invoke();
                }));
                body.AddComponentParameter(10, "Variant", EvviviaVariant.Primary);
                body.CloseComponent();
                body.AddMarkupContent(11, "\r\n\r\n            ");

                body.OpenElement(12, "div");
                body.AddAttribute(13, "class", "mt-sm");
                body.OpenComponent<EvviviaCheckbox>(14);
                body.AddComponentParameter(15, "Id", "chkeditmode");
                // The Disabled value is read at each render, so a change in CanDashboardEditMode
                // shows up only when this dialog renders again.
                body.AddComponentParameter(16, "Disabled", !Page.ViewModel.CanDashboardEditMode);
                body.AddComponentParameter(17, "Label", L["EnableEditing_Label"].Value);
                body.AddComponentParameter(18, "Value", Page.ViewModel.IsDashboardEditMode);
                // Value and ValueChanged together form a two-way binding. Each checkbox toggle
                // writes straight to the view model, with no separate save step.
                body.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Page.ViewModel.IsDashboardEditMode = value));
                body.CloseComponent();
                body.CloseElement();

                body.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}

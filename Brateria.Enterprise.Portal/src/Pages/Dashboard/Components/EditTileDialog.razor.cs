/*
 * Dialog for editing one tile's chart type. Whether it is open depends only on whether the page's
 * EditTileDialogVm is set. Setting it opens the dialog, and both the close action and Cancel set
 * it back to null. Chart type changes are written straight into that object as soon as they are
 * picked. Cancel only drops the reference to the object. It does not undo a ChartType value
 * already written.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using BlazorPro.BlazorSize;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Shared.Components;
using Microsoft.JSInterop;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components
{
    [Authorize]
    public class EditTileDialog : ComponentBase
    {
        [Parameter] public DashboardPage ViewModel { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private IStringLocalizer<DashboardPage> L { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            // The parameter named ViewModel holds the DashboardPage itself. The dialog state lives
            // on the page's EditTileDialogVm.
            builder.AddComponentParameter(1, "Open", ViewModel?.EditTileDialogVm != null);
            builder.AddComponentParameter(2, "Title", L["EditTileSettings_Title"].Value);
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => ViewModel.EditTileDialogVm = null));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "windowbody");

                // The body fragment can run while EditTileDialogVm is null, so the selector is
                // emitted only when there is an object to read from.
                if (ViewModel?.EditTileDialogVm != null)
                {
                    body.OpenComponent<EvviviaSelect<string>>(7);
                    // The options are built again from ChartTypesList on every render. A value
                    // missing from that list cannot be chosen here.
                    body.AddComponentParameter(8, "Options", PortalOptions.From<string>(ViewModel.EditTileDialogVm.ChartTypesList));
                    body.AddComponentParameter(9, "Value", ViewModel.EditTileDialogVm.ChartType);
                    body.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ViewModel.EditTileDialogVm.ChartType = value));
                    body.CloseComponent();
                }

                // The Notes header is outside the null check, so it is rendered in every state.
                body.OpenElement(11, "span");
                body.AddAttribute(12, "class", "windowbodyheader");
                body.AddContent(13, L["Notes"].Value);
                body.CloseElement();

                body.CloseElement();
            }));
            builder.AddAttribute(14, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(15);
                actions.AddComponentParameter(16, "ButtonText", L["Button_Cancel"].Value);
                // This does the same as OnClose above, so closing the dialog and pressing Cancel
                // leave the page in the same state.
                actions.AddComponentParameter(17, "OnButtonClick", EventCallback.Factory.Create(this, () => ViewModel.EditTileDialogVm = null));
                actions.AddComponentParameter(18, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}

/*
 * Renders a dialog that shows the batch error message held by the bound view model, with one
 * primary button below it. Both closing the dialog and pressing the button call NavigateToOverview
 * on the view model, so every way out of the dialog leads back to the overview.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Pages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class BatchLoadErrorDialog : ComponentBase
{
    [Parameter]
    public IBatchViewModel ViewModel { get; set; } = null!;

    [Inject]
    private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaDialog>(0);
        // The flag is read each time this component renders, so the dialog opens or closes only
        // after a re-render that follows a change to it.
        builder.AddComponentParameter(1, "Open", ViewModel.IsShowBatchErrorDialog);
        builder.AddComponentParameter(2, "Title", L["Dialog_BatchError_Title"].Value);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => ViewModel.NavigateToOverview()));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            // The message is added as text, so any markup in it is shown literally rather than
            // rendered.
            content.AddContent(5, ViewModel.BatchErrorMessage);
        }));
        builder.AddAttribute(6, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<EvviviaButton>(7);
            actions.AddComponentParameter(8, "ButtonText", L["ReturnToOverviewButton"].Value);
            actions.AddComponentParameter(9, "OnButtonClick", EventCallback.Factory.Create(this, () => ViewModel.NavigateToOverview()));
            actions.AddComponentParameter(10, "Variant", EvviviaVariant.Primary);
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

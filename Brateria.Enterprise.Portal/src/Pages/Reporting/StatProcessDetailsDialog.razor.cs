/*
 * Shows the process history of a reporting item in a workspace dialog, with a paged, sortable
 * Telerik grid of StatsProcessStep rows. The dialog is open exactly while the view model's
 * HistoryProcessSteps is non-null. Both the dialog's close event and the Close button set that
 * list back to null, so it doubles as the open flag. Column titles and button text are localized
 * through the ReportingGeneral resources.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Reporting;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Pages;

namespace Brateria.Enterprise.Portal.Pages.Reporting
{
    [Authorize]
    public class StatProcessDetailsDialog : ComponentBase
    {
        [Inject] private IStringLocalizer<ReportingGeneral> L { get; set; } = null!;

        [Parameter] public ReportingGeneralViewModel ViewModel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            // A null ViewModel also counts as closed.
            builder.AddComponentParameter(1, "Open", ViewModel?.HistoryProcessSteps != null);
            builder.AddComponentParameter(2, "Title", L["ProcessHistory_Title"].Value);
            // This component is the callback's receiver, so it re-renders with Open false after
            // the list is cleared.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => { ViewModel.HistoryProcessSteps = null; }));
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                // Checked again because the child content can be built while the dialog is closed,
                // when there is no data to bind.
                if (ViewModel?.HistoryProcessSteps != null)
                {
                    content.OpenComponent<TelerikGrid<StatsProcessStep>>(5);
                    content.AddComponentParameter(6, "Data", ViewModel.HistoryProcessSteps);
                    content.AddComponentParameter(7, "SelectionMode", GridSelectionMode.Single);
                    content.AddComponentParameter(8, "Height", "65vh");
                    content.AddComponentParameter(9, "Class", "bottomBorder usergrid");
                    content.AddComponentParameter(10, "EditMode", GridEditMode.Incell);
                    // With 15 rows per page, 40 steps show as pages of 15, 15 and 10.
                    content.AddComponentParameter(11, "Pageable", true);
                    content.AddComponentParameter(12, "PageSize", 15);
                    content.AddComponentParameter(13, "Sortable", true);
                    // Region numbers 15 to 20 keep each column apart, so AddColumn can reuse
                    // sequence numbers 0 to 3 for every call.
                    content.AddComponentParameter(14, "GridColumns", (RenderFragment)(columns =>
                    {
                        AddColumn(columns, 15, "ActivityName", "ProcessHistory_Activity");
                        AddColumn(columns, 16, "StartProcessTime", "ProcessHistory_Start");
                        AddColumn(columns, 17, "EndProcessTime", "ProcessHistory_End");
                        AddColumn(columns, 18, "User", "ProcessHistory_User");
                        AddColumn(columns, 19, "State", "ProcessHistory_State");
                        AddColumn(columns, 20, "Note", "ProcessHistory_Note");
                    }));
                    content.CloseComponent();
                }
            }));
            builder.AddComponentParameter(21, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(22);
                actions.AddComponentParameter(23, "ButtonText", L["Button_Close"].Value);
                // Does the same as the dialog's OnClose, so either way of closing leaves the view
                // model in one state.
                actions.AddComponentParameter(24, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.HistoryProcessSteps = null; }));
                actions.AddComponentParameter(25, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one auto-width column bound to the named StatsProcessStep property and titled with
        /// the localized string for titleKey. The region gives the column its own sequence number
        /// space, so each caller must pass a distinct region number per column.
        /// </summary>
        private void AddColumn(RenderTreeBuilder builder, int region, string field, string titleKey)
        {
            builder.OpenRegion(region);
            builder.OpenComponent<GridColumn>(0);
            builder.AddComponentParameter(1, "Field", field);
            builder.AddComponentParameter(2, "Title", L[titleKey].Value);
            builder.AddComponentParameter(3, "Width", "auto");
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}

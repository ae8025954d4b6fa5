/*
 * Shows a modal dialog with a paged grid of process steps from the monitor view model. The dialog
 * is open exactly while `ViewModel.HistoryProcessSteps` is non-null. Both the dialog's own close
 * event and the Close button call `CloseHistory`, which clears that list. The render tree is built
 * by hand: `BuildRenderTree` supplies `RenderHistoryGrid` as the dialog body and `RenderActions`
 * as its footer, and the grid's columns come from `RenderHistoryColumns` via `AddColumn`.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Monitor.MainViewModels;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Monitor;

[Authorize]
public class ProcessHistoryDialog : ComponentBase
{
    /// <summary>
    /// Shared view model whose `HistoryProcessSteps` list both feeds the grid and decides whether
    /// the dialog is open.
    /// </summary>
    [Parameter] public MonitorListViewModel ViewModel { get; set; }
    [Inject] IStringLocalizer<MonitorList> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaWorkspaceDialog>(0);
        // A null view model or a null step list gives `Open = false`, so opening the dialog only
        // requires assigning a list to `HistoryProcessSteps`.
        builder.AddComponentParameter(1, "Open", ViewModel?.HistoryProcessSteps != null);
        builder.AddComponentParameter(2, "Title", L["ProcessHistory_Title"].Value);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, CloseHistory));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderHistoryGrid);
        // Sequence 44 is above the last number any grid column can take (40 + 3 = 43), so the
        // footer's sequence numbers never overlap the body's.
        builder.AddAttribute(44, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Clearing the list closes the dialog on the next render, because `Open` is derived from it.
    /// It also removes the grid, because `RenderHistoryGrid` checks the same list.
    /// </summary>
    private void CloseHistory()
    {
        ViewModel.HistoryProcessSteps = null;
    }

    private void RenderHistoryGrid(RenderTreeBuilder builder)
    {
        // Repeats the null check because the body fragment can render while the dialog is closed
        // or as it closes.
        if (ViewModel?.HistoryProcessSteps != null)
        {
            builder.OpenComponent<TelerikGrid<ProcessStep>>(5);
            builder.AddComponentParameter(6, "Data", ViewModel.HistoryProcessSteps);
            builder.AddComponentParameter(7, "SelectionMode", GridSelectionMode.Single);
            builder.AddComponentParameter(8, "Height", "65vh");
            builder.AddComponentParameter(9, "Class", "bottomBorder usergrid");
            builder.AddComponentParameter(10, "EditMode", GridEditMode.Inline);
            builder.AddComponentParameter(11, "Resizable", true);
            builder.AddComponentParameter(12, "PageSize", 15);
            builder.AddComponentParameter(13, "ShowColumnMenu", true);
            builder.AddAttribute(14, "GridColumns", (RenderFragment)RenderHistoryColumns);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Start sequences are spaced 5 apart because each column uses four numbers. For example, the
    /// column at 20 takes 20, 21, 22 and 23, leaving 24 free.
    /// </summary>
    private void RenderHistoryColumns(RenderTreeBuilder builder)
    {
        AddColumn(builder, 15, "ActivityName", "List_Activity");
        AddColumn(builder, 20, "StartProcessTime", "List_Start");
        AddColumn(builder, 25, "EndProcessTime", "List_End");
        AddColumn(builder, 30, "User", "List_User");
        AddColumn(builder, 35, "State", "List_State");
        AddColumn(builder, 40, "Note", "List_Note");
    }

    /// <summary>
    /// Uses `sequence` for the column and `sequence + 1` to `sequence + 3` for its parameters, so
    /// callers must leave at least four numbers between columns. The title is looked up in the
    /// localizer each time the column renders.
    /// </summary>
    private void AddColumn(RenderTreeBuilder builder, int sequence, string field, string titleKey)
    {
        builder.OpenComponent<GridColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "Field", field);
        builder.AddComponentParameter(sequence + 2, "Title", L[titleKey].Value);
        builder.AddComponentParameter(sequence + 3, "Width", "auto");
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaButton>(45);
        builder.AddComponentParameter(46, "ButtonText", L["Button_Close"].Value);
        builder.AddComponentParameter(47, "OnButtonClick", EventCallback.Factory.Create(this, CloseHistory));
        builder.AddComponentParameter(48, "Variant", EvviviaVariant.Secondary);
        builder.CloseComponent();
    }
}

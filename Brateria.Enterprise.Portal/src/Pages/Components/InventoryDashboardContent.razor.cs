/*
 * Code-behind for an inventory dashboard that shows process-step summaries as a sortable table,
 * paged fifteen rows at a time. SortSteps records the chosen column and direction and goes back to
 * the first page. VisibleSteps reads that state on each access, orders the steps, and keeps the
 * page number in range before slicing out one page.
 */
using Brateria.Enterprise.Portal.Data.Inventory;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Styles;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Pages.Components;

[Authorize]
public partial class InventoryDashboardContent
{
    [Parameter, EditorRequired]
    public InventoryDashboardSummary Summary { get; set; } = null!;

    [Inject]
    private IStringLocalizer<InventoryPageResources> L { get; set; } = null!;

    private int _stepPage = 1;
    private string? _stepSort;
    private EvviviaSortDirection _stepDirection = EvviviaSortDirection.None;

    /// <summary>
    /// The placeholder name "NoProcessStep" is shown through the localizer, while every other step
    /// name is displayed unchanged.
    /// </summary>
    private string LocalizeProcessStepName(string name)
        => name == "NoProcessStep" ? L["NoProcessStep"] : name;

    private void SortSteps(string field, EvviviaSortDirection direction)
    {
        _stepSort = field;
        _stepDirection = direction;
        _stepPage = 1;
    }

    private IEnumerable<InventoryProcessStepSummary> VisibleSteps
    {
        get
        {
            var rows = (IEnumerable<InventoryProcessStepSummary>)Summary.ProcessSteps;

            // An unrecognized or null sort field falls back to ordering by step name.
            Func<InventoryProcessStepSummary, object?> key = _stepSort switch
            {
                "ReadyCount" => row => row.ReadyCount,
                "ProcessingCount" => row => row.ProcessingCount,
                "CompletedCount" => row => row.CompletedCount,
                "ErrorCount" => row => row.ErrorCount,
                "TotalCount" => row => row.TotalCount,
                _ => row => row.ProcessStepName
            };

            // With direction None, rows keep the order of Summary.ProcessSteps.
            if (_stepDirection == EvviviaSortDirection.Ascending)
                rows = rows.OrderBy(key);
            else if (_stepDirection == EvviviaSortDirection.Descending)
                rows = rows.OrderByDescending(key);

            // For example, 31 steps give ceil(31/15) = 3 pages, and zero steps still give one
            // page. The clamp writes back to _stepPage, so a stored page beyond a shrunken list
            // snaps to the last page.
            var pageCount = Math.Max(1, (int)Math.Ceiling(Summary.ProcessSteps.Count / 15.0));
            _stepPage = Math.Clamp(_stepPage, 1, pageCount);

            // Page 3 skips 30 rows and yields at most 15.
            return rows.Skip((_stepPage - 1) * 15).Take(15);
        }
    }
}

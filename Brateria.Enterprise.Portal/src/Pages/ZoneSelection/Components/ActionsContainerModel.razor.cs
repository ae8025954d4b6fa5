/*
 * Provides the code-behind for the zone-selection actions panel, acting on a shared
 * `ZoneSelectionBatchViewModel`. Scroll requests that the view model stores in `AfterRenderAction`
 * are carried out through JavaScript once after rendering, then cleared. Enter in the search box
 * waits for pending keystroke updates before starting the content search. The zone grid is kept
 * grouped by `G`, both at first load and whenever the user removes that grouping.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components;

public class ActionsContainerModel : ComponentBase
{
    [Inject] protected IJSRuntime JsRuntime { get; set; }
    [Parameter] public ZoneSelectionBatchViewModel ViewModel { get; set; }

    /// <summary>
    /// Treats `AfterRenderAction` as a one-shot request. It is reset to `None` after the JS call so
    /// later renders do not scroll again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (ViewModel != null)
        {
            switch (ViewModel.AfterRenderAction)
            {
                case AfterRenderActions.ActiveSearchResultIntoView:
                    await JsRuntime.InvokeVoidAsync("scrollActiveSearchResultIntoView");
                    ViewModel.AfterRenderAction = AfterRenderActions.None;
                    break;
                case AfterRenderActions.ActiveZoneIntoView:
                    await JsRuntime.InvokeVoidAsync("scrollActiveZoneIntoView");
                    ViewModel.AfterRenderAction = AfterRenderActions.None;
                    break;
                default:
                    break;
            }
        }
    }

    public async void SearchKeyDown(KeyboardEventArgs args)
    {
        try
        {
            // Keys other than Enter only stamp the local update time. Enter waits while that stamp
            // is newer than `ContentSearchLastUpdateGlobal`.
            if (args.Key.Equals("Enter"))
            {
                int maxAttempts = 0;
                while (ViewModel.ContentSearchLastUpdate > ViewModel.ContentSearchLastUpdateGlobal)
                {
                    await Task.Delay(200);
                    // `maxAttempts` is compared before it is incremented, so the search is
                    // abandoned on the 21st 200 ms delay, roughly 4.2 seconds, without searching.
                    if (maxAttempts++ == 20) return;
                }
                await ViewModel.SearchContent();
                StateHasChanged();
            }
            else
            {
                ViewModel.ContentSearchLastUpdate = DateTime.Now;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// `InvokeAsync` moves the re-render onto the renderer's context, so view-model code can call
    /// this from any thread.
    /// </summary>
    public void NotifyStateHasChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    protected async Task ComposeContextMenuActions(ActionItem item)
    {
        ViewModel.ImageViewerViewModel.ComposeContextMenuActions(item);
        // The cursor flag is read only after the view model has composed the action, so the cursor
        // reflects the new comment-adding state.
        await JsRuntime.InvokeVoidAsync("setPageCommentCursor", ViewModel.ImageViewerViewModel.IsCommentAdding);
    }

    public TelerikGrid<SelectionZoneZ> GridRef { get; set; }

    /// <summary>
    /// Starts the grid grouped by the string member `G`.
    /// </summary>
    protected async Task OnStateInitHandler(GridStateEventArgs<SelectionZoneZ> args)
    {
        var state = new GridState<SelectionZoneZ>
        {
            GroupDescriptors = new List<GroupDescriptor>
                {
                    new ()
                    {
                        Member = nameof(SelectionZoneZ.G),
                        MemberType = typeof(string),
                    }
            }
        };
        args.GridState = state;
    }

    /// <summary>
    /// Reacts only to changes in `GroupDescriptors`. If the `G` grouping is gone, it puts `G`
    /// first, ahead of the user's remaining groups, and reapplies the state through `GridRef`,
    /// which must already be bound to the grid.
    /// </summary>
    protected async void OnStateChangedHandler(GridStateEventArgs<SelectionZoneZ> args)
    {
        if (args.PropertyName == $"GroupDescriptors")
        {
            bool groupingApplied = false;
            foreach (var item in args.GridState.GroupDescriptors)
            {
                if (item.Member == nameof(SelectionZoneZ.G)) groupingApplied = true;
            }
            if (!groupingApplied)
            {
                var descriptors = new List<GroupDescriptor>
                {
                    new ()
                    {
                        Member = nameof(SelectionZoneZ.G),
                        MemberType = typeof(string),
                    }
                };
                descriptors.AddRange(args.GridState.GroupDescriptors);
                args.GridState.GroupDescriptors = descriptors;
                await GridRef.SetStateAsync(args.GridState);
            }
        }
    }

    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        // Matches only the physical `Delete` key code. The Enter keys are handled in the toolbar
        // component instead.
        if (e.Code == "Delete")
        {
            ViewModel?.ImageViewerViewModel.DeleteSelectedZones();
        }
    }
}

/*
 * Blazor component code-behind that fits a paged view to the browser window: each resize stores
 * the new window size, derives items per page from the usable width and re-renders.
 */
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Telerik.Blazor.Components;
using BlazorPro.BlazorSize;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Brateria.Enterprise.Portal.Pages;

[Authorize]
public partial class PagesContainer: ComponentBase, IDisposable
{
    [Parameter] public PagesViewModel? ViewModel { get; set; } = default;

    private BrowserWindowSize _browser = new();
    private int _itemWidth = 36;

    protected override void OnAfterRender(bool firstRender)
    {
    }

    private async void WindowResized(object? sender, BrowserWindowSize window)
    {
        _browser = window;
        // Each item is counted as 120 pixels wide from here on, replacing the starting value of
        // 36.
        _itemWidth = 120;
        // The usable width subtracts 320 pixels while the parent's documents menu is expanded and
        // 120 otherwise; ViewModel must already be set.
        int w = ViewModel!.Parent.IsDocumentsMenuExpanded ? _browser.Width - 320 : _browser.Width - 120;
        // Convert.ToInt32 rounds to nearest, ties to even: a 1400-pixel window gives 1080/120 = 9
        // with the menu expanded, or 1280/120 ≈ 10.67, rounded to 11, without it.
        ViewModel.ItemsPerPage = System.Convert.ToInt32((double)w / (double)_itemWidth);
        StateHasChanged();
    }

    void IDisposable.Dispose()
    {
    }
}

/*
 * Gives the dashboard page, open only to signed-in users who also meet the AppMonitor policy, a
 * localizer and a project manager by Blazor property injection.
 */
#pragma warning disable CA1416, CS8937

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Pages.Dashboard.Components;
using Brateria.Enterprise.Portal.Services;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Portal.Data.Dashboard;

namespace Brateria.Enterprise.Portal.Pages
{
    [Authorize]
    [Authorize(Policy = "AppMonitor")]
    public partial class DashboardPage : DashboardPageModel
    {
        /// <summary>
        /// Blazor sets injected properties after construction and before lifecycle methods; null!
        /// only silences nullable warnings, so these are null inside a constructor.
        /// </summary>
        [Inject]
        private IStringLocalizer<DashboardPage> L { get; set; } = null!;

        [Inject]
        private ProjectManager ProjectManager { get; set; } = null!;
    }
};

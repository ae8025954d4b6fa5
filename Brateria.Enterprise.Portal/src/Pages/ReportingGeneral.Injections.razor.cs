/*
 * Declares the reporting page's route, its layout and its access rules (a signed-in user who also
 * meets the "AppReporting" policy), and supplies the page's injected JavaScript-interop and
 * localization services.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Portal.Data.Reporting;
using Brateria.Enterprise.Portal.Pages.Reporting;
using Telerik.Blazor;

namespace Brateria.Enterprise.Portal.Pages
{
    [Authorize]
    [Authorize(Policy = "AppReporting")]
    [Route("/reportinggeneral")]
    [Layout(typeof(Shared.MainLayout))]
    public partial class ReportingGeneral
    {
        #region injections

        /// <summary>
        /// Blazor sets injected properties before OnInitialized runs.
        /// </summary>
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        /// <summary>
        /// Resource lookups through L resolve against resources keyed to ReportingGeneral.
        /// </summary>
        [Inject]
        private IStringLocalizer<ReportingGeneral> L { get; set; }

        #endregion
    }
}

/*
 * Code-behind half of a Blazor page that admits only signed-in users who pass both the "AppAdmin"
 * and "ClaimGlobalAdmin" policies, since stacked Authorize attributes must all succeed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaListbox;
using Brateria.Components.Components.EvviviaTextInput;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Portal.Pages
{
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Authorize(Policy = "ClaimGlobalAdmin")]
    public partial class AdminTenants
    {
        /// <summary>
        /// Keyed to AdminRoles, so text lookups here resolve from that type's resources; Blazor
        /// injects it after construction.
        /// </summary>
        [Inject] private IStringLocalizer<AdminRoles> L { get; set; }
    }
}

/*
 * Declares the routable Blazor page at /adminworkflows, which only signed-in users who also pass
 * both the AppAdmin and ClaimGlobalAdmin policies can reach, since every stacked Authorize
 * attribute must succeed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaTree;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Authorization;

namespace Brateria.Enterprise.Portal.Pages
{
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Authorize(Policy = nameof(Policies.ClaimGlobalAdmin))]
    [Route("/adminworkflows")]
    public partial class AdminWorkflows()
    {
        /// <summary>
        /// The framework sets this localizer by injection after construction, so default! only
        /// silences the nullable warning and the property cannot be used from the constructor.
        /// </summary>
        [Inject] private IStringLocalizer<AdminRoles> L { get; set; } = default!;
    }
}

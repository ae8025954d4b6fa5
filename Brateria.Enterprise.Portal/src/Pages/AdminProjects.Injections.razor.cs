/*
 * Serves the /adminprojects page with AdminProjectsModel's logic, open only to signed-in users who
 * pass both the AppAdmin and ClaimGlobalAdmin policies, since stacked Authorize attributes must
 * all succeed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Portal.Pages
{
	[Authorize]
	[Authorize(Policy = "AppAdmin")]
	[Authorize(Policy = "ClaimGlobalAdmin")]
	[Route("/adminprojects")]
	public partial class AdminProjects : AdminProjectsModel
	{
		public AdminProjects() { }

		/// <summary>
		/// Blazor sets this after construction, so the constructor cannot use it.
		/// </summary>
		[Inject]
		private IStringLocalizer<AdminRoles> L { get; set; }
	}
}

/*
 * Guards a reporting page: after the first render it takes the signed-in user, loads their claims
 * through a scoped security service, throws when they lack view rights on the reporting module,
 * and otherwise re-renders. Report errors go to the base class's error handling, and disposal logs
 * once before handing off to the base.
 */
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Services;
using static Brateria.Enterprise.Common.Global;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Portal.Resources;
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Pages
{
	public class ReportingCustomModel : CompBase<ReportingGeneral>
	{
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [CascadingParameter] Task<AuthenticationState>? AuthenticationStateTask { get; set; } = default!;


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
			// The permission check runs once per component instance; later renders return at once.
			if(!firstRender)
				return;

			var authstate = await AuthenticationStateTask!;
			var user = authstate.User;
			// The security service is resolved from its own scope, which is disposed when the
			// using block ends.
			using (var scope = ScopeFactory.CreateScope())
			{
				var svcsecurity    = scope.ServiceProvider.GetRequiredService<SecurityService>();
				var claimsgrp      = await svcsecurity.LoadClaims(user);
				// Throwing here stops before StateHasChanged, so the page is not re-rendered for a
				// user without Reporting view rights.
				if(!claimsgrp.HasModuleView(Modules.Reporting))
					throw new System.UnauthorizedAccessException();

				StateHasChanged();
			}
		}

    /// <summary>
    /// Returns an already completed task so it fits an asynchronous error callback.
    /// </summary>
    protected Task HandleReportError(string message)
    {
			SendError(message);
			return Task.CompletedTask;
		}

    protected override void Dispose(bool disposing)
    {
      // Repeated Dispose calls do nothing, because the flag is set once the base dispose has run.
      if (isDisposed) return;
      
			LogInfo("Dispose ReportingCustom");

      base.Dispose(disposing);
      
      isDisposed = true;
    }

	}
}

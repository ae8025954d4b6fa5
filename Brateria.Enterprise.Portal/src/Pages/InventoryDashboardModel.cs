/*
 * Backs the inventory dashboard page, which shows one summary from the inventory service. After
 * the first render it checks that the user may view the Inventory module and throws
 * UnauthorizedAccessException otherwise. It then loads the summary, and a repository change clears
 * it and loads it again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Pages
{
	public class InventoryDashboardModel : CompBase<InventoryPageResources>
	{
		[Inject]
		private IServiceScopeFactory ScopeFactory { get; set; }

		[Inject]
		private IInventoryService InventoryService { get; set; }

		[Inject]
		private SpinnerService SpinnerService { get; set; }

		[CascadingParameter]
		private Task<AuthenticationState> AuthenticationStateTask { get; set; }

		protected InventoryDashboardSummary Summary { get; set; }

		/// <summary>
		/// Clearing first leaves Summary null after a failed reload rather than holding the
		/// previous repository's figures.
		/// </summary>
		protected Task OnRepositoryChanged()
		{
			Summary = null;
			return RefreshDashboardAsync();
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (!firstRender)
			{
				return;
			}

			MainLayout?.AddPage(this);

			var claimsPrincipal = (await AuthenticationStateTask).User;

			using var scope = ScopeFactory.CreateScope();
			var securityService = scope.ServiceProvider.GetRequiredService<SecurityService>();
			var claimsGroup = await securityService.LoadClaims(claimsPrincipal);

			if (!claimsGroup.HasModuleView(Modules.Inventory))
			{
				throw new UnauthorizedAccessException();
			}

			await RefreshDashboardAsync();
		}

		/// <summary>
		/// On failure the error is logged and reported and Summary keeps its prior value. The
		/// finally block hides the spinner and re-renders in either case.
		/// </summary>
		protected async Task RefreshDashboardAsync()
		{
			try
			{
				SpinnerService.Show(Localize["Refresh"]);
				Summary = await InventoryService.GetDashboardAsync();
			}
			catch (Exception ex)
			{
				LogError(ex, "Error loading inventory dashboard");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService.Hide();
				StateHasChanged();
			}
		}

		/// <summary>
		/// Only the literal NoProcessStep is replaced by localized text, and every other name
		/// passes through unchanged.
		/// </summary>
		protected string LocalizeProcessStepName(string processStepName)
		{
			return processStepName switch
			{
				"NoProcessStep" => Localize["NoProcessStep"],
				_ => processStepName
			};
		}

		protected override void Dispose(bool disposing)
		{
			if (isDisposed)
			{
				return;
			}

			base.Dispose(disposing);

			if (disposing)
			{
				SpinnerService?.Hide();
				SpinnerService = null;
			}

			isDisposed = true;
		}
	}
}

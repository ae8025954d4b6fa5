/*
 * Backs an inventory settings page that shows and edits four lists: process step definitions,
 * collections, saved queries and custom tags. After the first render it checks that the user may
 * view the Inventory module and then loads all four lists. Grid create and update events for each
 * list kind go to one save method, which stores the item and then reloads every list. A repository
 * change empties the lists before reloading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Services;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
	public class InventoryCollectionsModel : CompBase<InventoryPageResources>
	{
		[Inject]
		private IServiceScopeFactory ScopeFactory { get; set; }

		[Inject]
		private IInventoryService InventoryService { get; set; }

		[Inject]
		private InventoryRepositorySelection RepositorySelection { get; set; }

		[Inject]
		private SpinnerService SpinnerService { get; set; }

		[CascadingParameter]
		private Task<AuthenticationState> AuthenticationStateTask { get; set; }

		protected List<InventoryProcessStepDefinitionItem> ProcessSteps { get; set; } = [];

		protected List<InventoryCollectionItem> Collections { get; set; } = [];

		protected List<InventorySavedQueryItem> SavedQueries { get; set; } = [];

		protected List<InventoryCustomTagItem> CustomTags { get; set; } = [];

		protected string SelectedRepositoryName => RepositorySelection.SelectedName;

		/// <summary>
		/// Work happens only on the first render. The page registers with the layout and loads the
		/// user's claims, and it throws UnauthorizedAccessException when Inventory view is not
		/// granted, so no data is fetched for that user.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (!firstRender)
			{
				return;
			}

			MainLayout?.AddPage(this);

			var claimsPrincipal = (await AuthenticationStateTask).User;

			// The scope and the security service resolved from it are disposed when the method
			// returns, which is after the refresh has finished.
			using var scope = ScopeFactory.CreateScope();
			var securityService = scope.ServiceProvider.GetRequiredService<SecurityService>();
			var claimsGroup = await securityService.LoadClaims(claimsPrincipal);

			if (!claimsGroup.HasModuleView(Modules.Inventory))
			{
				throw new UnauthorizedAccessException();
			}

			await RefreshAsync();
		}

		/// <summary>
		/// Loads the lists one after another, each copied into a new list. If a call fails, lists
		/// loaded before it already hold new data while later ones keep their previous contents.
		/// StateHasChanged runs in finally, so the page re-renders whether or not loading
		/// succeeded.
		/// </summary>
		protected async Task RefreshAsync()
		{
			try
			{
				SpinnerService.Show(Localize["Refresh"]);

				var processSteps = await InventoryService.GetProcessStepsAsync();
				ProcessSteps = [.. processSteps];

				var collections = await InventoryService.GetCollectionsAsync();
				Collections = [.. collections];

				var savedQueries = await InventoryService.GetSavedQueriesAsync(false);
				SavedQueries = [.. savedQueries];

				var customTags = await InventoryService.GetCustomTagsAsync();
				CustomTags = [.. customTags];
			}
			catch (Exception ex)
			{
				LogError(ex, "Error loading inventory collections page");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService?.Hide();
				StateHasChanged();
			}
		}

		/// <summary>
		/// Create and update share one save method. The 'as' cast yields null when the grid item is
		/// another type, and the save then returns without doing anything.
		/// </summary>
		protected async Task CreateProcessStepAsync(GridCommandEventArgs args)
		{
			await SaveProcessStepAsync(args.Item as InventoryProcessStepDefinitionItem);
		}

		protected async Task UpdateProcessStepAsync(GridCommandEventArgs args)
		{
			await SaveProcessStepAsync(args.Item as InventoryProcessStepDefinitionItem);
		}

		protected async Task CreateCollectionAsync(GridCommandEventArgs args)
		{
			await SaveCollectionAsync(args.Item as InventoryCollectionItem);
		}

		protected async Task UpdateCollectionAsync(GridCommandEventArgs args)
		{
			await SaveCollectionAsync(args.Item as InventoryCollectionItem);
		}

		protected async Task CreateSavedQueryAsync(GridCommandEventArgs args)
		{
			await SaveSavedQueryAsync(args.Item as InventorySavedQueryItem);
		}

		protected async Task UpdateSavedQueryAsync(GridCommandEventArgs args)
		{
			await SaveSavedQueryAsync(args.Item as InventorySavedQueryItem);
		}

		protected async Task CreateCustomTagAsync(GridCommandEventArgs args)
		{
			await SaveCustomTagAsync(args.Item as InventoryCustomTagItem);
		}

		protected async Task UpdateCustomTagAsync(GridCommandEventArgs args)
		{
			await SaveCustomTagAsync(args.Item as InventoryCustomTagItem);
		}

		/// <summary>
		/// Emptying the lists first means that if the reload fails partway, the lists not yet
		/// reloaded show nothing instead of rows from the previously selected repository.
		/// </summary>
		protected async Task OnRepositoryChanged()
		{
			ProcessSteps = [];
			Collections = [];
			SavedQueries = [];
			CustomTags = [];

			await RefreshAsync();
		}

		/// <summary>
		/// The saved message is sent and every list reloaded only after the store succeeds. A
		/// failure is logged and reported and skips the reload. The reload hides the spinner
		/// itself, so this Hide runs after it.
		/// </summary>
		private async Task SaveProcessStepAsync(InventoryProcessStepDefinitionItem? item)
		{
			if (item == null)
			{
				return;
			}

			try
			{
				SpinnerService.Show(Localize["Save"]);
				await InventoryService.SaveProcessStepAsync(item);
				SendMessage("ProcessStepSaved");
				await RefreshAsync();
			}
			catch (Exception ex)
			{
				LogError(ex, "Error saving process step definition");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService?.Hide();
			}
		}

		private async Task SaveCollectionAsync(InventoryCollectionItem? item)
		{
			if (item == null)
			{
				return;
			}

			try
			{
				SpinnerService.Show(Localize["Save"]);
				await InventoryService.SaveCollectionAsync(item);
				SendMessage("CollectionSaved");
				await RefreshAsync();
			}
			catch (Exception ex)
			{
				LogError(ex, "Error saving collection");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService?.Hide();
			}
		}

		private async Task SaveSavedQueryAsync(InventorySavedQueryItem? item)
		{
			if (item == null)
			{
				return;
			}

			try
			{
				SpinnerService.Show(Localize["Save"]);
				await InventoryService.SaveSavedQueryAsync(item);
				SendMessage("SavedQuerySaved");
				await RefreshAsync();
			}
			catch (Exception ex)
			{
				LogError(ex, "Error saving inventory query");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService?.Hide();
			}
		}

		private async Task SaveCustomTagAsync(InventoryCustomTagItem? item)
		{
			if (item == null)
			{
				return;
			}

			try
			{
				SpinnerService.Show(Localize["Save"]);
				await InventoryService.SaveCustomTagAsync(item);
				SendMessage("CustomTagSaved");
				await RefreshAsync();
			}
			catch (Exception ex)
			{
				LogError(ex, "Error saving inventory custom tag");
				SendError(ex.Message);
			}
			finally
			{
				SpinnerService?.Hide();
			}
		}

		/// <summary>
		/// Guarded by isDisposed, so repeated calls do nothing. The spinner is hidden so it does
		/// not stay visible once the page is gone, and the null-conditional Hide calls in the save
		/// methods tolerate the cleared reference.
		/// </summary>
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

/*
 * Backs the dashboard page: after the first render it loads the signed-in user's claims and builds
 * a DashboardViewModel whose callbacks route messages, logging, localization and re-rendering back
 * into this component. Tile edits, deletions and resizes from the Telerik tile layout are
 * forwarded to the selected dashboard in the view model. Disposal closes the modal, hides the
 * spinner and drops both service references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Brateria.Enterprise.Portal.Data.Dashboard;
using Brateria.Enterprise.Portal.Services;
using Telerik.Blazor.Components;
using Brateria.Components;
using Telerik.Blazor;
using Brateria.Enterprise.Common;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace Brateria.Enterprise.Portal.Pages
{
    public class DashboardPageModel : CompBase<DashboardPage>
    {
        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; }
        [Inject]
        private ModalService ModalService { get; set; }
        [Inject]
        private SpinnerService SpinnerService { get; set; }
        [CascadingParameter]
        private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        protected internal DashboardViewModel ViewModel { get; set; }
        protected TelerikTileLayout LayoutRef { get; set; }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Setup runs once; later renders skip it.
            if (!firstRender)
            {
                return;
            }
            // Registers this page with the main layout before any awaiting happens.
            MainLayout.AddPage(this);

            ClaimsPrincipal user = (await AuthenticationStateTask).User;
            // A short-lived scope resolves SecurityService only for loading claims and is disposed
            // once the view model exists; the factory itself is handed to the view model.
            using (IServiceScope serviceScope = ScopeFactory.CreateScope())
            {
                SecurityService securityService = serviceScope.ServiceProvider.GetService<SecurityService>();
                Common.Structures.ClaimsGroup claimsList = await securityService.LoadClaims(user);
                ViewModel = new DashboardViewModel(claimsList, ModalService, ScopeFactory)
                {
                    SpinnerService = this.SpinnerService,
                    StateHasChanged = () => StateHasChanged(),
                    SendMessageAction = (string title, string message, string[] parameters) => SendMessage(message, parameters, title),
                    SendErrorAction = (string title, string message, string[] parameters) => SendError(message, parameters, title),
                    LogInfo = (string message, string[] parameters) => LogInfo(message, parameters),
                    LogError = (string message, string[] parameters, Exception exception) => LogError(exception, message, parameters),
                    LogDebug = (string message, string[] parameters) => LogDebug(message, parameters),
                    Localize = this.Localize,
                };
            }
            // ViewModel is only assigned after the first render, so an explicit re-render is
            // needed to show it.
            ViewModel.RefreshCollection();
            StateHasChanged();
        }

        internal TileLayoutState LayoutState { get; set; }
        public EditTileDialogViewModel EditTileDialogVm { get; set; }

        internal void OnResizeHandler()
        {
            // Copies spans back by position, which assumes the layout's item states are in the
            // same order as the selected dashboard's tiles; the loop count comes from the layout
            // state.
            LayoutState = LayoutRef.GetState();
            for (int i = 0; i < LayoutState.ItemStates.Count; i++)
            {
                ViewModel.SelectedDashboard.Tiles[i].ColSpan = LayoutState.ItemStates[i].ColSpan;
                ViewModel.SelectedDashboard.Tiles[i].RowSpan = LayoutState.ItemStates[i].RowSpan;
            }

            // Refreshes the dashboard's tiles once every span has been copied.
            ViewModel.SelectedDashboard.RefreshTiles();
        }

        public void EditTile(DashboardTile tile)
        {
            try
            {
                // Setting this property is how the edit dialog gets its tile; failures are shown
                // to the user as an error with an empty title.
                EditTileDialogVm = new EditTileDialogViewModel(tile);

            }
            catch (Exception ex)
            {
                SendError(ex.Message, null, "");
            }
        }

        public void DeleteTile(DashboardTile tile)
        {
            try
            {
                // Removal goes through the dashboard so it can update its own tile list; failures
                // are reported rather than thrown.
                ViewModel.SelectedDashboard.RemoveTile(tile);
            }
            catch (Exception ex)
            {
                SendError(ex.Message, null, "");
            }
        }

        internal void RefreshPage()
        {
            this.StateHasChanged();
        }

        /// <summary>
        /// Performs objects disposal and removes references from hosting containers.
        /// </summary>
        /// <param name="disposing">Whether we are currently disposing the page.</param>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, then the services this page owns are released.
            base.Dispose(disposing);
            this.ModalService.Close();
            this.ModalService = null;
            this.SpinnerService?.Hide();
            this.SpinnerService = null;
            // Set last so later disposal calls can detect that this one already ran.
            this.isDisposed = true;
        }
    }
}

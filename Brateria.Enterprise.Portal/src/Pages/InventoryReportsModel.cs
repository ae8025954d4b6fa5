/*
 * Backs the inventory reports page. After the first render it registers with the main layout,
 * loads the signed-in user's claims through a scoped SecurityService, and throws
 * UnauthorizedAccessException when those claims lack view rights for the Inventory module.
 * RepositoryVersion counts repository changes, and report errors are passed on to SendError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Services;
using System;
using System.Security.Claims;
using System.Threading.Tasks;


namespace Brateria.Enterprise.Portal.Pages
{
    public class InventoryReportsModel : CompBase<InventoryPageResources>
    {
        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; } = default!;

        [Inject]
        private IInventoryRepositoryCatalog InventoryRepositoryCatalog { get; set; } = default!;

        protected bool HasInventoryRepositories => InventoryRepositoryCatalog.HasRepositories;

        /// <summary>
        /// Starts at zero and grows by one on each call to OnRepositoryChanged.
        /// </summary>
        protected int RepositoryVersion { get; private set; }

        protected void OnRepositoryChanged()
            => RepositoryVersion++;

        [CascadingParameter]
        private Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The access check runs only once; later renders skip it.
            if (!firstRender) return;

            MainLayout?.AddPage(this);

            var user = (await AuthenticationStateTask).User;

            // The scope and its SecurityService are disposed when the method returns.
            using var serviceScope = ScopeFactory.CreateScope();
            var securityService = serviceScope.ServiceProvider.GetRequiredService<SecurityService>();
            var claims = await securityService.LoadClaims(user);
            if (!claims.HasModuleView(Common.Modules.Inventory)) throw new UnauthorizedAccessException();

            StateHasChanged();
        }

        /// <summary>
        /// Completes synchronously after passing the message on.
        /// </summary>
        protected Task HandleReportError(string message)
        {
            SendError(message);
            return Task.CompletedTask;
        }
    }
}

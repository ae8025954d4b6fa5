/*
 * Grants inventory export access only to authenticated users whose claims, loaded from
 * SecurityService, include view rights on the Inventory module; anonymous users get false without
 * a claims lookup.
 */
using System.Threading.Tasks;
using System.Security.Claims;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Services
{
    public sealed class InventoryExportAccess : IInventoryExportAccess
    {
        private readonly SecurityService security;

        public InventoryExportAccess(SecurityService security) => this.security = security;

        public async Task<bool> CanViewAsync(ClaimsPrincipal user) =>
            user.Identity?.IsAuthenticated == true
            && (await security.LoadClaims(user)).HasModuleView(Modules.Inventory);
    }
}

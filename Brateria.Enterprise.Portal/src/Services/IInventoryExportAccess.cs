/*
 * Declares one asynchronous check of whether a claims principal may view exports.
 */
using System.Threading.Tasks;
using System.Security.Claims;

namespace Brateria.Enterprise.Portal.Services
{
    public interface IInventoryExportAccess
    {
        Task<bool> CanViewAsync(ClaimsPrincipal user);
    }
}

/*
 * Declares a single asynchronous lookup that turns a ClaimsPrincipal into a SelectionListIdentity.
 */
using System.Security.Claims;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public interface ISelectionListIdentitySource
{
    Task<SelectionListIdentity> ResolveAsync(ClaimsPrincipal principal);
}

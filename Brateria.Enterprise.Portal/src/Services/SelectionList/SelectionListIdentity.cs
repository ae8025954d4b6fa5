/*
 * Resolves a claims principal into its user id and a deduplicated set of group ids. Groups come
 * from the security service's stored claims and, under Azure AD authentication, also from the
 * principal's group SID claims.
 */
using System.Security.Claims;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Security;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListIdentity(int UserId, IReadOnlyCollection<string> GroupIds);

public sealed class SelectionListIdentitySource : ISelectionListIdentitySource
{
    private readonly SecurityService security;

    public SelectionListIdentitySource(SecurityService security)
    {
        this.security = security;
    }

    public async Task<SelectionListIdentity> ResolveAsync(ClaimsPrincipal principal)
    {
        var claims = await this.security.LoadClaims(principal);
        // The ordinal set collapses duplicate groups while keeping ids that differ only in case
        // distinct, and the union below follows the same rule.
        var groups = claims.Groups.Select(x => x.Value).ToHashSet(StringComparer.Ordinal);

        if (Global.AuthenticationType == AuthenticationTypes.AzureAd)
        {
            groups.UnionWith(principal.FindAll(ClaimTypes.GroupSid).Select(x => x.Value));
        }

        return new SelectionListIdentity(claims.User.Id, groups.ToArray());
    }
}

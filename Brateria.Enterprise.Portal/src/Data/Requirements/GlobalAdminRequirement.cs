/*
 * Marker requirement with no data; GlobalAdminRequirementHandler satisfies it from the
 * IsGlobalAdmin claim.
 */
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class GlobalAdminRequirement : IAuthorizationRequirement
{
    public GlobalAdminRequirement()
    {
    }
}

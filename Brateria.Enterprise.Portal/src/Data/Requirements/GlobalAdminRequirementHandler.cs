/*
 * Satisfies GlobalAdminRequirement whenever the user has any IsGlobalAdmin claim; only the type is
 * checked, so the value "1" set by the enrichers does not matter.
 */
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class GlobalAdminRequirementHandler : AuthorizationHandler<GlobalAdminRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, GlobalAdminRequirement requirement)
    {
        if (context.User.HasClaim(c => c.Type == "IsGlobalAdmin"))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}

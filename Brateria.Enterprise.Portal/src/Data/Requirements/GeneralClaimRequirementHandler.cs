/*
 * Grants a GeneralClaimRequirement when the user's "Other" claims list the requirement's enum
 * value or the wildcard -1. The handler never calls Fail, so a miss only leaves the requirement
 * unmet for other handlers.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class GeneralClaimRequirementHandler : AuthorizationHandler<GeneralClaimRequirement>
{
    private const string GenClaimsTypeName = "Other";

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        GeneralClaimRequirement requirement)
    {
        // With no "Other" claim there is nothing to parse, and the requirement stays unmet.
        if (!context.User.HasClaim(c => c.Type == GenClaimsTypeName))
        {
            return Task.CompletedTask;
        }

        var allowedClaims = GetAllowedClaims(context);

        if (allowedClaims.Contains(-1))
        {
            context.Succeed(requirement);
        }
        else if (allowedClaims.Contains((int)requirement.Claim))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Merges all "Other" claims into one set: each value is split on ';' and trimmed, and
    /// non-integers are dropped, so "3; 7;x" and "7" give {3, 7}.
    /// </summary>
    private static HashSet<int> GetAllowedClaims(AuthorizationHandlerContext context)
    {
        return context.User
            .FindAll(c => c.Type == GenClaimsTypeName)
            .SelectMany(claim => claim.Value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Select(value => int.TryParse(value, out var claimId) ? claimId : (int?)null)
            .Where(claimId => claimId.HasValue)
            .Select(claimId => claimId!.Value)
            .ToHashSet();
    }
}

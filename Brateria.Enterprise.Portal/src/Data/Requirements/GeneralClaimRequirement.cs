/*
 * Authorization requirement carrying the single general claim a policy demands, checked by
 * GeneralClaimRequirementHandler.
 */
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class GeneralClaimRequirement : IAuthorizationRequirement
{
    public GeneralClaimRequirement(ClaimTypesGeneral claim)
    {
        Claim = claim;
    }

    public ClaimTypesGeneral Claim { get; private set; }
}

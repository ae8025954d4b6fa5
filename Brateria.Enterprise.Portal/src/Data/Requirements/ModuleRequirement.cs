/*
 * Authorization requirement naming the one module a policy demands, evaluated by
 * ModuleRequirementHandler against the user's Modules claims.
 */
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class ModuleRequirement : IAuthorizationRequirement
{
    public ModuleRequirement(Modules module)
    {
        Module = module;
    }
    public Modules Module { get; private set; }
}

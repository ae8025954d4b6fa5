/*
 * Grants a ModuleRequirement when the user's "Modules" claims contain the module's integer enum
 * value or the wildcard -1. Before any claim is read, the Inventory module is refused outright
 * while the injected repository catalog reports no repositories, so even -1 holders cannot reach
 * it then. Misses never call Fail; they just leave the requirement unmet.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class ModuleRequirementHandler : AuthorizationHandler<ModuleRequirement>
{
    private const string ModulesClaimType = "Modules";

    private readonly IInventoryRepositoryCatalog _inventoryRepositoryCatalog;

    public ModuleRequirementHandler(IInventoryRepositoryCatalog inventoryRepositoryCatalog)
    {
        _inventoryRepositoryCatalog = inventoryRepositoryCatalog;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        ModuleRequirement requirement)
    {
        if (requirement.Module == Modules.Inventory && !_inventoryRepositoryCatalog.HasRepositories)
        {
            return Task.CompletedTask;
        }

        if (!context.User.HasClaim(c => c.Type == ModulesClaimType))
        {
            return Task.CompletedTask;
        }

        var allowedModules = GetAllowedModules(context);

        // -1 acts as a wildcard: a claim value of "-1" grants every module that got past the
        // Inventory check above.
        if (allowedModules.Contains(-1))
        {
            context.Succeed(requirement);
        }
        else
        {
            // Extraction results are checked in the Validation module, so holding it grants that.
            if (requirement.Module == Modules.Validation && allowedModules.Contains((int)Modules.Validation))
            {
                context.Succeed(requirement);
            }

            if (allowedModules.Contains((int)requirement.Module))
            {
                context.Succeed(requirement);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses the same way as the general-claim handler: "2;5; ;abc" across one or more Modules
    /// claims yields {2, 5}, with blanks and non-integers dropped.
    /// </summary>
    private static HashSet<int> GetAllowedModules(AuthorizationHandlerContext context)
    {
        return context.User
            .FindAll(c => c.Type == ModulesClaimType)
            .SelectMany(claim => claim.Value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Select(value => int.TryParse(value, out var moduleId) ? moduleId : (int?)null)
            .Where(moduleId => moduleId.HasValue)
            .Select(moduleId => moduleId!.Value)
            .ToHashSet();
    }
}

/*
 * Authorizes the selection-list module by checking the signed-in user's access state for the
 * validation module. The handler resolves the scoped access service from a new scope on each
 * check. An UnauthorizedAccessException leaves the requirement unmet without calling Fail, so
 * other handlers can still succeed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListModuleRequirement : IAuthorizationRequirement;

public sealed class SelectionListModuleHandler(IServiceScopeFactory scopes)
    : AuthorizationHandler<SelectionListModuleRequirement>
{
    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context, SelectionListModuleRequirement requirement) {
        if (context.User.Identity?.IsAuthenticated != true) return;
        using var scope = scopes.CreateScope();
        try {
            var state = await scope.ServiceProvider.GetRequiredService<SelectionListAccessService>()
                .GetStateAsync(context.User);
            if (state.HasModule(Modules.SelectionListValidation)) context.Succeed(requirement);
        } catch (UnauthorizedAccessException) { }
    }
}

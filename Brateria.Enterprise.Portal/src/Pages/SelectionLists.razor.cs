/*
 * Routable page at /selectionlists that renders only the selection list folder overview component,
 * built in code rather than markup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Portal.Shared.SelectionList;

// ReSharper disable once CheckNamespace
namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// Both attributes apply, so a user must be signed in and also meet the named policy.
/// </summary>
[Authorize]
[Authorize(Policy = "AppSelectionListValidation")]
[Route("/selectionlists")]
public class SelectionLists : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // No parameters are passed.
        builder.OpenComponent<SelectionListFolderOverview>(0);
        builder.CloseComponent();
    }
}

/*
 * Declares an authorization-protected Blazor component that takes a validation batch view model
 * from its parent.
 */
using Brateria.Enterprise.Portal.Data.Validation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components;

[Authorize]
public partial class DocumentPropsDialog
{
    /// <summary>
    /// Filled in by the parent component and may be null, so any use must allow for its absence.
    /// </summary>
    [Parameter]
    public ValidationBatchViewModel? ViewModel { get; set; }
}

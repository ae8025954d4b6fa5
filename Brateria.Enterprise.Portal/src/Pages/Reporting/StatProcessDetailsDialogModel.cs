/*
 * Declares a Blazor component class with no members of its own, so it carries only ComponentBase
 * behavior.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Repository;
using System.Text.Json;

namespace Brateria.Enterprise.Portal.Pages.Reporting
{
    public class StatProcessDetailsDialogModel:ComponentBase

    {
    }
}

/*
 * Blazor component base with one member, the AdminUsersModel view-model parameter, and no
 * rendering or event handling of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Models;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Pages.Admin {
    public class ImportUsersDialogModel: ComponentBase {

        [Parameter]
        public AdminUsersModel ViewModel { get; set; }

    }
}

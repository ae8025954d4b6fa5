/*
 * Blazor component base whose only member is the AdminGroupsModel view-model parameter.
 */
using Microsoft.AspNetCore.Components;

namespace Brateria.Enterprise.Portal.Pages.Admin {
    public class ImportGroupsDialogModel: ComponentBase {

        [Parameter]
        public AdminGroupsModel ViewModel { get; set; }
        
    }
}

/*
 * Adds one injected localizer to the DocumentsContainer component, which derives from
 * DocumentsContainerModel, and the Authorize attribute limits it to authenticated users.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Telerik.Blazor;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Components.Components.EvviviaTextInput;

namespace Brateria.Enterprise.Portal.Pages.Components
{
    [Authorize]
    public partial class DocumentsContainer : DocumentsContainerModel
    {
        /// <summary>
        /// Blazor sets this property after it builds the component, so default! only silences the
        /// nullable warning and the constructor must not read it.
        /// </summary>
        [Inject] IStringLocalizer<ZoneSelectionBatch> L { get; set; } = default!;
    }
}

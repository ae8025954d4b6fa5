/*
 * Renders an empty style block and a dialog whose title comes from a localized resource key. Open
 * is passed as false on every render, and the close callback is wired to an empty handler.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaDialog;
using Brateria.Enterprise.Portal.Data;

namespace Brateria.Enterprise.Portal.Pages.Components;

[Authorize]
public class PageTextDialog : ComponentBase {
    #region Parameters

    [Parameter]
    public IBatchViewModel ViewModel { get; set; }
    #endregion

    #region Dependency injection

    [Inject]
    private IStringLocalizer<ValidationBatch> L { get; set; }
    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder) {

        builder.AddMarkupContent(0, "<style></style>\r\n\r\n");
        builder.OpenComponent<EvviviaDialog>(1);
        // Open is a constant here, so this component never shows the dialog by itself.
        builder.AddComponentParameter(2, "Open", false);
        builder.AddComponentParameter(3, "Title", L["PageText_DeleteOrMoveBatch_Title"].Value);
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.CloseComponent();
    }
    #endregion

    #region Event handlers

    private void OnClose() { }
    #endregion
}

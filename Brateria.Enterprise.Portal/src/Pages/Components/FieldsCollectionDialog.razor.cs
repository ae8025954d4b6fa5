/*
 * Code-behind for a dialog bound to a batch view model, whose visibility is driven by two flags on
 * that shared model.
 */
using Brateria.Enterprise.Portal.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Pages.Components;

[Authorize]
public partial class FieldsCollectionDialog {

    [Parameter]
    public IBatchViewModel ViewModel { get; set; } = null!;


    [Inject]
    private IStringLocalizer<FieldsCollectionDialog> L {get;set;} = null!;

    /// <summary>
    /// Clears both flags, so one call dismisses the dialog whether it was opened for batch or
    /// document fields.
    /// </summary>
    public void OnClose() {
        ViewModel.IsShowBatchFieldsCollectionDialog = false;
        ViewModel.IsShowDocumentFieldsCollectionDialog = false;
    }
}

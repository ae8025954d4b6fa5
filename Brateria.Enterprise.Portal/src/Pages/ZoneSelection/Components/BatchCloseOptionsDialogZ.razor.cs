/*
 * Builds the radio options for a batch-close dialog, picking which close actions appear and which
 * descriptions they carry from the bound view model. The choice turns on whether the user is the
 * origin dossier manager and holds the batch-editing general claim.
 */
using Brateria.Components.Components.EvviviaChoiceGroup;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components;

[Authorize]
public partial class BatchCloseOptionsDialogZ : ComponentBase
{
    [Parameter]
    public ZoneSelectionBatchViewModel ViewModel { get; set; } = null!;

    [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

    private IReadOnlyList<EvviviaRadioGroup<BatchCloseOptions>.Option> CloseOptions()
    {
        // The parameter may still be null here, so an absent view model or dialog view model
        // yields an empty list.
        BatchCloseOptionsDialogViewModelZ? dialogViewModel = ViewModel?.BatchCloseOptionsDialogVm;
        if (dialogViewModel is null)
        {
            return Array.Empty<EvviviaRadioGroup<BatchCloseOptions>.Option>();
        }

        // Suspending without changes is always the first option.
        var options = new List<EvviviaRadioGroup<BatchCloseOptions>.Option>
        {
            new(BatchCloseOptions.SuspendWithoutChanges, L["BatchClose_Option_Cancel"], ViewModel.IsOriginDossierManager ? null : L["BatchClose_Description_Cancel"]),
        };

        if (!ViewModel.IsOriginDossierManager)
        {
            options.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.SuspendWithChanges, L["BatchClose_Option_Save"], L["BatchClose_Description_Suspend"]));
        }

        if (ViewModel.HasGeneralClaim(ClaimTypesGeneral.ZsBatchEditing))
        {
            // Unlike the other options, the description shows only for managers; the option stays
            // visible but disabled when CanClose is false.
            options.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Close, L["BatchClose_Option_Complete"], ViewModel.IsOriginDossierManager ? L["BatchClose_Description_Complete"] : null, Disabled: !dialogViewModel.CanClose));
            if (!ViewModel.IsOriginDossierManager)
            {
                // A non-manager with the claim gets four options, while a manager with it gets
                // two.
                options.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Reject, L["BatchClose_Option_Delete"]));
            }
        }

        return options;
    }
}

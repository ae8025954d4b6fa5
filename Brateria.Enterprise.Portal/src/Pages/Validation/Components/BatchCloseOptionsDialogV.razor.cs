/*
 * Builds the choices shown in the batch close dialog from the dialog model held by the ViewModel
 * parameter. When a dialog model exists, the two suspend choices and Close are always included.
 * The remaining choices are added only when their visibility flags on that model are set. The list
 * order follows the order of the Add calls, so every call returns the choices in the same fixed
 * sequence.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaChoiceGroup;
using Brateria.Enterprise.Portal.Data.Validation.Dialogs;
using BatchCloseOptions = Brateria.Enterprise.Portal.Data.Validation.Dialogs.BatchCloseOptions;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    [Authorize]
    partial class BatchCloseOptionsDialogV
    {
        [Inject]
        IStringLocalizer<ZoneSelectionBatch> L { get; set; }

        [Parameter]
        public ValidationBatchViewModel ViewModel { get; set; }

        /// <summary>
        /// Returns an empty list when either ViewModel or its BatchCloseOptionsDialogVm is null, so
        /// a render that happens before the parameter is set produces no choices instead of
        /// throwing.
        /// </summary>
        private IReadOnlyList<EvviviaRadioGroup<BatchCloseOptions>.Option> CloseOptions()
        {
            var dialogVm = ViewModel?.BatchCloseOptionsDialogVm;
            if (dialogVm == null)
            {
                return Array.Empty<EvviviaRadioGroup<BatchCloseOptions>.Option>();
            }

            var managers = new List<EvviviaRadioGroup<BatchCloseOptions>.Option>();

            managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.SuspendWithChanges, L["SuspendAndSave"], null, false));
            managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.SuspendWithoutChanges, L["SuspendNoSave"], null, false));
            // Close is always listed, and its last argument is !CanClose, so that argument is true
            // exactly when the dialog model reports that closing is not allowed. ClosePartial
            // below follows the same pattern with !CanClosePartial.
            managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Close, L["Close"], null, !dialogVm.CanClose));

            if (dialogVm.IsPartialVisible)
            {
                managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.ClosePartial, L["ClosePartial"], null, !dialogVm.CanClosePartial));
            }

            if (dialogVm.IsRejectVisible)
            {
                managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Reject, L["Reject"], null, false));
            }

            if (dialogVm.IsDeleteVisible)
            {
                managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Delete, L["Delete"], null, false));
            }

            // MoveToError and MoveToProcessed both depend on the same IsMoveToVisible flag, so
            // they are always present or absent together. For example, if that is the only flag
            // set, the list has five entries.
            if (dialogVm.IsMoveToVisible)
            {
                managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.MoveToError, L["MoveToError"], null, false));
            }

            if (dialogVm.IsMoveToVisible)
            {
                managers.Add(new EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.MoveToProcessed, L["MoveToProcessed"], null, false));
            }

            return managers;
        }
    }
}

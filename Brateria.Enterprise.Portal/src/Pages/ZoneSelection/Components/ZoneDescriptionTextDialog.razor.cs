/*
 * Shows a workspace dialog for entering a zone description, driven by
 * ViewModel.ZoneDescriptionTextDialogVm. The dialog is open while that VM is non-null, and both
 * closing and Cancel set it back to null. Inside, a combobox of predefined keys and a free-text
 * input are shown only when the VM's ItemsVisibility or FreeTextVisibility flag is true, and each
 * control writes straight into SelectedValue or DescriptionValue. Save calls the VM's CloseAction,
 * and this component does not clear the VM itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Pages.ZoneSelection;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    /// <summary>
    /// Keeps no state of its own: the open state, the inputs and the save step all come from
    /// ZoneDescriptionTextDialogVm.
    /// </summary>
    [Authorize]
    public class ZoneDescriptionTextDialog : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            // ViewModel is dereferenced here without a check, so rendering requires a non-null
            // ViewModel. Only its dialog VM may be null, and a null dialog VM just passes Open as
            // false.
            builder.AddComponentParameter(1, "Open", ViewModel.ZoneDescriptionTextDialogVm != null);
            builder.AddComponentParameter(2, "Title", L["RefusalGround_Title"].Value);
            // Closing the dialog discards the VM without calling CloseAction, the same as Cancel
            // below.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => { ViewModel.ZoneDescriptionTextDialogVm = null; }));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "windowbody");
                content.AddAttribute(7, "style", "display: flex; flex-direction: column;");
                // The content fragment runs later than this method, so the dialog VM is checked
                // again and an empty body is rendered if it has become null.
                if (ViewModel.ZoneDescriptionTextDialogVm != null)
                {
                    // Both sections can be shown together, one alone, or neither, depending on the
                    // two visibility flags.
                    if (ViewModel.ZoneDescriptionTextDialogVm.ItemsVisibility)
                    {
                        content.OpenElement(8, "span");
                        content.AddAttribute(9, "class", "windowbodyheader");
                        content.AddAttribute(10, "style", "top: -4px;");
                        content.AddContent(11, L["Predefined"]);
                        content.CloseElement();
                        content.AddMarkupContent(12, "\r\n                    ");
                        content.OpenComponent<EvviviaCombobox<string>>(13);
                        // Both selectors passed to PortalOptions.From take item.Key, so a
                        // DictionaryData entry is identified only by its Key.
                        content.AddComponentParameter(14, "Options", PortalOptions.From<DictionaryData, string>(ViewModel.ZoneDescriptionTextDialogVm.Items, item => item.Key, item => item.Key));
                        // With Clearable off, a chosen value can be replaced but not reset to
                        // empty from the combobox.
                        content.AddComponentParameter(15, "Clearable", false);
                        content.AddComponentParameter(16, "Value", ViewModel.ZoneDescriptionTextDialogVm.SelectedValue);
                        content.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { ViewModel.ZoneDescriptionTextDialogVm.SelectedValue = value; }));
                        content.CloseComponent();
                    }
                    if (ViewModel.ZoneDescriptionTextDialogVm.FreeTextVisibility)
                    {
                        content.OpenElement(18, "span");
                        content.AddAttribute(19, "class", "windowbodyheader");
                        content.AddContent(20, L["FreeText"]);
                        content.CloseElement();
                        content.OpenComponent<EvviviaTextInput>(21);
                        // Updating on input keeps DescriptionValue current on each keystroke, so
                        // Save sees the latest text without a blur first.
                        content.AddComponentParameter(22, "UpdateOn", EvviviaUpdateOn.Input);
                        content.AddComponentParameter(23, "title", L["FreeText_ToolTip"]);
                        content.AddComponentParameter(24, "Value", ViewModel.ZoneDescriptionTextDialogVm.DescriptionValue);
                        content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { ViewModel.ZoneDescriptionTextDialogVm.DescriptionValue = value; }));
                        content.CloseComponent();
                    }
                }
                content.CloseElement();
            }));
            builder.AddAttribute(26, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(27);
                actions.AddComponentParameter(28, "ButtonText", L["Button_Cancel"].Value);
                // Cancel drops the VM without calling CloseAction, so whatever was typed is not
                // passed on from here.
                actions.AddComponentParameter(29, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.ZoneDescriptionTextDialogVm = null; }));
                actions.AddComponentParameter(30, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(31, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(32);
                actions.AddComponentParameter(33, "ButtonText", L["Button_Save"].Value);
                // Save only invokes CloseAction, and any closing of the dialog after saving
                // happens outside this component.
                actions.AddComponentParameter(34, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.ZoneDescriptionTextDialogVm.CloseAction.Invoke(); }));
                actions.AddComponentParameter(35, "Variant", EvviviaVariant.Primary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Must be set before rendering. Every dialog state is read through its
        /// ZoneDescriptionTextDialogVm.
        /// </summary>
        [Parameter]
        public ZoneSelectionBatchViewModel? ViewModel { get; set; }

        /// <summary>
        /// Uses the ZoneSelectionBatch resource strings for the title, labels, tooltip and buttons.
        /// </summary>
        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;
    }
}

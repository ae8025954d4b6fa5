/*
 * Renders the document tag editor for ViewModel.DocumentTagDialogVm. A style block comes first,
 * followed by a workspace dialog that is open while that model is non-null. Inside, a multi-select
 * offers the model's Items as options and binds the selected Tags. A free-text input bound to
 * DescriptionValue sits beside an add button that calls the model's AddFreeText and re-renders.
 * Cancel and the dialog's own close clear the model, while Save invokes CloseAction and leaves
 * closing to it. HandleTagRemoval forwards a tag to the model's RequestTagRemoval and re-renders.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class DocumentTagDialog : ComponentBase
    {
        [Parameter] public ZoneSelectionBatchViewModel? ViewModel { get; set; }
        [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style element is emitted as raw markup on every render, ahead of the dialog. Its
            // rules act as ordinary page-wide CSS rather than being isolated to this component.
            // The .k-multiselect-wrap rule caps the selected-tag area at 150px and lets it scroll
            // vertically.
            builder.AddMarkupContent(0, "<style>\r\n    .doctags {\r\n        height: 300px;\r\n        display: flex;\r\n        align-items: baseline;\r\n    }\r\n\r\n        .doctags .k-clear-value {\r\n            align-self: baseline !important;\r\n        }\r\n\r\n    .k-multiselect-wrap {\r\n        max-height: 150px;\r\n        overflow-y: auto;\r\n    }\r\n\r\n    .delete-doctag-btn {\r\n        flex-basis: content;\r\n        height: unset;\r\n        margin-right: 4px;\r\n    }\r\n\r\n        .delete-doctag-btn .icon {\r\n            fill: var(--color-reddark);\r\n        }\r\n\r\n</style>\r\n\r\n");

            builder.OpenComponent<EvviviaWorkspaceDialog>(1);
            // The dialog is open exactly while the tag dialog model exists, and each close path
            // below sets it to null.
            builder.AddComponentParameter(2, "Open", ViewModel?.DocumentTagDialogVm != null);
            builder.AddComponentParameter(3, "Title", (string)L["DocumentTags_Title"]);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () =>
            {
                ViewModel!.DocumentTagDialogVm = null;
            }));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(6, "div");
                body.AddAttribute(7, "class", "windowbody");
                // The fixed 300px height matches the .doctags height in the style block, so the
                // multi-select fills the body and the free-text row lies below it.
                body.AddAttribute(8, "style", "display: flex; flex-direction: column; gap:0px; height:300px");

                // Without a dialog model only the empty outer div is rendered, so nothing touches
                // Items, Tags or DescriptionValue.
                if (ViewModel != null && ViewModel.DocumentTagDialogVm != null)
                {
                    body.OpenElement(9, "span");
                    body.AddAttribute(10, "class", "windowbodyheader");
                    body.AddContent(11, (string)L["Tags"]);
                    body.CloseElement();
                    body.AddMarkupContent(12, "\r\n                ");

                    body.OpenComponent<PortalMultiSelect<string>>(13);
                    body.AddComponentParameter(14, "Class", "doctags");
                    body.AddComponentParameter(15, "Placeholder", (string)L["Message_SelectTags"]);
                    // Options are rebuilt from Items on every render, so changes the model makes
                    // to Items show up the next time the dialog renders.
                    body.AddComponentParameter(16, "Options", PortalOptions.From<string>((IEnumerable<string>)ViewModel.DocumentTagDialogVm.Items));
                    body.AddComponentParameter(17, "Values", ViewModel.DocumentTagDialogVm.Tags);
                    // The callback replaces Tags with the list the multi-select hands back instead
                    // of editing the old list in place.
                    body.AddComponentParameter(18, "ValuesChanged", EventCallback.Factory.Create<List<string>>(this, value =>
                    {
                        ViewModel!.DocumentTagDialogVm!.Tags = value;
                    }));
                    body.CloseComponent();

                    body.OpenElement(19, "span");
                    body.AddAttribute(20, "class", "windowbodyheader");
                    body.AddContent(21, (string)L["FreeText"]);
                    body.CloseElement();
                    body.AddMarkupContent(22, "\r\n                ");

                    body.OpenElement(23, "div");
                    body.OpenElement(24, "div");
                    // The input column floats left at a fixed 500px, and the add button's
                    // margin-left:auto pushes it to the far right of the row.
                    body.AddAttribute(25, "style", "float:left; width:500px;");
                    body.OpenComponent<EvviviaTextInput>(26);
                    body.AddComponentParameter(27, "UpdateOn", EvviviaUpdateOn.Input);
                    body.AddComponentParameter(28, "title", L["FreeText_ToolTip"]);
                    body.AddComponentParameter(29, "Value", ViewModel.DocumentTagDialogVm.DescriptionValue);
                    body.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        ViewModel!.DocumentTagDialogVm!.DescriptionValue = value;
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(31, "\r\n                    ");

                    body.OpenElement(32, "button");
                    body.AddAttribute(33, "class", "iconbutton btnwindowclose");
                    body.AddAttribute(34, "style", "margin-left:auto");
                    // The add button leaves all the work to the model's AddFreeText, which works
                    // from the current DescriptionValue. StateHasChanged then re-renders so that
                    // any changes it made to Tags or the input appear.
                    body.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        ViewModel!.DocumentTagDialogVm!.AddFreeText();
                        StateHasChanged();
                    }));
                    // Draws the add icon through an SVG use reference to the #icon-add symbol.
                    body.AddMarkupContent(36, "<svg class=\"icon\" style=\"width: 24px; height: 24px; fill:#aaa;\"><use xlink:href=\"#icon-add\"></use></svg>");
                    body.CloseElement();
                    body.CloseElement();
                }

                body.CloseElement();
            }));
            builder.AddAttribute(37, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(38);
                actions.AddComponentParameter(39, "ButtonText", (string)L["Button_Cancel"]);
                actions.AddComponentParameter(40, "OnButtonClick", EventCallback.Factory.Create(this, () =>
                {
                    // Cancel drops the model without calling CloseAction, so unsaved tag edits are
                    // discarded.
                    ViewModel!.DocumentTagDialogVm = null;
                }));
                actions.AddComponentParameter(41, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(42, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(43);
                actions.AddComponentParameter(44, "ButtonText", (string)L["Button_Save"]);
                actions.AddComponentParameter(45, "OnButtonClick", EventCallback.Factory.Create(this, () =>
                {
                    // Save only calls CloseAction and does not clear DocumentTagDialogVm, so the
                    // dialog stays open unless that callback clears it.
                    ViewModel!.DocumentTagDialogVm!.CloseAction.Invoke();
                }));
                actions.AddComponentParameter(46, "Variant", EvviviaVariant.Primary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Does nothing when no tag dialog is open. Otherwise the model handles the removal
        /// request, and StateHasChanged re-renders so any change to the tags shows.
        /// </summary>
        private void HandleTagRemoval(string tag)
        {
            if (ViewModel?.DocumentTagDialogVm is { } dialog)
            {
                dialog.RequestTagRemoval(tag);
                StateHasChanged();
            }
        }
    }
}

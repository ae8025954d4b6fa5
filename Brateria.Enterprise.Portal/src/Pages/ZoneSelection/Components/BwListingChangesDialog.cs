/*
 * Renders a hand-built modal for choosing how black/white listing changes are applied, driven
 * entirely by the shared ZoneSelectionBatchViewModel passed in as a parameter. Visibility, the
 * selected option and both actions are read from or written to ViewModel.BwListingChangesDialogVm
 * and the view model's methods; the component keeps no state of its own. The wrapper is emitted on
 * every render and only shown or hidden through CSS. The radio group writes the user's choice into
 * the dialog view model, the link asks the view model for details, and the OK button hands off to
 * ViewModel.HandleBwListingChanges.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaChoiceGroup;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class BwListingChangesDialog : ComponentBase
    {
        /// <summary>
        /// Must be set before the first render, because BuildRenderTree reads
        /// ViewModel.BwListingChangesDialogVm without a null check on ViewModel.
        /// </summary>
        [Parameter]
        public ZoneSelectionBatchViewModel ViewModel { get; set; }

        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; }

        /// <summary>
        /// Built anew on every access, so labels follow the localizer's current culture on each
        /// render; the ApplyOnAll label gets a fixed suffix that is not looked up through the
        /// localizer.
        /// </summary>
        private IReadOnlyList<EvviviaRadioGroup<BwListingChangesOptions>.Option> Options =>
        [
            new EvviviaRadioGroup<BwListingChangesOptions>.Option(BwListingChangesOptions.IgnoreChanges, L["BwListingChanges_Option_Ignore"], null, false),
            new EvviviaRadioGroup<BwListingChangesOptions>.Option(BwListingChangesOptions.ApplyOnUnconfident, L["BwListingChanges_Option_ApplyUnconfident"], null, false),
            new EvviviaRadioGroup<BwListingChangesOptions>.Option(BwListingChangesOptions.ApplyOnAll, L["BwListingChanges_Option_ApplyAll"] + " (excl. verwijderde)", null, false)
        ];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A missing dialog view model counts as hidden, so visible is true only when it exists
            // and IsVisible is set.
            bool visible = ViewModel.BwListingChangesDialogVm != null && ViewModel.BwListingChangesDialogVm.IsVisible;

            // Sequence numbers are fixed literals so Blazor's diff can match frames across
            // renders; they must not be computed or reused.
            builder.OpenElement(0, "div");
            // The wrapper stays in the tree when hidden; for example, with visible false the class
            // becomes "k-dialog-wrapper " and the style "display: none;".
            builder.AddAttribute(1, "class", "k-dialog-wrapper " + (visible ? "popupvisible" : ""));
            builder.AddAttribute(2, "style", "display: " + (visible ? "block" : "none") + ";");
            builder.AddMarkupContent(3, "<div class=\"k-overlay\"></div>\r\n    ");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "k-window k-centered");
            builder.AddAttribute(6, "style", "width: 540px;");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "windowheader");
            builder.OpenElement(9, "div");
            builder.AddContent(10, (string)L["BwListingChanges_Title"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(11, "\r\n\r\n        <div class=\"hl\"></div>\r\n\r\n        ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "windowbody");
            // The radio group dereferences the dialog view model for Value and ValueChanged, so it
            // is skipped when that is null, while the link and footer still render.
            if (ViewModel.BwListingChangesDialogVm is not null)
            {
                builder.OpenComponent<EvviviaRadioGroup<BwListingChangesOptions>>(14);
                builder.AddComponentParameter(15, "Legend", (string)L["BwListingChanges_Title"]);
                builder.AddComponentParameter(16, "Options", Options);
                builder.AddComponentParameter(17, "Value", ViewModel.BwListingChangesDialogVm.Option);
                // Writes the choice straight into the dialog view model; because the callback
                // targets this component, it is re-rendered afterwards and Value reflects the new
                // option.
                builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<BwListingChangesOptions>(this, (BwListingChangesOptions value) => { ViewModel.BwListingChangesDialogVm.Option = value; }));
                builder.CloseComponent();
            }
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "optiondiv");
            builder.OpenElement(21, "a");
            builder.AddAttribute(22, "class", "bwdetails-link");
            // The null-conditional makes the click a no-op when no view model is set.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ViewModel?.ShowBwListingChangesDetails(); }));
            builder.AddAttribute(24, "style", "text-decoration: none; cursor: pointer;");
            builder.AddContent(25, (string)L["BwListingChanges_Link_ViewDetails"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(26, "\r\n\r\n        <div class=\"hl\"></div>\r\n\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "windowfooter");
            builder.OpenComponent<EvviviaButton>(29);
            builder.AddComponentParameter(30, "ButtonText", (string)L["Button_Ok"]);
            // Closing the dialog is not done here; it stays visible until the view model changes
            // IsVisible.
            builder.AddComponentParameter(31, "OnButtonClick", EventCallback.Factory.Create(this, () => ViewModel?.HandleBwListingChanges()));
            builder.AddComponentParameter(32, "Variant", EvviviaVariant.Primary);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

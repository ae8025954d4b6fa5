/*
 * Renders the black/white listing options dialog inside an EvviviaWorkspaceDialog, with open
 * state, title and selected option all held on ViewModel.BwListingOptionsDialogVm. Plain radio
 * inputs report their value attribute to SelectionChanged, which parses it into a BwListingOptions
 * and stores it on the dialog view model. Which radios appear depends on
 * ViewModel.IsOriginDossierManager: origin dossier managers get only the current-document and
 * all-documents choices plus a red revalidation warning, everyone else gets all four choices. A
 * learn-global checkbox is added only when the dialog view model allows it and the user holds the
 * listing claim. Cancel and the dialog's own close both just clear IsVisible, while Execute hands
 * off to ViewModel.HandleBwListingOptions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class BwListingOptionsDialog : ComponentBase
    {
        /// <summary>
        /// Must be set before rendering; BuildRenderTree reads IsOriginDossierManager and
        /// BwListingOptionsDialogVm on it without a null check.
        /// </summary>
        [Parameter]
        public ZoneSelectionBatchViewModel ViewModel { get; set; }

        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; }

        /// <summary>
        /// args.Value is the clicked radio's value attribute, a string such as "3" for
        /// allDocuments, which is parsed to 3 and cast to BwListingOptions. The numeric value
        /// attributes must stay in step with the enum members used in the checked comparisons, or
        /// the clicked radio will not show as checked.
        /// </summary>
        private void SelectionChanged(ChangeEventArgs args)
        {
            ViewModel.BwListingOptionsDialogVm.Option = (BwListingOptions)int.Parse(args.Value.ToString());
            // Queues a re-render so every radio's checked attribute is recomputed from the new
            // Option.
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Defines description-text-red for the manager warning below; the negative top margin
            // pulls it up under the last option and the left margin lines it up with the option
            // labels.
            builder.AddMarkupContent(0, "<style>\r\n    .description-text-red {\r\n        color: var(--color-reddark);\r\n        font-style: italic;\r\n        margin-top: -16px;\r\n        font-size: 14px;\r\n        margin-left: 28px;\r\n    }\r\n</style>\r\n\r\n");

            builder.OpenComponent<EvviviaWorkspaceDialog>(1);
            // Open only when a dialog view model exists and its IsVisible is set; a null dialog
            // view model keeps it closed.
            builder.AddComponentParameter(2, "Open", ViewModel.BwListingOptionsDialogVm != null && ViewModel.BwListingOptionsDialogVm.IsVisible);
            builder.AddComponentParameter(3, "Title", ViewModel.BwListingOptionsDialogVm?.Title);
            // Only hides the dialog; the dialog view model and its chosen Option stay in place for
            // the next opening.
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => { ViewModel.BwListingOptionsDialogVm.IsVisible = false; }));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(6, "div");
                body.AddAttribute(7, "class", "windowbody");

                // The current-page choice is withheld from origin dossier managers. Its sequence
                // numbers stay fixed whether or not this branch renders, which keeps diffing
                // correct when IsOriginDossierManager changes.
                if (ViewModel.IsOriginDossierManager is false)
                {
                    body.OpenElement(8, "div");
                    body.AddAttribute(9, "class", "optiondiv");
                    body.OpenElement(10, "input");
                    body.AddAttribute(11, "type", "radio");
                    // Every radio shares the name "bc", so the browser groups them and allows only
                    // one to be checked at a time.
                    body.AddAttribute(12, "name", "bc");
                    body.AddAttribute(13, "id", "currentPage");
                    body.AddAttribute(14, "value", "0");
                    body.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectionChanged));
                    // When the dialog view model is null the lifted comparison yields false, so no
                    // radio is checked.
                    body.AddAttribute(16, "checked", ViewModel.BwListingOptionsDialogVm?.Option == BwListingOptions.CurrentPage);
                    body.CloseElement();
                    body.AddMarkupContent(17, "\r\n                    ");
                    body.OpenElement(18, "label");
                    body.AddAttribute(19, "for", "currentPage");
                    body.AddContent(20, (string)L["BwListing_Option_CurrentPage"]);
                    body.CloseElement();
                    body.CloseElement();
                }

                // The current-document choice is offered to every user.
                body.OpenElement(21, "div");
                body.AddAttribute(22, "class", "optiondiv");
                body.OpenElement(23, "input");
                body.AddAttribute(24, "type", "radio");
                body.AddAttribute(25, "name", "bc");
                body.AddAttribute(26, "id", "currentDocument");
                body.AddAttribute(27, "value", "1");
                body.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectionChanged));
                body.AddAttribute(29, "checked", ViewModel.BwListingOptionsDialogVm?.Option == BwListingOptions.CurrentDocument);
                body.CloseElement();
                body.AddMarkupContent(30, "\r\n                ");
                body.OpenElement(31, "label");
                body.AddAttribute(32, "for", "currentDocument");
                body.AddContent(33, (string)L["BwListing_Option_CurrentDocument"]);
                body.CloseElement();
                body.CloseElement();

                // The unconfident-documents choice is also withheld from origin dossier managers.
                if (ViewModel.IsOriginDossierManager is false)
                {
                    body.OpenElement(34, "div");
                    body.AddAttribute(35, "class", "optiondiv");
                    body.OpenElement(36, "input");
                    body.AddAttribute(37, "type", "radio");
                    body.AddAttribute(38, "name", "bc");
                    body.AddAttribute(39, "id", "unconfidentDocuments");
                    body.AddAttribute(40, "value", "2");
                    body.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectionChanged));
                    body.AddAttribute(42, "checked", ViewModel.BwListingOptionsDialogVm?.Option == BwListingOptions.UnconfidentDocuments);
                    body.CloseElement();
                    body.AddMarkupContent(43, "\r\n                    ");
                    body.OpenElement(44, "label");
                    body.AddAttribute(45, "for", "unconfidentDocuments");
                    body.AddContent(46, (string)L["BwListing_Option_UnconfidentDocuments"]);
                    body.CloseElement();
                    body.CloseElement();
                }

                // The all-documents choice is offered to every user.
                body.OpenElement(47, "div");
                body.AddAttribute(48, "class", "optiondiv");
                body.OpenElement(49, "input");
                body.AddAttribute(50, "type", "radio");
                body.AddAttribute(51, "name", "bc");
                body.AddAttribute(52, "id", "allDocuments");
                body.AddAttribute(53, "value", "3");
                body.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectionChanged));
                body.AddAttribute(55, "checked", ViewModel.BwListingOptionsDialogVm?.Option == BwListingOptions.AllDocuments);
                body.CloseElement();
                body.AddMarkupContent(56, "\r\n                ");
                body.OpenElement(57, "label");
                body.AddAttribute(58, "for", "allDocuments");
                body.AddContent(59, (string)L["BwListing_Option_AllDocuments"]);
                body.CloseElement();
                body.CloseElement();

                // The revalidation warning is shown only to origin dossier managers, matching the
                // reduced set of choices above.
                if (ViewModel.IsOriginDossierManager)
                {
                    body.OpenElement(60, "div");
                    body.AddAttribute(61, "class", "description-text-red");
                    body.AddContent(62, (string)L["BwListing_Warning_RevalidationRequired"]);
                    body.CloseElement();
                }

                // A null view model or null dialog view model counts as not visible. The
                // black/white listing claim is required on top of IsLearnGlobalVisible.
                if ((ViewModel?.BwListingOptionsDialogVm?.IsLearnGlobalVisible ?? false) && ViewModel.HasGeneralClaim(ClaimTypesGeneral.ZsBWListing))
                {
                    body.OpenElement(63, "div");
                    body.AddAttribute(64, "class", "optiondiv");
                    body.OpenComponent<EvviviaCheckbox>(65);
                    body.AddComponentParameter(66, "Id", "learnglobal");
                    body.AddComponentParameter(67, "Label", (string)L["BwListing_Option_LearnGlobal"]);
                    body.AddComponentParameter(68, "Value", ViewModel.BwListingOptionsDialogVm.IsLearnGlobal);
                    // Writes the checkbox state straight into IsLearnGlobal, which is read back as
                    // Value on the next render.
                    body.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { ViewModel.BwListingOptionsDialogVm.IsLearnGlobal = value; }));
                    body.CloseComponent();
                    body.CloseElement();
                }

                body.CloseElement();
            }));
            builder.AddComponentParameter(70, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(71);
                actions.AddComponentParameter(72, "ButtonText", (string)L["Button_Cancel"]);
                // Has the same effect as the dialog's own OnClose: the dialog is hidden and its
                // state is kept.
                actions.AddComponentParameter(73, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.BwListingOptionsDialogVm.IsVisible = false; }));
                actions.AddComponentParameter(74, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(75, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(76);
                actions.AddComponentParameter(77, "ButtonText", (string)L["Button_Execute"]);
                // Does not hide the dialog itself; whether it closes after execution is left to
                // the view model.
                actions.AddComponentParameter(78, "OnButtonClick", EventCallback.Factory.Create(this, () => ViewModel?.HandleBwListingOptions()));
                actions.AddComponentParameter(79, "Variant", EvviviaVariant.Primary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}

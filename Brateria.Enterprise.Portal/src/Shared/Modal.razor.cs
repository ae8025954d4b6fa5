/*
 * Shows a confirmation or information popup by rendering an EvviviaDialog whose visibility, title,
 * message and flags come from the inherited ModalModel state. The dialog body holds the message
 * and, when needed, a confirm checkbox. The action area holds the buttons, which call back into
 * CloseModal, CloseAndExecuteModal or NavigateToHome. The checkbox writes IsConfirmChecked, which
 * in turn gates the Yes button.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class Modal : ModalModel
{
    /// <summary>
    /// Typed against the ZoneSelectionBatch resources and supplies the default checkbox label and
    /// every button caption.
    /// </summary>
    [Inject]
    private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaDialog>(0);
        builder.AddComponentParameter(1, "Open", IsVisible);
        // Only a close (false) is acted on and routed through CloseModal; visibility itself is
        // driven solely by IsVisible.
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, open =>
        {
            if (!open)
            {
                CloseModal();
            }
        }));
        builder.AddComponentParameter(3, "Title", Title);
        // The body and actions are passed as delegates, so they are built during the dialog's own
        // render and read the current flag values each time.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(11, "Actions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "p");
        builder.AddContent(6, Message);
        builder.CloseElement();

        if (IsDoubleConfirm || IsOptionalConfirmCheckBox)
        {
            builder.OpenComponent<EvviviaCheckbox>(7);
            // When both flags are set, the optional checkbox's custom label takes precedence over
            // the localized default.
            builder.AddComponentParameter(8, "Label", IsOptionalConfirmCheckBox ? ConfirmCheckBoxLabel : L["Modal_Confirm_Check"].Value);
            builder.AddComponentParameter(9, "Value", IsConfirmChecked);
            // Because the callback is bound to this component, setting IsConfirmChecked triggers a
            // re-render that re-evaluates the Yes button's Disabled state.
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => IsConfirmChecked = value));
            builder.CloseComponent();
        }
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        if (PopupType == PopupTypes.Confirm)
        {
            builder.OpenComponent<EvviviaButton>(12);
            builder.AddComponentParameter(13, "ButtonText", L["Button_No"].Value);
            builder.AddComponentParameter(14, "Variant", EvviviaVariant.Secondary);
            builder.AddComponentParameter(15, "OnButtonClick", EventCallback.Factory.Create(this, CloseModal));
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenComponent<EvviviaButton>(17);
            builder.AddComponentParameter(18, "ButtonText", L["Button_Yes"].Value);
            builder.AddComponentParameter(19, "Variant", IsDanger ? EvviviaVariant.Danger : EvviviaVariant.Primary);
            // For example, with IsDoubleConfirm true and the box unchecked, Yes stays disabled; an
            // optional checkbox alone never disables it.
            builder.AddComponentParameter(20, "Disabled", IsDoubleConfirm && !IsConfirmChecked);
            builder.AddComponentParameter(21, "OnButtonClick", EventCallback.Factory.Create(this, CloseAndExecuteModal));
            builder.CloseComponent();
        }

        // This is checked separately from PopupType, so this button can appear next to the Yes/No
        // pair.
        if (IsShowReturnToOverview)
        {
            builder.OpenComponent<EvviviaButton>(22);
            builder.AddComponentParameter(23, "ButtonText", L["ReturnToOverviewButton"].Value);
            builder.AddComponentParameter(24, "OnButtonClick", EventCallback.Factory.Create(this, NavigateToHome));
            builder.CloseComponent();
        }
    }
}

/*
 * Supplies the body of a confirmation modal: it shows Message above No and Yes buttons. Both
 * buttons close the modal through ModalService; Yes then runs the caller's ConfirmAction.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Pages;

[Authorize]
public class PopupConfirm : ComponentBase
{
    [Inject]
    private IJSRuntime jsRuntime { get; set; }
    [Inject]
    private ModalService ModalService { get; set; }
    [Parameter]
    public string Message { get; set; }
    [Parameter]
    public Action ConfirmAction{ get; set; }
    [Parameter]
    public string VisibleClass { get; set; }
    [Inject]
    private IStringLocalizer<Index> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddContent(1, Message);
        builder.CloseElement();
        builder.AddMarkupContent(2, "\r\n");

        builder.OpenElement(3, "div");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "window-footer");

        builder.OpenComponent<EvviviaButton>(6);
        // The No button uses the Secondary variant, and passes false so the action is skipped.
        builder.AddComponentParameter(7, "OnButtonClick", EventCallback.Factory.Create(this, () => OnExecuteAction(false)));
        builder.AddComponentParameter(8, "ButtonText", L["Button_No"].Value);
        builder.AddComponentParameter(9, "Variant", EvviviaVariant.Secondary);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n        ");

        builder.OpenComponent<EvviviaButton>(11);
        builder.AddComponentParameter(12, "OnButtonClick", EventCallback.Factory.Create(this, () => OnExecuteAction(true)));
        builder.AddComponentParameter(13, "ButtonText", L["Button_Yes"].Value);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The modal is closed and re-rendered before the action runs; ConfirmAction is invoked without
    /// a null check, so it must be set whenever Yes can be clicked.
    /// </summary>
    private void OnExecuteAction(bool bExecute)
    {
        ModalService.Close();
        StateHasChanged();
        if (bExecute == true)
            ConfirmAction.Invoke();

        // A second re-render picks up any state the action changed.
        StateHasChanged();
    }
}

/*
 * Holds the popup's displayed state and ties it to ModalService events. OnInitialized subscribes
 * six handlers, and Dispose removes the same six. Each Show handler first resets the fields that
 * other kinds of popup set, then calls Show to set the text, clear the checkbox and make the popup
 * visible. Confirming goes through CloseAndExecuteModal, which hides the popup and then calls
 * whichever stored action the last Show handler left set.
 */
using Microsoft.AspNetCore.Components;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// Both confirm variants use Confirm; they differ only in the checkbox fields.
/// </summary>
public enum PopupTypes
{
    Message,
    Error,
    Confirm
}

/// <summary>
/// State of the popup that ModalService opens: it subscribes to the service's events, keeps the
/// requested title, message and action, and runs the action when the user confirms.
/// </summary>
public class ModalModel : ComponentBase, IDisposable
{
    [Inject] protected ModalService ModalService { get; set; } = default!;
    [Inject] protected NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// After any Show handler at most one of these two is non-null. Messages and errors clear both,
    /// so closing them runs nothing.
    /// </summary>
    private Action? confirmAction;
    private Action<bool>? confirmWithCheckboxAction;

    protected bool IsVisible { get; set; }
    protected string Title { get; set; } = "";
    protected string Message { get; set; } = "";
    protected PopupTypes PopupType { get; set; }
    protected bool IsDanger { get; set; }
    protected bool IsDoubleConfirm { get; set; }
    protected bool IsOptionalConfirmCheckBox { get; set; }
    protected string ConfirmCheckBoxLabel { get; set; } = "";
    /// <summary>
    /// Show resets this on each opening, so a tick from an earlier popup is not carried over.
    /// </summary>
    protected bool IsConfirmChecked { get; set; }

    /// <summary>
    /// Set by a message popup that asks for it (ModalService.ShowPopupMessage does).
    /// </summary>
    protected bool IsShowReturnToOverview { get; set; }

    protected override void OnInitialized()
    {
        // Events may be raised off the renderer's context, which is why Show and CloseModal
        // re-render through InvokeAsync.
        ModalService.OnShowConfirm += ShowConfirm;
        ModalService.OnShowConfirmWithCheckbox += ShowConfirmWithCheckbox;
        ModalService.OnShowMessage += ShowMessage;
        ModalService.OnShowError += ShowError;
        ModalService.OnClose += CloseModal;
        ModalService.OnCloseAndExecute += CloseAndExecuteModal;
    }

    private void Show(string title, string message, PopupTypes popupType)
    {
        Title = title;
        Message = message;
        PopupType = popupType;
        IsConfirmChecked = false;
        IsVisible = true;
        InvokeAsync(StateHasChanged);
    }

    private void ShowConfirm(string title, string message, Action action, bool isDefaultOk, bool isAlternate, bool isDoubleConfirm, bool isDanger)
    {
        confirmAction = action;
        confirmWithCheckboxAction = null;
        IsDoubleConfirm = isDoubleConfirm;
        IsOptionalConfirmCheckBox = false;
        IsDanger = isDanger;
        // Reset here so a return option left by an earlier message popup does not appear on a
        // confirm.
        IsShowReturnToOverview = false;
        Show(title, message, PopupTypes.Confirm);
    }

    private void ShowConfirmWithCheckbox(string title, string message, string checkboxLabel, Action<bool> action, bool isDefaultOk, bool isAlternate, bool isDanger)
    {
        confirmAction = null;
        confirmWithCheckboxAction = action;
        IsDoubleConfirm = false;
        IsOptionalConfirmCheckBox = true;
        ConfirmCheckBoxLabel = checkboxLabel;
        IsDanger = isDanger;
        IsShowReturnToOverview = false;
        Show(title, message, PopupTypes.Confirm);
    }

    private void ShowMessage(string title, string message, bool isShowReturnToOverview)
    {
        confirmAction = null;
        confirmWithCheckboxAction = null;
        IsDoubleConfirm = false;
        IsOptionalConfirmCheckBox = false;
        // This is the only handler that can turn the return option on.
        IsShowReturnToOverview = isShowReturnToOverview;
        Show(title, message, PopupTypes.Message);
    }

    private void ShowError(string title, string message)
    {
        confirmAction = null;
        confirmWithCheckboxAction = null;
        IsDoubleConfirm = false;
        IsOptionalConfirmCheckBox = false;
        IsShowReturnToOverview = false;
        Show(title, message, PopupTypes.Error);
    }

    protected void CloseModal()
    {
        IsVisible = false;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Closes the popup, then runs the confirmed action (with the checkbox state when it has one).
    /// </summary>
    protected void CloseAndExecuteModal()
    {
        // Hiding comes first, so an action that opens a new popup through ModalService sets fresh
        // state that this close cannot then hide.
        CloseModal();
        if (confirmWithCheckboxAction != null)
        {
            // The checkbox action takes priority and gets the box's state at the moment of
            // confirming.
            confirmWithCheckboxAction(IsConfirmChecked);
        }
        else
        {
            confirmAction?.Invoke();
        }
    }

    protected void NavigateToHome()
    {
        CloseModal();
        // The popup is hidden before navigating to the root path.
        NavigationManager.NavigateTo("/");
    }

    public void Dispose()
    {
        // Without removing these handlers the service would keep this component alive and keep
        // calling StateHasChanged on it after disposal.
        ModalService.OnShowConfirm -= ShowConfirm;
        ModalService.OnShowConfirmWithCheckbox -= ShowConfirmWithCheckbox;
        ModalService.OnShowMessage -= ShowMessage;
        ModalService.OnShowError -= ShowError;
        ModalService.OnClose -= CloseModal;
        ModalService.OnCloseAndExecute -= CloseAndExecuteModal;
    }
}

/*
 * Relays popup requests (error, message, confirm, and confirm with a checkbox) and close commands
 * to whatever has subscribed to its events; the service itself renders nothing. Callers pass the
 * action to run on confirmation along with display flags, and the service forwards them unchanged.
 * With no subscriber attached, every call does nothing.
 */
namespace Brateria.Enterprise.Portal.Services;

public class ModalService
{
    public event Action<string, string, Action, bool, bool, bool, bool> OnShowConfirm;
    public event Action<string, string, string, Action<bool>, bool, bool, bool> OnShowConfirmWithCheckbox;
    public event Action<string, string, bool> OnShowMessage;
    public event Action<string, string> OnShowError;
    public event Action OnClose;
    public event Action OnCloseAndExecute;

    public void ShowPopupError(string title, string message)
    {
        // Exceptions thrown by a subscriber are swallowed here and in the other Show methods, so a
        // failing popup never reaches the calling code.
        try
        {
            this.OnShowError?.Invoke(title, message);
        }
        catch (Exception) { }
    }

    public void ShowPopupMessage(string title, string message)
    {
        try
        {
            // Plain messages always send true as the third event argument; its meaning is decided
            // by the subscriber.
            this.OnShowMessage?.Invoke(title, message, true);
        }
        catch (Exception) { }
    }

    public virtual void ShowPopupConfirm(string title, string message, Action action, bool isDefaultOk = true, bool isAlternate = false, bool isDoubleConfirm = false, bool isDanger = false)
    {
        try
        {
            this.OnShowConfirm?.Invoke(title, message, action, isDefaultOk, isAlternate, isDoubleConfirm, isDanger);
        }
        catch (Exception) { }
    }

    public virtual void ShowPopupConfirmWithCheckbox(string title, string message, string checkboxLabel, Action<bool> action, bool isDefaultOk = true, bool isAlternate = false, bool isDanger = false)
    {
        try
        {
            this.OnShowConfirmWithCheckbox?.Invoke(title, message, checkboxLabel, action, isDefaultOk, isAlternate, isDanger);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Unlike the Show methods, Close and CloseAndExecute do not catch exceptions, so a
    /// subscriber's failure propagates to the caller.
    /// </summary>
    public void Close()
    {
        this.OnClose?.Invoke();
    }

    public void CloseAndExecute()
    {
        this.OnCloseAndExecute?.Invoke();
    }
}

namespace Brateria.Enterprise.ValidationPreview.Services;

/// <summary>
/// Relays popup requests to whichever component subscribes to OnShowConfirm; with no subscriber,
/// a Show call does nothing.
/// </summary>
public class ModalService
{
    public event Action<string, string, Action, bool>? OnShowConfirm;

    public void ShowPopupConfirm(string title, string message, Action action, bool isDefaultOk = true)
    {
        try
        {
            this.OnShowConfirm?.Invoke(title, message, action, isDefaultOk);
        }
        catch (Exception) { }
    }
}

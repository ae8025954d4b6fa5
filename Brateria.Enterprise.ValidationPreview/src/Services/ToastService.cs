/*
 * Relays toast requests to whichever components subscribe. ShowSuccess and ShowError raise OnShow
 * with the text, a title (empty by default) and the type, and Clear raises OnClear. Without
 * subscribers nothing happens.
 */
namespace Brateria.Enterprise.ValidationPreview.Services
{
    public class ToastService
    {
        public event Action<string, string, ToastType>? OnShow;
        public event Action? OnClear;

        public void ShowSuccess(string text, string title = "") => OnShow?.Invoke(text, title, ToastType.Success);
        public void ShowError(string text, string title = "") => OnShow?.Invoke(text, title, ToastType.Error);
        public void Clear() => OnClear?.Invoke();
    }

    public enum ToastType
    {
        Success,
        Error
    }
}

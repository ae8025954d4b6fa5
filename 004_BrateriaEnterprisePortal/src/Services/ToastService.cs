using Brateria.Enterprise.Repository;
using System;

namespace Brateria.Enterprise.Portal.Services
{
    public class ToastService
    {
        /// <summary>
        /// Subscribers receive the arguments as text, title, type, and the title is empty when
        /// omitted.
        /// </summary>
        public event Action<string, string, ToastType>? OnShow;
        public event Action? OnClear;

        public void ShowSuccess(string text, string title = "") => OnShow?.Invoke(text, title, ToastType.Success);
        public void ShowWarning(string text, string title = "") => OnShow?.Invoke(text, title, ToastType.Warning);
        public void ShowError(string text, string title = "") => OnShow?.Invoke(text, title, ToastType.Error);
        /// <summary>
        /// Nothing is stored here, so subscribers own and clear the displayed toasts.
        /// </summary>
        public void Clear() => OnClear?.Invoke();
    }
}

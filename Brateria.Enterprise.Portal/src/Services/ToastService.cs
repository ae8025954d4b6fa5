using Brateria.Components.Services;
using Brateria.Components.Styles;
using Brateria.Enterprise.Repository;
using System;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// The page's toasts: the layout's EvviviaToastHost shows them (IEvviviaToastService) until they
    /// are dismissed or time out; OnShow and OnClear tell other listeners.
    /// </summary>
    public class ToastService : IEvviviaToastService
    {
        private readonly List<EvviviaToastMessage> _messages = new();

        /// <summary>
        /// Subscribers receive the arguments as text, title, type, and the title is empty when
        /// omitted.
        /// </summary>
        public event Action<string, string, ToastType>? OnShow;
        public event Action? OnClear;
        public event Action? Changed;

        public IReadOnlyList<EvviviaToastMessage> Messages
        {
            get { lock (_messages) return _messages.ToList(); }
        }

        public void ShowSuccess(string text, string title = "") => Show(text, title, ToastType.Success);
        public void ShowWarning(string text, string title = "") => Show(text, title, ToastType.Warning);
        public void ShowError(string text, string title = "") => Show(text, title, ToastType.Error);
        /// <summary>
        /// Removes every toast shown.
        /// </summary>
        public void Clear()
        {
            lock (_messages) _messages.Clear();
            OnClear?.Invoke();
            Changed?.Invoke();
        }

        public void Dismiss(Guid id)
        {
            lock (_messages) _messages.RemoveAll(m => m.Id == id);
            Changed?.Invoke();
        }

        private void Show(string text, string title, ToastType type)
        {
            var status = type switch { ToastType.Success => EvviviaStatus.Success, ToastType.Error => EvviviaStatus.Error, _ => EvviviaStatus.Info };
            // An error stays until it is dismissed; the others leave after a few seconds.
            var message = string.IsNullOrEmpty(title) ? new EvviviaToastMessage(status, text, null, type == ToastType.Error ? null : TimeSpan.FromSeconds(5))
                                                      : new EvviviaToastMessage(status, title, text, type == ToastType.Error ? null : TimeSpan.FromSeconds(5));
            lock (_messages) _messages.Add(message);
            OnShow?.Invoke(text, title, type);
            Changed?.Invoke();
        }
    }
}

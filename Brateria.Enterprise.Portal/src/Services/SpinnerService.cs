using Brateria.Enterprise.Repository;
using System;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Services
{
    public class SpinnerService
    {
        private bool _isShowing;

        // Event fired when spinner should show
        public event Action<string>? OnShow;

        // Event fired when spinner should hide
        public event Action? OnHide;

        public event Action<string>? OnUpdate;

        // Show spinner with optional message and delay
        public async void Show(string message, int delay = 500)
        {
            // The flag is raised before the wait so that a Hide during the delay can cancel this
            // show.
            _isShowing = true;
            await Task.Delay(delay);
            // If Hide ran during the delay, nothing is shown, so work shorter than the delay never
            // flashes the spinner.
            if (_isShowing)
            {
                OnShow?.Invoke(message);
            }
        }

        // Hide spinner
        public void Hide()
        {
            // Fires OnHide even when the spinner was never shown.
            _isShowing = false;
            OnHide?.Invoke();
        }

        // Update message (without hiding)
        public void Update(string message)
        {
            OnUpdate?.Invoke(message);
        }
    }

}

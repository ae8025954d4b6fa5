using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// The start-up window that says what the designer is loading until the main window is shown.
    /// </summary>
    public static class Splash
    {
        private static Window _window;
        private static TextBlock _message;

        public static void BeginDisplay()
        {
            _message = new TextBlock { Text = "Loading...", Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap };
            _window = new Window
            {
                Title = "Brateria Designer",
                Content = _message,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true
            };
            _window.Show();
        }

        /// <summary>
        /// Shows the message while the splash is displayed; after EndDisplay it does nothing.
        /// </summary>
        public static void Loading(string message)
        {
            if (_message != null)
            {
                _message.Text = message;
            }
        }

        public static void EndDisplay()
        {
            _window?.Close();
            _window = null;
            _message = null;
        }
    }
}

/*
 * Starts the WPF application by hand: it preloads the runtime, builds App, loads its XAML and runs
 * the message loop. An exception that escapes startup or Run is shown in a message box.
 */
using System;
using System.Windows;

namespace Brateria.Enterprise.Designer
{
    public class EntryPoint
    {
        private static App? _app;

        /// <summary>
        /// WPF requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // Runs before App is constructed, ahead of any WPF startup code.
                VcRuntimePreloader.LoadSystemRuntime();

                _app = new App();
                // This must come before Run so the App's XAML resources and startup settings are
                // loaded.
                _app.InitializeComponent();
                _app.Run();
            }
            catch (Exception ex)
            {
                // The inner exception part is left empty when there is none.
                MessageBox.Show(
                    $"Application cannot be started. Message : {ex.Message}{Environment.NewLine}" +
                    $"{Environment.NewLine}Inner Exception:{ex.InnerException?.Message}" +
                    $"{Environment.NewLine}{Environment.NewLine}Stacktrace:{ex.StackTrace}",
                    "Error starting Brateria configuration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.OK,
                    MessageBoxOptions.None);
            }
        }
    }
}

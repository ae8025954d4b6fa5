/*
 * Sets up the designer's WPF startup and the dialogs that shared code uses to talk to the user.
 * OnStartup shows a splash screen, loads licenses and wires the static MessageHandler callbacks to
 * this class's confirm, popup, error and fatal-error handlers before any window exists. It then
 * builds the main window and hands off to SetActiveApplication. SetActiveApplication fills the
 * colour palettes from Styles/Templates.xaml and attaches a fresh MainViewModel. The dialog
 * handlers marshal to the UI dispatcher, owning each dialog by the active window when they can and
 * retrying without an owner when that fails.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Styles;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.MainViews;
using Brateria.Enterprise.Scripting;

using Telerik.Windows.Controls;

using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using System.Reflection;
using Brateria.Enterprise.Activities.Recognition.Engines;

namespace Brateria.Enterprise.Designer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created in OnStartup; SetActiveApplication dereferences it, so it must not be called
        /// before OnStartup has assigned it.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Set while the unhandled-exception box is open, so further dispatcher exceptions raised
        /// in the meantime are swallowed instead of stacking more boxes.
        /// </summary>
        private bool _isErrorBoxShown;
        /// <summary>
        /// Written by ConfirmDialog_Closed and read by HandleConfirm once the dispatcher call has
        /// returned.
        /// </summary>
        private bool _confirmDialogResult;

        /// <summary>
        /// Every dispatcher exception is marked handled, so the application keeps running after
        /// one. The box is skipped when the stack trace comes from Telerik's chromeless window host
        /// cleanup, or when a box is already shown.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if(!e.Exception.StackTrace.Contains("Telerik.Windows.Controls.InternalWindow.WindowWithNoChromeWindowHost.CleanHost()") && !_isErrorBoxShown)
            {
                _isErrorBoxShown = true;
                MessageBox.Show("An unhandled exception just occurred: " + e.Exception.Message + Environment.NewLine + Environment.NewLine + e.Exception.StackTrace, "Brateria.Enterprise.Core Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
                _isErrorBoxShown = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Wrapped in one try block so any startup failure ends the splash screen, reports a fatal
        /// error and shuts down, rather than leaving a half-built UI.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Set first so anything that reads the global during startup sees the designer as
                // the running assembly.
                Brateria.Enterprise.Common.Global.ExecutingAssembly = ExecutingAssembly.Designer;

                Splash.BeginDisplay();
                base.OnStartup(e);
                LoadAsposeLicenses();

                // The handlers are wired before MainWindow is constructed, so messages raised
                // during construction and settings loading already reach the dialogs below.
                MessageHandler.SendConfirm += HandleConfirm;
                MessageHandler.SendPopupMessage += (header, content) => HandlePopupMessage(header, content);
                MessageHandler.SendPopupError += (header, content) => HandlePopupError(header, content);
                MessageHandler.Log = LogToFile;
                MessageHandler.SendFatalError = msg => HandleFatalError(msg);

                // SetActiveApplication needs this window to exist, because it sets the window's
                // DataContext.
                _mainWindow = new MainWindow();
                MRUManager.LoadAllMRU();
                Brateria.Enterprise.Common.Global.IsDesignerModeAdvanced = ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode;

                Splash.EndDisplay();
                // Save is enabled only after the splash has closed and the initial settings load
                // in SetActiveApplication is done.
                MainViewModel.AllowSave = true;
                OcrEngineAbbyy.UnloadOnFinish = false;
                SetActiveApplication();

                _mainWindow.Show();
            }
            catch (Exception ex)
            {
                try
                {
                    // Closing the splash may itself fail at this point; that error is ignored so
                    // the original exception is still reported.
                    Splash.EndDisplay();
                }
                catch (Exception) { }
                // A type-load failure's own message does not name the failing types, so each
                // loader exception message is appended on its own line.
                if (ex is ReflectionTypeLoadException typeLoadException)
                {
                    var stringBuilder = new StringBuilder();

                    stringBuilder.Append(ex.Message);
                    stringBuilder.AppendLine();
                    foreach (var loaderException in typeLoadException.LoaderExceptions)
                    {
                        stringBuilder.AppendLine(loaderException.Message);
                    }

                    MessageHandler.SendFatalError(stringBuilder.ToString());
                }
                else
                    MessageHandler.SendFatalError(ex.Message);
                Shutdown();
            }
        }

        /// <summary>
        /// Delegates to LicenseHandler; it runs before the handlers are wired, so a failure here
        /// goes straight to the catch block in OnStartup.
        /// </summary>
        protected void LoadAsposeLicenses()
        {
            LicenseHandler handler = new LicenseHandler();
            handler.LoadAsposeLicenses();
        }

        /// <summary>
        /// Works when no application window exists yet. A 1×1, topmost window placed off-screen at
        /// (-100,-100) and kept out of the taskbar serves as the message box owner, so the box has
        /// a parent and stays in front. The application shuts down once it is dismissed.
        /// </summary>
        private void HandleFatalError(string msg)
        {
            var parent = new Window
            {
                Left = -100,
                Top = -100,
                WindowStyle = WindowStyle.None,
                Height = 1,
                Width = 1,
                WindowState = WindowState.Normal,
                ShowInTaskbar = false,
                Topmost = true
            };
            parent.Show();
            MessageBox.Show(parent, "A fatal error occurred before the application could start. Technical Details: " + msg, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }

        /// <summary>
        /// Runs the dialog on the UI thread through Dispatcher.Invoke and returns the value
        /// ConfirmDialog_Closed stored. Yes maps to true; No or any other close maps to false.
        /// </summary>
        private bool HandleConfirm(string header, string content)
        {
            Current.Dispatcher.Invoke(() =>
            {
                DialogParameters parameters = new DialogParameters()
                {
                    Header = header,
                    Content = FormatMessageContent(content),
                    CancelButtonContent = Designer.Properties.Resources.MainWindow_No,
                    OkButtonContent = Designer.Properties.Resources.MainWindow_Yes,
                    Closed = ConfirmDialog_Closed
                };
                try
                {
                    // Prefers the active window as owner and otherwise takes the first one. When
                    // the application has no windows, First throws and the catch retries without
                    // an owner.
                    parameters.Owner = Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Current.Windows.OfType<Window>().First();
                    RadWindow.Confirm(parameters);
                }
                catch (Exception e)  // will happen when confirmation dialog is shown before splashscreen is shown
                {
                    // When the failure was raised from Dispatcher.PushFrame, the dialog is not
                    // shown again. Any other failure retries once with no owner.
                    if (!e.TargetSite.ToString().Equals("Void PushFrame(System.Windows.Threading.DispatcherFrame)", StringComparison.OrdinalIgnoreCase))
                    {
                        parameters.Owner = null;
                        RadWindow.Confirm(parameters);
                    }
                }
            });
            return _confirmDialogResult;
        }

        /// <summary>
        /// DialogResult is a nullable bool, so a dialog closed without a button (null) counts as
        /// false, the same as No.
        /// </summary>
        private void ConfirmDialog_Closed(object sender, WindowClosedEventArgs e)
        {
            if (e.DialogResult == true)
                _confirmDialogResult = true;
            else
                _confirmDialogResult = false;
        }

        private void HandlePopupMessage(string header, string content)
        {
            Current.Dispatcher.Invoke(() =>
            {
                DialogParameters parameters = new DialogParameters
                {
                    Content = FormatMessageContent(content),
                    Header = header,
                    IconTemplate = Resources["IconTemplatePopupMessage"] as DataTemplate
                };

                try
                {
                    // Same owner choice and ownerless fallback as in HandleConfirm, except that
                    // every exception triggers the retry.
                    parameters.Owner = Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Current.Windows.OfType<Window>().First();
                    RadWindow.Alert(parameters);
                }
                catch (Exception)  // will happen when alert dialog is shown before splashscreen is shown
                {
                    parameters.Owner = null;
                    RadWindow.Alert(parameters);
                }
            });
        }

        private void HandlePopupError(string header, string content)
        {
            Current.Dispatcher.Invoke(() =>
            {
                // The message is cut to its first 1000 characters before formatting. A
                // 2500-character error shows 1000 characters; a 300-character one is shown whole.
                DialogParameters parameters = new DialogParameters
                {
                    Content = FormatMessageContent(content[..Math.Min(content.Length, 1000)]),
                    Header = header,
                    IconTemplate = Resources["IconTemplatePopupError"] as DataTemplate
                };

                try
                {
                    parameters.Owner = Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Current.Windows.OfType<Window>().First();
                    RadWindow.Alert(parameters);
                }
                catch (Exception)  // will happen when alert dialog is shown before splashscreen is shown
                {
                    parameters.Owner = null;
                    RadWindow.Alert(parameters);
                }

            });
        }

        /// <summary>
        /// Can run again on an existing window: a previous MainViewModel is unsubscribed and the
        /// cached license reset before a new view model replaces it.
        /// </summary>
        public void SetActiveApplication()
        {
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);

            if (_mainWindow.DataContext != null)
            {
                (_mainWindow.DataContext as MainViewModel).Unsubscribe();
            }
            Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel.ResetLicenseCached();
            // Every palette colour below is read from this dictionary. A missing key gives null,
            // and ToString on it throws, so each key used must be defined in Templates.xaml.
            ResourceDictionary resources = LoadComponent(new Uri("Styles/Templates.xaml", UriKind.RelativeOrAbsolute)) as ResourceDictionary;

            // initialize scripting (for custom expressions)
            ScriptHandler scriptEngine = new ScriptHandler();
            // Scripting is set up for the current advanced-mode setting before the view model that
            // may use custom expressions is created.
            scriptEngine.InitializeEnvironment(MainSettings.IsAdvancedMode);

            // initialize MainViewModel
            _mainWindow.DataContext = new MainViewModel();

            // This is a prefix for product-specific keys, for example "BrateriaSolidColorHeader1".
            string productName = "Brateria";

            // initialize UI palette
            Telerik.Windows.Controls.Windows8Palette.Palette.AccentColor = (Color)ColorConverter.ConvertFromString(resources["BlueDark"].ToString());

            // Each resource value is converted back to text and parsed by ColorConverter, so it
            // must be a colour string such as "#FF00FF00".
            Palette.Instance.GreenLightTransparent = (Color)ColorConverter.ConvertFromString(resources["GreenLightTransparent"].ToString());
            Palette.Instance.GreenLight = (Color)ColorConverter.ConvertFromString(resources["GreenLight"].ToString());
            Palette.Instance.GreenDark = (Color)ColorConverter.ConvertFromString(resources["GreenDark"].ToString());
            Palette.Instance.OrangeLightTransparent = (Color)ColorConverter.ConvertFromString(resources["OrangeLightTransparent"].ToString());
            Palette.Instance.OrangeLight = (Color)ColorConverter.ConvertFromString(resources["OrangeLight"].ToString());
            Palette.Instance.OrangeDark = (Color)ColorConverter.ConvertFromString(resources["OrangeDark"].ToString());
            Palette.Instance.OrangeSearchResult = (Color)ColorConverter.ConvertFromString(resources["OrangeSearchResult"].ToString());
            Palette.Instance.GreyLightTransparent = (Color)ColorConverter.ConvertFromString(resources["GreyLightTransparent"].ToString());
            Palette.Instance.GreyLight = (Color)ColorConverter.ConvertFromString(resources["GreyLight"].ToString());
            Palette.Instance.GreyDark = (Color)ColorConverter.ConvertFromString(resources["GreyDark"].ToString());
            Palette.Instance.RedLightTransparent = (Color)ColorConverter.ConvertFromString(resources["RedLightTransparent"].ToString());
            Palette.Instance.RedLight = (Color)ColorConverter.ConvertFromString(resources["RedLight"].ToString());
            Palette.Instance.RedDark = (Color)ColorConverter.ConvertFromString(resources["RedDark"].ToString());
            Palette.Instance.BlueLightTransparent = (Color)ColorConverter.ConvertFromString(resources["BlueLightTransparent"].ToString());
            Palette.Instance.BlueLight = (Color)ColorConverter.ConvertFromString(resources["BlueLight"].ToString());
            Palette.Instance.BlueDark = (Color)ColorConverter.ConvertFromString(resources["BlueDark"].ToString());

            // Keys are built from the product prefix, e.g. "Brateria" + "SolidColorHeader1" gives
            // "BrateriaSolidColorHeader1".
            Palette.Instance.SolidColorHeader1 = (Color)ColorConverter.ConvertFromString(resources[productName + "SolidColorHeader1"].ToString());
            Palette.Instance.SolidColorHeader2 = (Color)ColorConverter.ConvertFromString(resources[productName + "SolidColorHeader2"].ToString());
            Palette.Instance.SolidColorBackground = (Color)ColorConverter.ConvertFromString(resources[productName + "SolidColorBackground"].ToString());
            Palette.Instance.SolidColorAccent1 = (Color)ColorConverter.ConvertFromString(resources[productName + "SolidColorAccent1"].ToString());

            // This replaces the accent colour set from "BlueDark" above, so the product header
            // colour is the one that takes effect.
            Telerik.Windows.Controls.Windows8Palette.Palette.AccentColor = (Color)ColorConverter.ConvertFromString(resources[productName + "SolidColorHeader1"].ToString());
            Telerik.Windows.Controls.Windows8Palette.Palette.MarkerColor = (Color)ColorConverter.ConvertFromString(resources["MarkerColor"].ToString());
            Telerik.Windows.Controls.Windows8Palette.Palette.StrongColor = (Color)ColorConverter.ConvertFromString(resources["StrongColor"].ToString());

            // load MainSettings
            (_mainWindow.DataContext as MainViewModel).LoadSettings(null, false, true, false);

        }

        /// <summary>
        /// Builds the TextBlock used as dialog content, wrapped at 420 pixels. It reads the
        /// two-character sequence backslash-n, not a real newline, as a line break. A segment
        /// starting with backslash-t is shown bold, without those two characters, and followed by a
        /// blank line.
        /// </summary>
        private TextBlock FormatMessageContent(string content)
        {
            TextBlock text = new TextBlock()
            {
                Style = Resources["TextBlockStyle"] as Style,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Margin = new Thickness(10, 0, 5, 0)
            };

            // Example: "\tWarning\nFile missing" splits into "\tWarning" and "File missing". That
            // gives a bold "Warning", two line breaks, then "File missing" and one break.
            string[] splits = content.Split(new string[] { @"\n" }, StringSplitOptions.None);
            foreach (string split in splits)
            {
                if (split.StartsWith(@"\t"))
                {
                    // Substring(2) removes the backslash-t prefix; the second LineBreak leaves an
                    // empty line under the bold heading.
                    text.Inlines.Add(new Run() { Text = split.Substring(2), FontWeight = FontWeights.Bold });
                    text.Inlines.Add(new LineBreak());
                    text.Inlines.Add(new LineBreak());
                    continue;
                }
                text.Inlines.Add(new Run() { Text = split });
                // Every segment, including the last, ends with a LineBreak.
                text.Inlines.Add(new LineBreak());
            }
            return text;
        }

        /// <summary>
        /// Assigned to MessageHandler.Log in OnStartup, so log calls made through the handler
        /// produce no output.
        /// </summary>
        public void LogToFile(string msg, int i)
        {
            // do nothing;
        }
    }
}

using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ImportSettingsView.xaml
    /// </summary>
    public partial class ImportSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public ImportSettingsView()
        {
            // The double-click handlers below run the add and remove commands with a null
            // parameter. Which extension is moved is therefore up to the viewmodel and not the
            // clicked item.
            InitializeComponent();
        }

        /// <summary>
        /// Methode um am <c>DobleClick</c>-Event der Listbox die entsprechende Methode im Code zu implementieren.
        /// Das Event ist auf der Listbox, welche noch nicht zugewiesene Extensions anzeigt. Mit einem doppelt Klick auf
        /// eine Extension wird dies dem <c>RuleFileInsertionSettings</c> hinzugefügt.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">MouseButtonEventArgs des Events.</param>
        private void ListViewSupportedFileFormatsNotAdded_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (this.DataContext as BaseImportSettingsViewModel).AddSupportedFileCommand.Execute(null);
        }

        /// <summary>
        /// Methode um am <c>DobleClick</c>-Event der Listbox die entsprechende Methode im Code zu implementieren.
        /// Das Event ist auf der Listbox, welche die zugewiesenen Extensions anzeigt. Mit einem doppelt Klick auf
        /// eine Extension wird dies vom <c>RuleFileInsertionSettings</c> entfernt.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">MouseButtonEventArgs des Events.</param>
        private void ListViewSupportedFileFormatsAdded_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (this.DataContext as BaseImportSettingsViewModel).RemoveSupportedFileCommand.Execute(null);
        }

        /// <summary>
        /// Methode um am <c>PasswordChanged</c>-Event der <c>PasswordBox</c> die entsprechende Methode im Code zu implementieren.
        /// Passwort wird geholt dn ins viewmodel geschrieben.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">DependencyProperty-EventArgs des Events.</param>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied here. This runs on every change and also writes an empty string after
            // clearing. It is skipped while there is no DataContext.
            if (this.DataContext != null)
                (this.DataContext as BaseImportSettingsViewModel).Password = (sender as PasswordBox).Password;
        }
    }
}

using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for PackageSettingsView.xaml
    /// </summary>
    public partial class PackageSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public PackageSettingsView()
        {
            // Two handlers follow: one attaches the shared field context menu to text boxes, the
            // other copies the password into the viewmodel.
            InitializeComponent();
        }

        /// <summary>
        /// Methode um am <c>PreviewMouseRightButtonDown</c>-Event einer <c>TextBox</c> die entsprechende Methode im Code zu implementieren.
        /// Hier wird an die Textbox die Kontextmenü für Felder gebunden.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">DependencyProperty-EventArgs des Events.</param>
        private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same delegation as in the extraction panel: the sender and the current DataContext
            // are handed to CommonEventHandler.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
        }

        /// <summary>
        /// Methode um am <c>PasswordChanged</c>-Event der <c>PasswordBox</c> die entsprechende Methode im Code zu implementieren.
        /// Passwort wird geholt dn ins viewmodel geschrieben.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">DependencyProperty-EventArgs des Events.</param>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password is copied here because PasswordBox.Password cannot be bound. It is
            // written on every change and skipped while there is no DataContext.
            if (this.DataContext != null)
                (this.DataContext as PackageViewModel).Password = (sender as PasswordBox).Password;
        }
    }
}

using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.MipViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for MipSettingsView.xaml
    /// </summary>
    public partial class MipSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public MipSettingsView()
        {
            // The only logic here is the PasswordChanged handler that forwards the client secret.
            InitializeComponent();
        }

        /// <summary>
        /// Methode um am <c>PasswordChanged</c>-Event der <c>PasswordBox</c> die entsprechende Methode im Code zu implementieren.
        /// Passwort wird geholt dn ins viewmodel geschrieben.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">DependencyProperty-EventArgs des Events.</param>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // ClientSecret cannot be bound to a PasswordBox, so it is copied on every change,
            // including an empty value after clearing. Nothing is written while the DataContext is
            // null.
            if (this.DataContext != null)
                (this.DataContext as MipViewModel).ClientSecret = (sender as PasswordBox).Password;
        }
    }
}

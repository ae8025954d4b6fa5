using System;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ProfileSelectView.xaml
    /// </summary>
    public partial class ProfileSelectView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public ProfileSelectView()
        {
            // The TextChanged handler below copies the box text into SaveAsText on every change,
            // including an empty string after clearing. It takes the text box from e.Source rather
            // than from sender.
            InitializeComponent();
        }

        /// <summary>
        /// Methode um am <c>TextChanged</c>-Event der Textbox die entsprechende Methode im Code zu implementieren.
        /// Hier wird der Text weitergegeben, auch benötigt für die Kennzeichnung...
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">RoutedEvents-EventArgs des Events.</param>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as BaseProfileSelectViewModel).SaveAsText = (e.Source as TextBox).Text;
        }
    }
}

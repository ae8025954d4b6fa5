/*
 * Code-behind for a settings dialog that passes Save and Save As to commands on its
 * SettingsDialogViewModel, with the window as the parameter. Closing the window raises
 * PreviewClosed. There the view model first checks whether settings changed and is then disposed,
 * so the view model should not be used after the window closes. The first left mouse press also
 * removes the window's maximum size limits while keeping its current size.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// SettingsDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingsDialog : RadWindow
    {
        public SettingsDialog()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel sets IsSaveChecked on the view model before closing, so the flag is already
            // set when PreviewClosed calls CheckSettingsChanged.
            this.DialogResult = false;
            ((SettingsDialogViewModel)DataContext).IsSaveChecked = true;
            this.Close();
        }

        private void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            ((SettingsDialogViewModel)DataContext).SaveAsCommand.Execute(this);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ((SettingsDialogViewModel)DataContext).SaveCommand.Execute(this);
        }

        private void RadWindow_PreviewClosed(object sender, Telerik.Windows.Controls.WindowPreviewClosedEventArgs e)
        {
            ((SettingsDialogViewModel)DataContext).CheckSettingsChanged();
            ((SettingsDialogViewModel)DataContext).Dispose();
        }

        private void RadWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Once MaxWidth is infinite the limits are already removed, so later clicks return
            // here. Width and Height are fixed to the current actual size first, so removing the
            // maximums does not resize the window.
            if (this.MaxWidth == double.PositiveInfinity) return;
            this.Width = this.ActualWidth;
            this.Height = this.ActualHeight;
            this.MaxHeight = double.PositiveInfinity;
            this.MaxWidth = double.PositiveInfinity;
        }
    }
}

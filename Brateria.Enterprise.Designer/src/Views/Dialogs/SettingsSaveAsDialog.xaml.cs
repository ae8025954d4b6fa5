/*
 * Code-behind for a dialog that saves settings as a named profile. The Save As button and Enter in
 * the text box both run SaveAsProfileCommand on the SettingsSaveAsDialogViewModel in DataContext,
 * passing the window. Cancel closes the window with a false dialog result.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// SettingsSaveAsDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingsSaveAsDialog : RadWindow
    {

        //==================================================//
        //	constructors
        //==================================================//
        /// <summary>
        /// 初期化
        /// </summary>
        public SettingsSaveAsDialog()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            ((SettingsSaveAsDialogViewModel)DataContext).SaveAsProfileCommand.Execute(this);
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter triggers the save. Other keys released in the text box do nothing here.
            if (e.Key == Key.Enter)
            {
                ((SettingsSaveAsDialogViewModel)DataContext).SaveAsProfileCommand.Execute(this);
            }
        }
    }
}

/*
 * Code-behind for a Telerik RadWindow dialog: the constructor loads the XAML layout, and the
 * cancel handler reports a false dialog result and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for SeparatorSheetsDialog.xaml
    /// </summary>
    public partial class SeparatorSheetsDialog : RadWindow
    {
        //==================================================//
        //	constructors
        //==================================================//
        /// <summary>
        /// 初期化
        /// </summary>
        public SeparatorSheetsDialog()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set to false before Close so that a caller showing the window
            // modally sees the dialog as cancelled.
            this.DialogResult = false;
            this.Close();
        }
    }
}

/*
 * Code-behind for a test suite dialog. The Save and Save As buttons run the matching commands on
 * the TestSuiteDialogViewModel in DataContext, passing the window, and cancel closes the window
 * with a false dialog result.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs.TestSuiteDialogViewModels;
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// TestSuiteDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class TestSuiteDialog : RadWindow
    {
        public TestSuiteDialog()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells a caller that showed the window modally that the dialog
            // was cancelled.
            this.DialogResult = false;
            this.Close();
        }

        private void btnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            ((TestSuiteDialogViewModel)this.DataContext).SaveAsCommand.Execute(this);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ((TestSuiteDialogViewModel)this.DataContext).SaveCommand.Execute(this);
        }
    }
}

/*
 * Code-behind for the test documents control. It copies each combo box's text into
 * TestDocumentsViewModel when that box loses focus, so a typed path is committed even if no list
 * item was picked.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;


namespace Brateria.Enterprise.Designer.Views.MainViews
{
    /// <summary>
    /// Interaction logic for TestDocumentsView.xaml
    /// </summary>
    public partial class TestDocumentsView : UserControl
    {
        public TestDocumentsView()
        {
            InitializeComponent();
        }

        private void RadComboBoxDocumentSet_LostFocus(object sender, RoutedEventArgs e)
        {
            TestDocumentsViewModel vm = this.DataContext as TestDocumentsViewModel;
            // Text is read instead of the selected item, so both a chosen folder and a hand-typed
            // one reach DocumentsFolder.
            vm.DocumentsFolder = (sender as RadComboBox).Text;
        }

        private void RadComboBoxTestSuite_LostFocus(object sender, RoutedEventArgs e)
        {
            TestDocumentsViewModel vm = this.DataContext as TestDocumentsViewModel;
            vm.TestSuiteFile = (sender as RadComboBox).Text;
        }
    }
}

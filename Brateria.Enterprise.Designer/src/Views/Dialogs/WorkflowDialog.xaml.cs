/*
 * Code-behind for a workflow dialog that passes its buttons and list double-clicks to commands on
 * the WorkflowDialogViewModel held in DataContext. Cancel closes with DialogResult false, while
 * Save runs SaveCommand with the window as its parameter. Double-clicking a list runs the add or
 * remove command, and the view model is disposed whenever the window closes.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for WorkflowDialog.xaml
    /// </summary>
    public partial class WorkflowDialog : RadWindow
    {
        public WorkflowDialog()
        {
            InitializeComponent();
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var context = DataContext as WorkflowDialogViewModel;
            // The window is passed as the command parameter; this handler does not close the
            // window itself.
            context.SaveCommand.Execute(this); 
        }

        private void RadWindow_Closed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
        {
            var context = DataContext as WorkflowDialogViewModel;
            // Closed fires however the window was shut, so the view model is disposed at the end
            // of every use of the dialog.
            context.Dispose();
        }

        private void AvailableActivities_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as WorkflowDialogViewModel;
            context.AddAssignedCommand.Execute(null);
        }
        /// <summary>
        /// Mirrors the handler above: double-clicking the assigned list removes, the available list
        /// adds.
        /// </summary>
        private void AssignedActivities_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as WorkflowDialogViewModel;
            context.RemoveAssignedCommand.Execute(null);
        }
    }
}

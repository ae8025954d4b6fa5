/*
 * Lists project versions in a grid whose selection is passed on to the bound
 * ProjectVersionsDialogViewModel. Compare and Delete act on that selection through the view model
 * and leave the dialog open. Restore closes with true, and Cancel closes with false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ProjectVersionsDialog : RadWindow
{
    public ProjectVersionsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast runs on every use, so DataContext must be a ProjectVersionsDialogViewModel before
    /// any handler runs.
    /// </summary>
    private ProjectVersionsDialogViewModel ViewModel => (ProjectVersionsDialogViewModel)DataContext;

    private void radGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each change passes the grid's whole current selection, keeping only version items,
        // rather than just the rows added or removed.
        ViewModel.SetSelectedVersions(((RadGridView)sender).SelectedItems.OfType<ProjectVersionItemViewModel>());
    }

    private void btnCompare_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ShowCompare(this);
    }

    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.DeleteSelectedVersions();
    }

    // The selected version is restored by the caller once the dialog is closed with true.
    private void btnRestore_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Save passes this window to the bound ProjectFolderDialogViewModel's SaveProjectFolder and does
 * not close the window itself; Cancel sets DialogResult false and closes.
 */
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ProjectFolderDialog : RadWindow
{
    public ProjectFolderDialog()
    {
        InitializeComponent();
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        ((ProjectFolderDialogViewModel)DataContext).SaveProjectFolder(this);
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

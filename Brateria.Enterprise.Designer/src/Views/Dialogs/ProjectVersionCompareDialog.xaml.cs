/*
 * Window showing a comparison of project versions; Close shuts it without setting DialogResult.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ProjectVersionCompareDialog : RadWindow
{
    public ProjectVersionCompareDialog()
    {
        InitializeComponent();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/*
 * Code-behind for a Telerik dialog window whose Save and Cancel buttons set DialogResult to true
 * or false and then close it.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class AssembliesDialog : RadWindow
{
    public AssembliesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// DialogResult is set before Close so that whoever opened the dialog can read the outcome.
    /// </summary>
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void RadWindow_Closed(object sender, WindowClosedEventArgs e)
    {
    }
}

/*
 * Code-behind for a Telerik dialog window whose single button handler closes it, leaving
 * DialogResult unset.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class DesignLookupFieldVisibilityDialog : RadWindow
{
    public DesignLookupFieldVisibilityDialog()
    {
        InitializeComponent();
    }

    private void RadButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

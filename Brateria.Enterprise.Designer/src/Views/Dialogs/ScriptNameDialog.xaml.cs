/*
 * Dialog for entering a script name; only Cancel is handled here, closing with DialogResult false.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ScriptNameDialog : RadWindow
{
    public ScriptNameDialog()
    {
        InitializeComponent();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

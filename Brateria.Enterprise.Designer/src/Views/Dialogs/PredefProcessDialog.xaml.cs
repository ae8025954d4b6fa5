using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

/// <summary>
/// Edits a predefined image cleanup process (a PredefProcessDialogViewModel): the process's own view, Save and Cancel.
/// </summary>
public partial class PredefProcessDialog : RadWindow
{
    public PredefProcessDialog()
    {
        InitializeComponent();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

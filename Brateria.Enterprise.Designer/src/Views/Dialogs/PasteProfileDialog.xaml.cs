/*
 * Code-behind of the paste-profile dialog: Paste sets Confirmed on the bound
 * PasteProfileDialogViewModel and closes with DialogResult true; Cancel closes with false.
 */
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class PasteProfileDialog : RadWindow
{
    public PasteProfileDialog()
    {
        InitializeComponent();
    }

    private void btnPaste_Click(object sender, RoutedEventArgs e)
    {
        ((PasteProfileDialogViewModel)DataContext).Confirmed = true;
        // Confirmed is set before closing, and the cast throws unless DataContext is a
        // PasteProfileDialogViewModel.
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

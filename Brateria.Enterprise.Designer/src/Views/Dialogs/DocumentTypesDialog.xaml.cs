/*
 * Code-behind for a dialog that moves document types between an available list and an assigned
 * list, forwarding each action to its view model. Save runs the view model's SaveCommand with the
 * window as parameter instead of closing here, while Cancel sets DialogResult false and closes.
 * The Closed handler disposes the view model.
 */
using System.Windows;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class DocumentTypesDialog : RadWindow
{
    public DocumentTypesDialog()
    {
        InitializeComponent();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Whether and how the window closes after saving is left to SaveCommand, which receives this
    /// window.
    /// </summary>
    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as DocumentTypesDialogViewModel)!.SaveCommand.Execute(this);
    }

    private void RadWindow_Closed(object sender, WindowClosedEventArgs e)
    {
        (DataContext as DocumentTypesDialogViewModel)!.Dispose();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Make use of this to avoid horizontal scrolling at RadListBox items
        // For manipulation of any element inside a ListBox, Combobox, ...
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }

    /// <summary>
    /// A double-click on the available list calls AddAssignedDocumentType.
    /// </summary>
    private void AvailableDocumentTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        (DataContext as DocumentTypesDialogViewModel)!.AddAssignedDocumentType();
    }

    private void AssignedDocumentTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked list's SelectedIndex is copied into SelectedAssignedIndex first, so the
        // removal acts on the entry just double-clicked.
        var dataContext = (DataContext as DocumentTypesDialogViewModel)!;
        dataContext.SelectedAssignedIndex = (sender as RadListBox)!.SelectedIndex;
        dataContext.RemoveAssignedDocumentType();
    }
}

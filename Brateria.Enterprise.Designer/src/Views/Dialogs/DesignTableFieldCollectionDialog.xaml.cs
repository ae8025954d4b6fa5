/*
 * Code-behind for a Telerik dialog window whose button closes it and whose context menu is rebuilt
 * from the view model on every opening.
 */
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class DesignTableFieldCollectionDialog : RadWindow
{
    public DesignTableFieldCollectionDialog()
    {
        InitializeComponent();
    }

    private void RadButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void radContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        // ComposeContextMenu runs before ContextMenuItems is read, so each opening shows freshly
        // built items.
        var dataContext = (DataContext as DesignTableFieldCollectionDialogViewModel)!;
        dataContext.ComposeContextMenu();
        (e.Source as RadContextMenu)!.ItemsSource = dataContext.ContextMenuItems;
    }
}

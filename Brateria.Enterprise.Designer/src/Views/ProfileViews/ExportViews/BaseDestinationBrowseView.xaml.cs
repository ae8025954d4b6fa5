/*
 * Code-behind for a destination browser that keeps the view model's SelectedDestination in step
 * with tree-view clicks and sends text box right-clicks to a shared handler. The tree handler
 * casts DataContext to BaseDestinationBrowseViewModel, so it throws if a view model of another
 * type is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for BaseDestinationBrowseView.xaml
/// </summary>
public partial class BaseDestinationBrowseView : UserControl
{
    public BaseDestinationBrowseView()
    {
        InitializeComponent();
    }

    private void TreeView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender == null)
        {
            return;
        }

        // This Begin entry is paired with the End entry below, passing 1 and -1 respectively.
        MessageHandler.Log("WndMain - TreeView_PreviewMouseUp - Begin", 1);
        // Only a TreeView sender changes the selection; any other sender just writes the two log
        // entries.
        if (sender is TreeView tvBrowse)
        {
            BaseDestinationBrowseViewModel destinationBrowseViewModel = (BaseDestinationBrowseViewModel)DataContext;
            // Only the tree named tvDestinations supplies a new value; any other tree yields the
            // current SelectedDestination, which is then written back unchanged. Example: a click
            // on item X in tvDestinations sets SelectedDestination to X, and a null SelectedItem
            // casts to null and clears it.
            BaseDestinationBrowseItemViewModel? selectedDestination = tvBrowse.Name switch
            {
                "tvDestinations" => (BaseDestinationBrowseItemViewModel)tvBrowse.SelectedItem,
                _ => destinationBrowseViewModel.SelectedDestination
            };
            destinationBrowseViewModel.SelectedDestination = selectedDestination;
        }
        MessageHandler.Log("WndMain - TreeView_PreviewMouseUp - End", -1);
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}

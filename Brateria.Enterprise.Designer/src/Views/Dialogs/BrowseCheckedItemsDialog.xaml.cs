/*
 * Code-behind for a dialog showing a tree of destination browse items, with Save and Cancel
 * setting DialogResult. The root items are expanded at once, and deeper items start collapsed. A
 * deeper item loads its subfolders only when it is first expanded, after a short delay; it then
 * stays expanded only if it has children.
 */
using System;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
// ReSharper disable PossibleNullReferenceException

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class BrowseCheckedItemsDialog : RadWindow
{
    public BrowseCheckedItemsDialog()
    {
        InitializeComponent();
    }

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

    /// <summary>
    /// Only BaseDestinationBrowseItemViewModel items are loaded; the sender's OriginalSource must
    /// be a RadTreeViewItem.
    /// </summary>
    private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
    {
        var itemContainer = e.OriginalSource as RadTreeViewItem;
        var oTemp = itemContainer!.Item;
        if (oTemp is BaseDestinationBrowseItemViewModel oItem)
        {
            // A one-shot 200 ms DispatcherTimer defers the load; the tick runs on the UI thread
            // and stops the timer first, so it fires once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (oItem.IsLoadOnDemand)
                    oItem.LoadSubFolders();

                // A null or empty Children collection after loading collapses the node instead of
                // leaving an empty expansion.
                if ((oItem.Children != null) && (oItem.Children.Count > 0))
                {
                    itemContainer.IsExpanded = true;
                }
                else
                {
                    // Folder is empty, so don't issue any && expand
                    itemContainer.IsExpanded = false;
                }

                // Turning load-on-demand off after the first load stops later expansions from
                // raising LoadOnDemand again.
                itemContainer.IsLoadOnDemandEnabled = false;
            };
            timer.Start();
        }
        else
        {
            // Any other item type never loads on demand.
            itemContainer!.IsLoadOnDemandEnabled = false;
        }
    }

    private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        e.PreparedItem.IsLoadOnDemandEnabled = false;

        // Expand the base one, so we can always load first subfolders
        e.PreparedItem.IsExpanded = true;
        // Level 0 items keep load-on-demand off and stay expanded, while deeper items take the
        // flag from their view model's IsLoadOnDemand.
        if (e.PreparedItem.Level > 0)
        {
            // From level > 0 we expand on demand
            e.PreparedItem.IsLoadOnDemandEnabled = (e.PreparedItem.Item as BaseDestinationBrowseItemViewModel)!.IsLoadOnDemand;
            e.PreparedItem.IsExpanded = false;
        }
    }
}

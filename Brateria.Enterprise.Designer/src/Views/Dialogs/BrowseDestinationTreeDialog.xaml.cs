/*
 * Code-behind for a dialog browsing a tree of destination items, with Save and Cancel setting
 * DialogResult. The root items are expanded at once, and deeper items start collapsed. A deeper
 * item loads its subfolders only on first expansion, after a short delay, and stays open only if
 * it then has children.
 */
using System;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
// ReSharper disable PossibleNullReferenceException

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class BrowseDestinationTreeDialog : RadWindow
{
    public BrowseDestinationTreeDialog()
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
    /// The event's OriginalSource must be a RadTreeViewItem; only
    /// BaseDestinationBrowseItemViewModel items get the delayed load.
    /// </summary>
    private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
    {
        var itemContainer = e.OriginalSource as RadTreeViewItem;
        var oTemp = itemContainer!.Item;
        if (oTemp is BaseDestinationBrowseItemViewModel oItem)
        {
            // The load runs 200 ms later on the UI thread through a DispatcherTimer that stops
            // itself on its first tick.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (oItem.IsLoadOnDemand)
                    oItem.LoadSubFolders();

                // For example, a folder whose load leaves Children null or with Count 0 is
                // collapsed again.
                if ((oItem.Children != null) && (oItem.Children.Count > 0))
                {
                    itemContainer.IsExpanded = true;
                }
                else
                {
                    // Folder is empty, so don't issue any && expand
                    itemContainer.IsExpanded = false;
                }

                // With the flag cleared, collapsing and reopening this node does not load again.
                itemContainer.IsLoadOnDemandEnabled = false;
            };
            timer.Start();
        }
        else
        {
            // Non-browse items simply have load-on-demand switched off.
            itemContainer!.IsLoadOnDemandEnabled = false;
        }
    }

    private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        e.PreparedItem.IsLoadOnDemandEnabled = false;

        // Expand the base one, so we can always load first subfolders
        e.PreparedItem.IsExpanded = true;
        // Only items below the root (Level 1 and deeper) use on-demand loading, driven by
        // IsLoadOnDemand.
        if (e.PreparedItem.Level > 0)
        {
            // From level > 0 we expand on demand
            e.PreparedItem.IsLoadOnDemandEnabled = (e.PreparedItem.Item as BaseDestinationBrowseItemViewModel)!.IsLoadOnDemand;
            e.PreparedItem.IsExpanded = false;
        }
    }
}

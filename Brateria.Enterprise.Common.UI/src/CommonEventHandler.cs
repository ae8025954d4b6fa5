/*
 * Static helpers that views call from their code-behind to drive Telerik grid, list box and tree
 * context menus, pass mouse-wheel scrolling up to a parent, expand lazily loaded tree nodes and
 * bind text boxes used for inserting field values. The context-menu helpers share one sequence:
 * find the clicked element with GetClickedElement, move the control's selection to that element's
 * DataContext, have the view model rebuild its items (ComposeContextMenu or
 * ComposeContextMenuTree), then set the menu's ItemsSource to ContextMenuItems. The Opening
 * variants can set e.Handled when nothing usable was clicked, so the menu does not appear. View
 * models are cast with "as" and then used directly, so the supplied data context must be of the
 * expected type.
 */
using System;

using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Common.UI.Gui;

public static class CommonEventHandler
{
    /// <summary>
    /// Meant for a scrollable child inside a scrolling parent. Handling the preview event stops the
    /// child from scrolling itself; a new MouseWheel event with the same device, timestamp and
    /// delta is then raised on the logical parent, so the parent scrolls instead. sender must be a
    /// Control, or the cast throws.
    /// </summary>
    public static void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // If the event was already handled, do nothing at the outer level.
        if (e.Handled)
        {
            // Another handler has already taken the wheel, so forwarding it again would scroll
            // twice.
            return;
        }

        // Mark as handled so it doesn't bubble further up and double-scroll
        e.Handled = true;

        // Recreate the event as MouseWheel and raise it on the parent
        var parent = ((System.Windows.Controls.Control)sender).Parent as System.Windows.UIElement;
        // The "as" cast also yields null when the logical parent is not a UIElement.
        if (parent == null)
        {
            // Without a logical parent the sender keeps the wheel and scrolls itself.
            e.Handled = false;
            return;
        }

        // RaiseEvent needs RoutedEvent to be set. Source = sender lets handlers on the parent tell
        // where the wheel came from.
        var wheelEvent = new System.Windows.Input.MouseWheelEventArgs(
                e.MouseDevice,
                e.Timestamp,
                e.Delta)
        {
            RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
            Source = sender,
        };

        parent.RaiseEvent(wheelEvent);
    }

    /// <summary>
    /// A right-click on a row selects that row; a click outside any row clears the selection. The
    /// selection is set before ComposeContextMenu is called, so the items are built once the grid
    /// reflects the click. This handler never sets e.Handled, so the menu opens even when no row
    /// was hit.
    /// </summary>
    public static void GridContextMenu_Opening(object dataContext, Telerik.Windows.Controls.RadGridView grid, Telerik.Windows.Controls.RadContextMenu contextMenu, Telerik.Windows.RadRoutedEventArgs e)
    {
        var viewmodel = dataContext as ObservableObjectWithContext;
        var row = contextMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewRow>();
        if (row != null)
        {
            grid.SelectedItem = row.DataContext;
        }
        else
        {
            grid.SelectedItem = null;
        }

        // make sure we have the right contxt menu and update it if necessary
        viewmodel.ComposeContextMenu();

        contextMenu.ItemsSource = viewmodel.ContextMenuItems;
    }

    /// <summary>
    /// The list box selection is left unchanged; only the items are rebuilt and bound.
    /// </summary>
    public static void ListBoxContextMenu_Opening(object dataContext, Telerik.Windows.Controls.RadListBox listBox, Telerik.Windows.Controls.RadContextMenu contextMenu, Telerik.Windows.RadRoutedEventArgs e)
    {
        var viewmodel = dataContext as ObservableObjectWithContext;
        var item = contextMenu.GetClickedElement<Telerik.Windows.Controls.RadListBoxItem>();

        // make sure we have the right contxt menu and update it if necessary
        viewmodel.ComposeContextMenu();

        contextMenu.ItemsSource = viewmodel.ContextMenuItems;
    }

    /// <summary>
    /// Same steps as GridContextMenu_Opening but run after the menu is already shown. Without event
    /// args it cannot cancel the menu.
    /// </summary>
    public static void GridContextMenu_Opened(object dataContext, Telerik.Windows.Controls.RadGridView grid, Telerik.Windows.Controls.RadContextMenu contextMenu)
    {
        ObservableObjectWithContext viewmodel = dataContext as ObservableObjectWithContext;

        // find the right row
        var row = contextMenu.GetClickedElement<GridViewRow>();
        if (row != null)
        {
            grid.SelectedItem = row.DataContext;
        }
        else
        {
            grid.SelectedItem = null;
        }

        // make sure we have the right contxt menu and update it if necessary
        viewmodel.ComposeContextMenu();

        contextMenu.ItemsSource = viewmodel.ContextMenuItems;
    }

    /// <summary>
    /// Both a row and a cell must be under the click. A cell in edit mode sets the input target to
    /// TextBox; otherwise it is DataRow. When either is missing, the selection is cleared and
    /// e.Handled = true, so no menu appears.
    /// </summary>
    public static void FieldGridContextMenu_Opening(object dataContext, Telerik.Windows.Controls.RadGridView grid, Telerik.Windows.Controls.RadContextMenu contextMenu, Telerik.Windows.RadRoutedEventArgs e)
    {
        var viewmodel = dataContext as Gui.BaseExportViewModels.BaseFieldMappingsViewModel;
        var row = contextMenu.GetClickedElement<GridViewRow>();
        var cell = contextMenu.GetClickedElement<GridViewCell>();

        // determine termium editing target
        if (row != null && cell != null)
        {
            // determine if header, textbox or datarow
            if (cell.IsInEditMode)
            {
                // target a textbox field
                viewmodel.SelectedInputFieldType = Gui.BaseExportViewModels.BaseFieldMappingsViewModel.InputFieldType.TextBox;
            }
            else
            {
                // target a specific cell value
                viewmodel.SelectedInputFieldType = Gui.BaseExportViewModels.BaseFieldMappingsViewModel.InputFieldType.DataRow;
            }

            // The input field type is set before ComposeContextMenu, so the items are built for
            // the chosen target.
            grid.SelectedItem = row.DataContext;
            viewmodel.ComposeContextMenu();
            contextMenu.ItemsSource = viewmodel.ContextMenuItems;
        }
        else
        {
            grid.SelectedItem = null;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The menu is taken from the clicked node's own view model, not from dataContext. An empty
    /// ContextMenuItems list leaves ItemsSource null. Nothing changes when no node was hit or its
    /// DataContext is not an ObservableObjectWithContext.
    /// </summary>
    public static void TreeContextMenu_Opened(object dataContext, Telerik.Windows.Controls.RadTreeView tree, Telerik.Windows.Controls.RadContextMenu contextMenu)
    {
        var treeViewItem = contextMenu.GetClickedElement<Telerik.Windows.Controls.RadTreeViewItem>();
        if (treeViewItem != null)
        {
            var treeViewItemViewModel = treeViewItem.DataContext as ObservableObjectWithContext;
            if (treeViewItemViewModel != null)
            {
                if (treeViewItem != null)
                {
                    tree.SelectedItem = treeViewItem.DataContext;
                }
                else
                {
                    tree.SelectedItem = null;
                }

                // make sure we have the right contxt menu and update it if necessary
                treeViewItemViewModel.ComposeContextMenuTree();

                if (treeViewItemViewModel.ContextMenuItems.Count > 0)
                {
                    contextMenu.ItemsSource = treeViewItemViewModel.ContextMenuItems;
                }
                else
                {
                    contextMenu.ItemsSource = null;
                }
            }
        }
    }

    /// <summary>
    /// Same steps as TreeContextMenu_Opened, plus cancelling the menu when the click missed every
    /// node.
    /// </summary>
    public static void TreeContextMenu_Opening(object dataContext, Telerik.Windows.Controls.RadTreeView tree, Telerik.Windows.Controls.RadContextMenu contextMenu, Telerik.Windows.RadRoutedEventArgs e)
    {
        var treeViewItem = contextMenu.GetClickedElement<Telerik.Windows.Controls.RadTreeViewItem>();
        if (treeViewItem != null)
        {
            var treeViewItemViewModel = treeViewItem.DataContext as ObservableObjectWithContext;
            if (treeViewItemViewModel != null)
            {
                if (treeViewItem != null)
                {
                    tree.SelectedItem = treeViewItem.DataContext;
                }
                else
                {
                    tree.SelectedItem = null;
                }

                // make sure we have the right contxt menu and update it if necessary
                treeViewItemViewModel.ComposeContextMenuTree();

                // Clearing first means that assigning the same collection instance again still
                // counts as a change of ItemsSource.
                contextMenu.ItemsSource = null;

                if (treeViewItemViewModel.ContextMenuItems.Count > 0)
                {
                    contextMenu.ItemsSource = treeViewItemViewModel.ContextMenuItems;
                }
                else
                {
                    contextMenu.ItemsSource = null;
                }
            }
        }
        else
        {
            // The click was outside any tree node, so the menu is suppressed.
            e.Handled = true;
        }
    }

    /// <summary>
    /// OriginalSource must be a RadTreeViewItem, because its Item is read without a null check. For
    /// a TreeViewItemViewModel the node is expanded after a one-shot 200 ms DispatcherTimer, which
    /// runs the expansion later on the UI thread. Any other item turns off load-on-demand for that
    /// node, so its expander stops asking.
    /// </summary>
    public static void TreeView_LoadOnDemand(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
        var itemContainer = e.OriginalSource as Telerik.Windows.Controls.RadTreeViewItem;
        var item = itemContainer.Item;
        var vm = item as TreeViewItemViewModel;
        if (vm != null)
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // The timer stops itself on its first tick, so the expansion runs exactly once.
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                itemContainer.IsExpanded = true;
            };
            timer.Start();
        }
        else
        {
            itemContainer.IsLoadOnDemandEnabled = false;
        }
    }

    /// <summary>
    /// Runs before a right-click menu opens. It writes the current text into the bound source
    /// property by reflection, because the Text binding created in TextEditorStyleFieldValue_Loaded
    /// updates the source only on lost focus. It also records that property and the caret position
    /// for a later insert, e.g. a path "Header" with the caret after five characters stores the
    /// Header PropertyInfo and 5. The binding path must be a single property name on dataContext's
    /// type, and dataContext must implement IFieldValueInsert and IContextMenu.
    /// </summary>
    public static void TextBox_PreviewMouseRightButtonDown(object sender, object dataContext)
    {
        // prepare preview menu for mouse right click
        var expression = (sender as System.Windows.Controls.TextBox).GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
        Type type = dataContext.GetType();
        var propertyInfo = type.GetProperty(expression.ParentBinding.Path.Path);
        propertyInfo.SetValue(dataContext, (sender as System.Windows.Controls.TextBox).Text);

        // store target information to original property info
        (dataContext as IFieldValueInsert).LastPropertyInfo = propertyInfo;
        (dataContext as IFieldValueInsert).LastCaretIndex = (sender as System.Windows.Controls.TextBox).CaretIndex;

        (dataContext as IContextMenu).ComposeContextMenu();
    }

    /// <summary>
    /// Non-TextBox senders are ignored. UpdateSourceTrigger.Default resolves to LostFocus for
    /// TextBox.Text, and the binding mode defaults to two-way for that property.
    /// </summary>
    public static void TextEditorStyleFieldValue_Loaded(object sender, object dataContext, string propertyPath)
    {
        if (sender is System.Windows.Controls.TextBox)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            var binding = new System.Windows.Data.Binding()
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.Default,
                Path = new System.Windows.PropertyPath(propertyPath),
                Source = dataContext,
            };

            textBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, binding);
        }
    }
}

/*
 * Code-behind for a Telerik RadWindow dialog that edits a tree of design items (tabs, expanders,
 * containers). It passes button clicks, double-clicks and context menu requests to the view model
 * held in DataContext. A drag-over handler on the tree checks the dragged item's type and the drop
 * position, then marks the drop as Copy or IllegalTarget and updates the drag visual to match. The
 * property grid gets custom editor templates for certain display names, and starts grouped with
 * every definition expanded. Right-clicking a tree node selects it before the context menu opens,
 * so the menu works on the clicked item.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using System.Linq;
using System.Windows.Controls;
using Telerik.Windows.DragDrop;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Telerik.Windows.Controls.Data.PropertyGrid;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ValidationEditorDialog.xaml
    /// </summary>
    public partial class ValidationEditorDialog : RadWindow
    {
        public ValidationEditorDialog()
        {
            // Required to initialize variables
            InitializeComponent();
            // The final true makes the handler run even after the tree view's own drag logic has
            // marked the event handled, so these rules get the last word on each drag-over.
            DragDropManager.AddDragOverHandler(TreeView, OnDragOverTree, true);
            // The handler runs on every DataContext change, including the first assignment, and
            // casts the new value to ValidationEditorDialogViewModel.
            DataContextChanged += ValidationEditorDialog_DataContextChanged;
        }

        private void ValidationEditorDialog_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var context = DataContext as ValidationEditorDialogViewModel;
            context.PreviewSave();
        }

        private void OnDragOverTree(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // If the payload has no tree view drag options, the drag did not come from a tree
            // view, and the method returns without changing anything.
            TreeViewDragDropOptions dragOptions = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

            // When options exist but there is no target item, such as over empty tree space, the
            // drop is refused and the visual shows the refusal text.
            if (dragOptions == null || (dragOptions.DropTargetItem == null))
            {
                if (dragOptions != null)
                {
                    dragOptions.DropAction = DropAction.IllegalTarget;

                    if (dragOptions.DragVisual is TreeViewDragVisual visual)
                    {
                        visual.IsDropPossible = false;
                        visual.DropActionText = "Item cannot be dropped here";
                    }
                }

                return;
            }

            object draggedObject = dragOptions.DraggedItems.First();
            TreeViewDragVisual dragVisual = dragOptions.DragVisual as TreeViewDragVisual;

            // The drop starts out refused, so every early return below leaves it illegal; only
            // reaching the end of the method allows it.
            dragOptions.DropAction = DropAction.IllegalTarget;
            dragVisual.IsDropPossible = false;

            // Dropping an item onto itself is refused.
            if ((dragOptions.DropTargetItem.Item == draggedObject) ||
                (draggedObject == null) ||
                (dragVisual == null))
            {

                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Item cannot be dropped here";
                }

                return;
            }

            // Tab has a special rule to be dropped on root item
            if (draggedObject is DesignTabItem)
            {
                // A tab may go only Inside the root, and the root node is the dialog view model
                // itself; Before or After the root is refused.
                if (dragOptions.DropPosition != DropPosition.Inside || !(dragOptions.DropTargetItem.Item is ValidationEditorDialogViewModel))
                {
                    dragVisual.DropActionText = "Item cannot be dropped here";
                    return;
                }
            }

            // An expander dropped Before or After must land beside an item whose Parent is a tab;
            // dropped Inside, its target must itself be a tab.
            if (draggedObject is DesignExpander)
            {
                DropPosition position = dragOptions.DropPosition;
                switch (position)
                {
                    case DropPosition.Before:
                    case DropPosition.After:
                        DesignBaseItem item = dragOptions.DropTargetItem.Item as DesignBaseItem;
                        if (item == null || !(item.Parent is DesignTabItem))
                        {
                            dragVisual.DropActionText = "Item cannot be dropped here";
                            return;
                        }
                        break;
                    case DropPosition.Inside:
                        if (!(dragOptions.DropTargetItem.Item is DesignTabItem))
                        {
                            dragVisual.DropActionText = "Item cannot be dropped here";
                            return;
                        }
                        break;
                }
            }

            // This rule applies to every dragged type, including tabs and expanders that passed
            // the checks above: any Inside drop also needs a DesignContainer target.
            if (dragOptions.DropPosition == DropPosition.Inside)
            {
                if (!(dragOptions.DropTargetItem.Item is DesignContainer))
                {
                    dragVisual.DropActionText = "Item cannot be dropped here";
                    return;
                }
            }


            // Only drops that pass every rule reach this point; they are marked as Copy, and
            // UpdateDragVisual refreshes the cursor feedback.
            dragOptions.DropAction = DropAction.Copy;
            dragVisual.IsDropPossible = true;
            dragOptions.UpdateDragVisual();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var context = DataContext as ValidationEditorDialogViewModel;
            // Unlike Cancel, this handler neither sets DialogResult nor closes the window; it only
            // hands the window to Save.
            context.Save(this);      
        }

        private void gridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // The menu items are rebuilt each time the menu opens, and ComposeContextMenu must run
            // before ContextMenuItems is read.
            var viewModel = DataContext as ObservableObjectWithContext;
            viewModel.ComposeContextMenu();
            ((RadContextMenu)sender).ItemsSource = viewModel.ContextMenuItems;
        }

        /// <summary>
        /// Each check compares the display name exactly, so a property shown as "Source" gets
        /// TemplateComboBoxLookupObjects from the window's Resources, while names not listed keep
        /// the grid's default editor.
        /// </summary>
        private void RadPropertyGrid_AutoGeneratingPropertyDefinition(object sender, AutoGeneratingPropertyDefinitionEventArgs e)
        {
            if (e.PropertyDefinition.DisplayName.Equals("Field"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateComboBoxTemplate"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }

            if (e.PropertyDefinition.DisplayName.Equals("Source"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateComboBoxLookupObjects"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }

            if (e.PropertyDefinition.DisplayName.Equals("Icon"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateComboBoxButtonIcons"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }

            if (e.PropertyDefinition.DisplayName.Equals("Mapping"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateLookupFieldMapping"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }

            if (e.PropertyDefinition.DisplayName.Equals("Visibility"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateLookupFieldVisibility"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }

            if (e.PropertyDefinition.DisplayName.Equals("Fields"))
            {
                var editorTemplate = (DataTemplate)Resources["TemplateTableFieldCollection"];
                e.PropertyDefinition.EditorTemplate = editorTemplate;
            }
        }

        private void RadPropertyGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var propertyGrid = sender as RadPropertyGrid;
            // Finds the radio button named groupButton inside the grid's visual tree and checks
            // it, so the grid opens grouped.
            var groupRadioButton = propertyGrid.ChildrenOfType<RadRadioButton>().Where(b => b.Name == "groupButton").FirstOrDefault();
            groupRadioButton.IsChecked = true;

            // Notifications are suspended so that setting IsExpanded on each definition does not
            // refresh the grid once per item; they resume after the loop.
            propertyGrid.PropertyDefinitions.SuspendNotifications();
            foreach (PropertyDefinition definition in propertyGrid.PropertyDefinitions)
            {
                definition.IsExpanded = true;
            }

            propertyGrid.PropertyDefinitions.ResumeNotifications();
        }

        private void xTreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the nearest RadTreeViewItem,
            // ending at null if the click was not inside an item.
            UIElement o = VisualTreeHelper.GetParent(e.OriginalSource as UIElement) as UIElement;
            while (o != null && o is not RadTreeViewItem)
            {
                o = VisualTreeHelper.GetParent(o) as UIElement;
            }

            RadTreeViewItem treeViewItem = o as RadTreeViewItem;
            if (treeViewItem != null)
            {
                // Selecting and focusing the node before the context menu opens lets the menu
                // handlers act on the right-clicked node rather than the previous selection.
                treeViewItem.IsSelected = true;
                treeViewItem.Focus();
            }
        }

        private void radContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            var menu = sender as RadContextMenu;
            // Only nodes whose DataContext is a DesignBaseItem get a menu; any other click marks
            // the event handled, which keeps the menu from opening.
            var item = menu.GetClickedElement<RadTreeViewItem>();
            if (item != null && item.DataContext is DesignBaseItem)
            {
                CommonEventHandler.TreeContextMenu_Opening(DataContext, menu.UIElement as RadTreeView, menu, e);
            }
            else
            {
                e.Handled = true;
            }
        }

        private void AvailableActivities_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as ValidationEditorDialogViewModel;
            // Calls AddField no matter which list entry was double-clicked, since the handler does
            // not look at the sender or the click position.
            context.AddField();
        }

    }
}

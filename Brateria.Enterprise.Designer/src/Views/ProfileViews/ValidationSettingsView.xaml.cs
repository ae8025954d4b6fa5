/*
 * Code-behind for the validation settings editor, which holds three grids (batch fields, document
 * fields and action buttons) plus text boxes that accept tags. Loading a row greys out fields the
 * view model marks as not applicable. Each grid's context-menu handler first copies the clicked
 * row into both the grid selection and the matching selection property of
 * ValidationSettingsViewModel. It then calls a compose method and shows the view model's
 * ContextMenuItems, so the compose call must follow the selection update. Right-clicking a tag
 * text box records the bound property and the caret position, so a later menu choice can insert at
 * that spot.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using System;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using System.Reflection;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls.GridView;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class ValidationSettingsView : UserControl
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ValidationSettingsView()
        {
            InitializeComponent();
        } 
        #endregion

        #region MouseWheel
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion

        #region Grid
        private void RadGridView_RowLoaded(object sender, Telerik.Windows.Controls.GridView.RowLoadedEventArgs e)
        {
            // Only data rows are checked. Header rows, other rows that are not GridViewRow, and
            // items that are not ValidationFieldViewModel all get null and fall through to the
            // enabling branch.
            ValidationFieldViewModel validationField = e.Row is GridViewRow ? e.Row.DataContext as ValidationFieldViewModel : null;
            if (validationField != null && !validationField.IsApplicable)
            {
                foreach (GridViewCellBase cell in e.Row.Cells)
                {
                    cell.IsEnabled = false;
                }
            }
            else
            {
                // Cells are re-enabled explicitly because RadGridView may reuse a row container
                // for another item. Without this, the row would keep the disabled state of the
                // item it showed before.
                foreach (GridViewCellBase cell in e.Row.Cells)
                {
                    cell.IsEnabled = true;
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        private void ExtractionSettingsView_ExtractionFieldsChanged()
        {
        }
        #endregion

        #region TextBox
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
        private void TextBoxTags_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The property behind the Text binding is found by its path name; for example, a path
            // of Name maps to the data context's Name property. The path must name a property
            // directly on the data context's type, because a dotted path makes GetProperty return
            // null.
            BindingExpression binding = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
            Type type = DataContext.GetType();
            PropertyInfo propertyInfo = type.GetProperty(binding.ParentBinding.Path.Path);
            // Writing the text now pushes edits the binding may not have sent yet, since
            // TextBox.Text updates its source on lost focus by default. This way the menu is
            // composed from the current text.
            propertyInfo.SetValue(DataContext, (sender as TextBox).Text);
            (DataContext as ValidationSettingsViewModel).LastPropertyInfo = propertyInfo;
            (DataContext as ValidationSettingsViewModel).LastCaretIndex = (sender as TextBox).CaretIndex;
            (DataContext as ValidationSettingsViewModel).ComposeContextMenuTags();
        } 
        #endregion

        #region Grid
        private void GridContextMenu_Opening_Batch(object sender, RadRoutedEventArgs e)
        {
            ValidationSettingsViewModel settings = DataContext as ValidationSettingsViewModel;
            Telerik.Windows.Controls.RadContextMenu contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            GridViewRow row = contextMenu.GetClickedElement<GridViewRow>();
            GridViewCell cell = contextMenu.GetClickedElement<GridViewCell>();
            // A click on a batch row selects that field and leaves the document grid's selection
            // as it is.
            if (row != null && cell != null)
            {
                radGridViewBatch.SelectedItem = row.DataContext;
                settings.SelectedBatchField = row.DataContext as ValidationFieldViewModel;
                settings.ComposeContextMenu();
            }
            else
            {
                // A click outside any row clears both grids and both view-model selections, so the
                // composed menu reflects no field at all.
                radGridViewBatch.SelectedItem = null;
                radGridViewDocument.SelectedItem = null;

                settings.SelectedBatchField = null;
                settings.SelectedDocumentField = null;
                settings.ComposeContextMenu();
            }
            contextMenu.ItemsSource = settings.ContextMenuItems;
        }
        /// <summary>
        /// Mirror of the batch handler for the document grid; a click on an empty area clears both
        /// grids in the same way.
        /// </summary>
        private void GridContextMenu_Opening_Document(object sender, RadRoutedEventArgs e)
        {
            ValidationSettingsViewModel settings = DataContext as ValidationSettingsViewModel;
            Telerik.Windows.Controls.RadContextMenu contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            GridViewRow row = contextMenu.GetClickedElement<GridViewRow>();
            GridViewCell cell = contextMenu.GetClickedElement<GridViewCell>();
            if (row != null && cell != null)
            {
                radGridViewDocument.SelectedItem = row.DataContext;
                settings.SelectedDocumentField = row.DataContext as ValidationFieldViewModel;
                settings.ComposeContextMenu();
            }
            else
            {
                radGridViewBatch.SelectedItem = null;
                radGridViewDocument.SelectedItem = null;

                settings.SelectedBatchField = null;
                settings.SelectedDocumentField = null;
                settings.ComposeContextMenu();
            }
            contextMenu.ItemsSource = settings.ContextMenuItems;
        }
        /// <summary>
        /// Action buttons use their own compose method but publish into the same ContextMenuItems
        /// collection as the field grids.
        /// </summary>
        private void GridContextMenu_OpeningActionButton(object sender, RadRoutedEventArgs e)
        {
            ValidationSettingsViewModel settings = DataContext as ValidationSettingsViewModel;
            Telerik.Windows.Controls.RadContextMenu contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            GridViewRow row = contextMenu.GetClickedElement<GridViewRow>();
            GridViewCell cell = contextMenu.GetClickedElement<GridViewCell>();
            if (row != null && cell != null)
            {
                radGridViewActionButtons.SelectedItem = row.DataContext;
                settings.SelectedActionButton = row.DataContext as ValidationActionButtonViewModel;
                settings.ComposeContextMenuActionButtons();
            }
            else
            {
                radGridViewActionButtons.SelectedItem = null;
                settings.SelectedActionButton = null;
                settings.ComposeContextMenuActionButtons();
            }
            contextMenu.ItemsSource = settings.ContextMenuItems;
        }
        #endregion
    }
}

/*
 * Code-behind for the document review settings grid, which enables or disables row cells and
 * builds context menus through DocReviewSettingsViewModel in DataContext. Right-clicks on tag text
 * boxes first push the box's text into the bound view model property by reflection. They then
 * record that property and the caret position before composing the tags menu. Opening the grid
 * menu first syncs the grid selection and the view model's SelectedField to the clicked row.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for DocReviewSettingsView.xaml
    /// </summary>
    public partial class DocReviewSettingsView : UserControl
    {
        #region Constructor

        public DocReviewSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        #endregion


        /// <summary>
        /// Both branches set every cell, so a row's cells end up enabled unless its data is a
        /// DocReviewFieldViewModel with IsApplicable false.
        /// </summary>
        private void RadGridView_RowLoaded(object sender, RowLoadedEventArgs e)
        {
            DocReviewFieldViewModel field = e.Row.DataContext as DocReviewFieldViewModel;
            if (field != null && !field.IsApplicable)
            {
                foreach (GridViewCellBase cell in e.Row.Cells)
                {
                    cell.IsEnabled = false;
                }
            }
            else
            {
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

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }

        private void TextBoxTags_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The binding path must be a single property name on the DataContext's type, because
            // it is looked up directly with GetProperty.
            BindingExpression bindingExpression = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);

            Type type = DataContext.GetType();
            PropertyInfo propInfo = type.GetProperty(bindingExpression.ParentBinding.Path.Path);

            // Writes the text as currently typed into the bound property, so the view model
            // already holds it when the tags menu is composed.
            propInfo.SetValue(DataContext, (sender as TextBox).Text
                );

            (DataContext as DocReviewSettingsViewModel).LastPropertyInfo = propInfo;
            (DataContext as DocReviewSettingsViewModel).LastCaretIndex = (sender as TextBox).CaretIndex;

            (DataContext as DocReviewSettingsViewModel).ComposeContextMenuTags();
        }

        /// <summary>
        /// A click inside a data cell selects that row and makes its field the SelectedField. A
        /// click elsewhere, such as empty grid space, clears both. In either case the menu is
        /// composed from the resulting selection.
        /// </summary>
        private void GridContextMenu_Opening_Document(object sender, RadRoutedEventArgs e)
        {
            var viewModel = DataContext as DocReviewSettingsViewModel;
            var contextMenu = sender as RadContextMenu;
            var row = contextMenu.GetClickedElement<GridViewRow>();
            var cell = contextMenu.GetClickedElement<GridViewCell>();

            // Both the row and the cell must be found, so a click on a row area outside any cell
            // is handled as a click on empty space.
            if (row != null && cell != null)
            {
                (this.radGridViewDocument as RadGridView).SelectedItem = row.DataContext;
                viewModel.SelectedField = row.DataContext as DocReviewFieldViewModel;
                viewModel.ComposeContextMenu();
            }
            else
            {
                (this.radGridViewDocument as RadGridView).SelectedItem = null;
                viewModel.SelectedField = null;
                viewModel.ComposeContextMenu();
            }

            (sender as RadContextMenu).ItemsSource = viewModel.ContextMenuItems;
        }
    }
}

/*
 * Code-behind for a WPF control holding a Telerik RadGridView of classification fields, whose
 * handlers pass clicks and editor loads to a ClassificationFieldsViewModel or to shared
 * CommonEventHandler routines. When the grid's context menu opens, the clicked row becomes both
 * the grid selection and the view model's SelectedField, the view model composes its menu items,
 * and the menu is given that list. The view model must therefore already be the DataContext before
 * the menu opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ClassificationViews
{
    /// <summary>
    /// Interaction logic for ClassificationFieldsView.xaml
    /// </summary>
    public partial class ClassificationFieldsView : UserControl
    {
        #region Constructors

        public ClassificationFieldsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click handling for text boxes goes to the shared CommonEventHandler routine
            // along with this view's data context.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }

        /// <summary>
        /// The menu is rebuilt on every opening so its items match the spot that was right-clicked.
        /// </summary>
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            ClassificationFieldsViewModel commandListViewModel = DataContext as ClassificationFieldsViewModel;
            RadContextMenu menu = sender as RadContextMenu;
            GridViewRow clickedRow = menu.GetClickedElement<GridViewRow>();
            GridViewCell clickedCell = menu.GetClickedElement<GridViewCell>();
            // Both a row and a cell must be found under the click; if either is missing, the else
            // branch clears the grid selection and SelectedField before composing the menu.
            if (clickedRow != null && clickedCell != null)
            {
                // The grid selection is set from the row's data item so the highlighted row and
                // SelectedField refer to the same field.
                radGridView.SelectedItem = clickedRow.DataContext;
                commandListViewModel.SelectedField = clickedRow.DataContext as ClassificationFieldViewModel;
                // While a cell is being edited and it is the DefaultValue column or a field whose
                // SearchType is SearchFixedValue or lower (no locator), the four field options are all turned off.
                if (clickedCell.IsInEditMode && ((commandListViewModel.SelectedField.SearchType <= Common.SearchTypes.SearchFixedValue) || clickedCell.DataColumn.UniqueName.Equals("DefaultValue")))
                {
                    commandListViewModel.ComposeContextMenuFields(false, false, false, false);
                }
                else
                {
                    commandListViewModel.ComposeContextMenu();
                }
            }
            else
            {
                radGridView.SelectedItem = null;
                commandListViewModel.SelectedField = null;
                commandListViewModel.ComposeContextMenu();
            }

            // Assigned after either branch has composed the items, so the menu always shows the
            // list built for this click.
            menu.ItemsSource = commandListViewModel.ContextMenuItems;
        }

        private void TextEditorStyleFieldFixedValue_Loaded(object sender, RoutedEventArgs e)
        {
            // The two editor loaders share one CommonEventHandler routine and differ only in the
            // view model property name they pass, SelectedFieldFixedValue here and
            // SelectedFieldDefaultValue below.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldFixedValue");
        }

        private void TextEditorStyleFieldDefaultValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldDefaultValue");
        }

        #endregion
    }
}

/*
 * Code-behind for the sort settings editor. It forwards mouse-wheel, text-box right-click and
 * editor-load events to CommonEventHandler and builds the grid's context menu itself. The menu
 * handler keeps the grid selection and the view model's SelectedField in step, then asks the view
 * model to compose the items the menu shows.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SortViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for SortSettingsView.xaml
    /// </summary>
    public partial class SortSettingsView : UserControl
    {
        #region Constructor
        /// <summary>
        /// Constructor of SortSettingsView.
        /// </summary>
        public SortSettingsView()
        {
            InitializeComponent();
        }
        #endregion

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        #region PreviewEvents
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        } 
        #endregion

        #region Grid
        /// <summary>
        /// Runs as the menu opens. The data context must be a SortViewModel and the sender a
        /// RadContextMenu, or the member accesses below throw.
        /// </summary>
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            SortViewModel viewModel = DataContext as SortViewModel;
            Telerik.Windows.Controls.RadContextMenu contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            GridViewRow row = contextMenu.GetClickedElement<GridViewRow>();
            GridViewCell cell = contextMenu.GetClickedElement<GridViewCell>();
            // Both a row and a cell must be under the click. A click on a header or an empty grid
            // area yields null, which clears the selection, so the menu is composed with no field.
            if (row != null && cell != null)
            {
                radGridView.SelectedItem = row.DataContext;
                viewModel.SelectedField = row.DataContext as SortFieldViewModel;
                viewModel.ComposeContextMenu();
                contextMenu.ItemsSource = viewModel.ContextMenuItems;
            }
            else
            {
                radGridView.SelectedItem = null;
                viewModel.SelectedField = null;
                viewModel.ComposeContextMenu();
            }
            contextMenu.ItemsSource = viewModel.ContextMenuItems;
        } 
        #endregion

        #region CrossEvents
        /// <summary>
        /// The two Loaded handlers differ only in the view-model property name they pass to the
        /// shared handler, along with the sender and data context.
        /// </summary>
        private void TextEditorStyleFieldFixedValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldFixedValue");
        }

        private void TextEditorStyleFieldDefaultValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldDefaultValue");
        } 
        #endregion
    }
}

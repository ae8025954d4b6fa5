/*
 * Code-behind for a Telerik grid view. It hands context-menu opening to the shared
 * CommonEventHandler and refreshes the edited row's Name after an edit. On unload it drops the
 * grid's bindings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class AccountsView : UserControl
    {
        public AccountsView()
        {
            InitializeComponent();
        }

        #region event methods
        private void Accounts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void GridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opened(DataContext, radGridView, GridContextMenu);
        }

        /// <summary>
        /// When an edit commits, this raises PropertyChanged for Name on the selected
        /// TreeViewItemViewModel so other bindings to that name refresh. Nothing happens when no
        /// row is selected.
        /// </summary>
        private void radGridView_RowEditEnded(object sender, Telerik.Windows.Controls.GridViewRowEditEndedEventArgs e) {
            if ((sender as Telerik.Windows.Controls.RadGridView).SelectedItem != null) {
                ((sender as Telerik.Windows.Controls.RadGridView).SelectedItem as Common.UI.Gui.TreeViewItemViewModel).OnPropertyChanged("Name");
            }
        }
        #endregion

        #region private implementation  methods
        /// <summary>
        /// This runs on unload so the grid stops holding bindings to its data. The current cell is
        /// also reset to null.
        /// </summary>
        private void ClearBindings() {
            System.Windows.Data.BindingOperations.ClearAllBindings(radGridView);
            radGridView.CurrentCellInfo = null;
        }

        #endregion

        #region control event methods
        private void SubWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBindings();
        }
        #endregion
    }
}

/*
 * Code-behind for a WPF user control that hands its grid's context-menu opening to a shared
 * handler and, on unload, strips the bindings from the grid and from the control itself.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Brateria.Enterprise.Designer.Views.AccountViews
{
    /// <summary>
    /// Interaction logic for MailAccountFolderAliasesView.xaml
    /// </summary>
    public partial class MailAccountFolderAliasesView : UserControl
    {
        public MailAccountFolderAliasesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the current view model, the grid and the menu that opened, so that the shared
        /// handler can adapt the menu to the grid's state.
        /// </summary>
        private void GridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opened(this.DataContext, this.radGridView, this.gridContextMenu);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBindings();
        }

        /// <summary>
        /// Runs only from Unloaded; the grid's bindings and current cell are cleared before the
        /// control's own bindings.
        /// </summary>
        private void ClearBindings()
        {
            BindingOperations.ClearAllBindings(radGridView);
            radGridView.CurrentCellInfo = null;
            BindingOperations.ClearAllBindings(this);
        }
    }
}

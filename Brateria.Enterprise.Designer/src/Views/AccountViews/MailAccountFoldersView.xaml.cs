/*
 * Code-behind for a WPF user control that reloads the view model's folders whenever a new
 * DataContext arrives and expands the tree fully once it receives data. It passes mouse-wheel
 * previews to a shared handler.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews
{
    /// <summary>
    /// Interaction logic for MailAccountFoldersView.xaml
    /// </summary>
    public partial class MailAccountFoldersView : UserControl
    {
        public MailAccountFoldersView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a MailAccountFoldersViewModel triggers RefreshFolders; a null DataContext or one of
        /// another type does nothing here.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (this.DataContext as MailAccountFoldersViewModel)?.RefreshFolders();
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// The sender is cast without a check, so this handler must be attached only to a
        /// RadTreeView; on any other sender, the cast yields null and ExpandAll throws.
        /// </summary>
        private void RadTreeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as RadTreeView).ExpandAll();
        }
    }
}

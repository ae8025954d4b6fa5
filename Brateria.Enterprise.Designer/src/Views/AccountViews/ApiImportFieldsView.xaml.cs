/*
 * Code-behind for a WPF user control that, when unloaded, detaches every binding from its
 * radGridView and from itself and resets the grid's current cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Brateria.Enterprise.Designer.Views.AccountViews
{
    /// <summary>
    /// Interaction logic for ApiImportFieldsView.xaml
    /// </summary>
    public partial class ApiImportFieldsView : UserControl
    {
        public ApiImportFieldsView()
        {
            InitializeComponent();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBindings();
        }

        /// <summary>
        /// ClearAllBindings removes bindings permanently, so if this control is loaded again, its
        /// bindings are not restored automatically.
        /// </summary>
        private void ClearBindings()
        {
            BindingOperations.ClearAllBindings(radGridView);
            radGridView.CurrentCellInfo = null;
            BindingOperations.ClearAllBindings(this);
        }
    }
}

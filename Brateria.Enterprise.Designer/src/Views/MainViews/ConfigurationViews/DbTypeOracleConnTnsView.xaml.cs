/*
 * Code-behind for a user control that only loads its XAML layout and adds no behaviour.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews
{
    /// <summary>
    /// Interaction logic for DbTypeOracleConnTnsView.xaml
    /// </summary>
    public partial class DbTypeOracleConnTnsView : UserControl
    {
        public DbTypeOracleConnTnsView()
        {
            InitializeComponent();
        }
    }
}

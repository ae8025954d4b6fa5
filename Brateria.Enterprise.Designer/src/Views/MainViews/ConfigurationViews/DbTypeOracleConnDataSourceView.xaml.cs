/*
 * Code-behind for a user control that only loads its XAML layout and has no logic of its own.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews
{
    /// <summary>
    /// Interaction logic for DbTypeOracleConnDataSourceView.xaml
    /// </summary>
    public partial class DbTypeOracleConnDataSourceView : UserControl
    {
        public DbTypeOracleConnDataSourceView()
        {
            InitializeComponent();
        }
    }
}
